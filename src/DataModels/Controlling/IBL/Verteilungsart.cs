/*
 * A distribution type tied to one Kostenart and one Kostenstelle by ID. It is marked deleted
 * through DeletedAt and DeletedBy.
 */
using System;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Interfaces;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Controlling.IBL
{
	public class Verteilungsart : EntityBase, INotDeletable
	{
		public string Name { get; set; }
		public int KostenartId { get; set; }
		public int KostenstelleId { get; set; }
		public DateTime? DeletedAt { get; set; }
		public virtual Person DeletedBy { get; set; }
	}
}

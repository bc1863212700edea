/*
 * Models an order type with its Kostenart, Kostenstelle and clearing rate. It owns two lists
 * ranked by Order: priced Leistungsarten and Anweisungsarten. It is marked deleted through
 * DeletedAt and DeletedBy.
 */
using System;
using System.Collections.Generic;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Interfaces;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Controlling.IBL
{
	public class Auftragsart : EntityBase, INotDeletable
	{
		public string Name { get; set; }
		public int KostenartId { get; set; }
		public int KostenstelleId { get; set; }
		public decimal Verrechnungssatz { get; set; }
		/// <summary>
		/// Leistungsart and Anweisungsart have no reference back, so EF keeps each link as a hidden
		/// key column in the list's table.
		/// </summary>
		public virtual ICollection<Leistungsart> Leistungsarten { get; set; }
		public virtual ICollection<Anweisungsart> Anweisungsarten { get; set; }
		public DateTime? DeletedAt { get; set; }
		public virtual Person DeletedBy { get; set; }
	}

	public class Leistungsart
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public int Order { get; set; }
		public decimal Preis { get; set; }
	}

	public class Anweisungsart
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public int Order { get; set; }
	}
}

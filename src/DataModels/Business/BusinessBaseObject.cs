using System;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Interfaces;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Business
{
	/// <summary>
	/// A numbered business object that is only ever marked as deleted.
	/// </summary>
	public abstract class BusinessBaseObject : EntityBase, INotDeletable
	{
		public string Nummer { get; set; }
		public DateTime? DeletedAt { get; set; }
		public virtual Person DeletedBy { get; set; }
	}
}

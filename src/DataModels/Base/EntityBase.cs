using System;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Base
{
	/// <summary>
	/// Root of every stored object: the store-generated key.
	/// </summary>
	public abstract class Minimal
	{
		public int Id { get; set; }
	}

	/// <summary>
	/// An object that records when and by whom it was created and last changed.
	/// </summary>
	public abstract class EntityBase : Minimal
	{
		public DateTime CreatedAt { get; set; }
		public DateTime ModifiedAt { get; set; }
		public virtual Person CreatedBy { get; set; }
		public virtual Person ModifiedBy { get; set; }
	}
}

using System;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Interfaces
{
	/// <summary>
	/// An object that is never deleted, only marked as deleted.
	/// </summary>
	public interface INotDeletable
	{
		DateTime? DeletedAt { get; set; }
		Person DeletedBy { get; set; }
	}
}

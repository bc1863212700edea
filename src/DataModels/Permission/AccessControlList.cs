/*
 * Models access lists. Each IAccessListControlled object points to one AccessControlList. A list
 * holds person entries and group entries. A person entry names its principal and links back to its
 * list, and it carries a basic permission and combinable extended rights.
 */
using System;
using System.Collections.Generic;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Permission
{
	public interface IAccessListControlled
	{
		AccessControlList AccessControlList { get; set; }
	}

	public class AccessControlList
	{
		public int Id { get; set; }
		public virtual ICollection<AccessListPerson> Persons { get; set; }
		public virtual ICollection<AccessListGroup> Groups { get; set; }
	}

	public class AccessListPerson
	{
		public int Id { get; set; }
		public int PrincipalId { get; set; }
		public virtual Person Principal { get; set; }
		public PermissionAccess Permission { get; set; }
		public ExtendedPermission ExtendedPermissions { get; set; }
		public virtual AccessControlList AccessControlList { get; set; }
	}

	public class AccessListGroup
	{
		public int Id { get; set; }
	}

	public enum PermissionAccess
	{
		None,
	}

	/// <summary>
	/// The values are bits, so rights combine: Kostentraeger | Manager is 3. Test for one right
	/// with HasFlag or a bit mask.
	/// </summary>
	[Flags]
	public enum ExtendedPermission
	{
		None = 0,
		Kostentraeger = 1,
		Manager = 2,
		ChangeAuthorization = 4,
	}
}

/*
 * Models the Kostenstelle tree. Kostenstelle is the leaf with a responsible person, planning and
 * booking locks and an access list, and Geschäftsbereich is a grouping node. Both share
 * KostenstelleBase's fields in one table.
 */
using System.Collections.Generic;
using Telrovik.DataModels.Permission;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Business
{
	public abstract class KostenstelleBase : BusinessBaseObject
	{
		public string Name { get; set; }
		public string Kurzbezeichnung { get; set; }
		/// <summary>
		/// Bereich is a short, so its values range from -32768 to 32767.
		/// </summary>
		public short Bereich { get; set; }
		public string Kommentar { get; set; }
		public string Bemerkung { get; set; }
		/// <summary>
		/// This is the only link to the parent; AllChildren is read from the closure view.
		/// </summary>
		public int? ParentId { get; set; }

		/// <summary>
		/// All descendants, transitively.
		/// </summary>
		public virtual ICollection<KostenstelleBase> AllChildren { get; set; }
	}

	public class Kostenstelle : KostenstelleBase, IAccessListControlled
	{
		public bool AusPlanAusschließen { get; set; }
		public virtual Person Verantwortlicher { get; set; }
		public bool Planungssperre { get; set; }
		public bool Buchungssperre { get; set; }
		public virtual AccessControlList AccessControlList { get; set; }
	}

	public class Geschäftsbereich : KostenstelleBase
	{
	}
}

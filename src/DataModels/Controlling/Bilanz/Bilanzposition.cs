/*
 * Models the balance-sheet tree. Bilanzposition entries carry a Soll flag, and
 * Bilanzpositionsebene levels group them. Both share name, prefix, group, display flags and
 * ParentId in one table.
 */
using Telrovik.DataModels.Business;

namespace Telrovik.DataModels.Controlling.Bilanz
{
	public abstract class BilanzpositionBase : BusinessBaseObject
	{
		/// <summary>
		/// This enum is nested in BilanzpositionBase, so code outside refers to it as
		/// BilanzpositionBase.Bilanzgruppe. Aktiva, value 0, is the default.
		/// </summary>
		public enum Bilanzgruppe
		{
			Aktiva,
			Passiva,
			Unbekannt,
			GuV,
			Verhaeltnis,
		}

		public string Name { get; set; }
		public string Kontengruppe { get; set; }
		public string Präfix { get; set; }
		public string Bemerkung { get; set; }
		public bool AnzeigenGuV { get; set; }
		public Bilanzgruppe Gruppe { get; set; }
		public int? ParentId { get; set; }
		public bool HasFooterSum { get; set; }
	}

	public class Bilanzposition : BilanzpositionBase
	{
		public bool Soll { get; set; }
	}

	public class Bilanzpositionsebene : BilanzpositionBase
	{
	}
}

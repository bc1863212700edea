/*
 * Models the finance-statement tree. Finanzposition entries and Finanzpositionsebene levels share
 * name, prefix, sign rule, display flag and ParentId in one table.
 */
using Telrovik.DataModels.Business;

namespace Telrovik.DataModels.Controlling.Bilanz
{
	public abstract class FinanzpositionBase : BusinessBaseObject
	{
		public string Name { get; set; }
		public string Präfix { get; set; }
		public string Bemerkung { get; set; }
		public bool AnzeigenFinanzrechnung { get; set; }
		public Vorzeichen Vorzeichen { get; set; }
		public int? ParentId { get; set; }
		public bool HasFooterSum { get; set; }
	}

	public class Finanzposition : FinanzpositionBase
	{
	}

	public class Finanzpositionsebene : FinanzpositionBase
	{
	}

	/// <summary>
	/// The sign rule used by every position; Plus, value 0, is the default.
	/// </summary>
	public enum Vorzeichen
	{
		Plus,
		Minus,
		PlusMinus,
		HochtaxierenOderFolgeElement,
	}
}

using Telrovik.DataModels.Base;

namespace Telrovik.DataModels.Controlling
{
	public enum BasisType
	{
		Plan,
		Forecast,
		Ist,
		Extern,
		BasisJahr,
		Variable,
	}

	/// <summary>
	/// A comment on a Kostenart or a Bilanzposition for one basis and year.
	/// </summary>
	public class Plankommentar : EntityBase
	{
		public int? KostenartId { get; set; }
		public int? BilanzpositionId { get; set; }
		public BasisType BasisType { get; set; }
		public short BasisYear { get; set; }
		public string Bemerkung { get; set; }
		public string Beschreibung { get; set; }
	}
}

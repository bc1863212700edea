using Telrovik.DataModels.Base;

namespace Telrovik.DataModels.Controlling.Finanzcontrolling
{
	/// <summary>
	/// A comment on a Kostenträger at a Kostenstelle for one basis and year.
	/// </summary>
	public class Kostenträgerkommentar : Minimal
	{
		public int KostenträgerId { get; set; }
		public int KostenstelleId { get; set; }
		public BasisType BasisType { get; set; }
		public short BasisYear { get; set; }
		public string Bemerkung { get; set; }
		public string Beschreibung { get; set; }
	}
}

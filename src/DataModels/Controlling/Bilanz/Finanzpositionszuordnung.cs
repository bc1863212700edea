namespace Telrovik.DataModels.Controlling.Bilanz
{
	/// <summary>
	/// Assigns a Kostenart to a Finanzposition.
	/// </summary>
	public class Finanzpositionszuordnung
	{
		/// <summary>
		/// The member names are the legacy Inhalt texts.
		/// </summary>
		public enum ZuordnungInhalt
		{
			Saldo,
			Soll,
			Haben,
		}

		public int Id { get; set; }
		public int FinanzpositionId { get; set; }
		public int KostenartId { get; set; }
		public ZuordnungInhalt Inhalt { get; set; }
		public bool Vorzeichenumkehr { get; set; }
	}
}

using System;
using Telrovik.DataModels.Base;

namespace Telrovik.DataModels.Controlling.Finanzcontrolling
{
	/// <summary>
	/// A booking; a cancellation points to the booking it cancels.
	/// </summary>
	public abstract class Buchung : EntityBase
	{
		public int KostenartId { get; set; }
		public int KostenstelleId { get; set; }
		public int? KostenträgerId { get; set; }
		public int? ProjektId { get; set; }
		public decimal Betrag { get; set; }
		public DateTime Periode { get; set; }
		public string Quelle { get; set; }
		public NBFinanz NBFinanz { get; set; }
		public string Text { get; set; }
		public string Beschreibung { get; set; }
		public int? StorniertId { get; set; }
	}

	/// <summary>
	/// A planned booking; the article fields are set only on article bookings.
	/// </summary>
	public abstract class Planungsbuchung : Buchung
	{
		public virtual Planstand Planstand { get; set; }
		public int Priorität { get; set; }
		public int? ArtikelId { get; set; }
		public int? Menge { get; set; }
		public decimal? Einzelpreis { get; set; }
	}

	public class Planbuchung : Planungsbuchung
	{
	}

	public class Forecastbuchung : Planungsbuchung
	{
	}

	public class Istbuchung : Buchung
	{
		public DateTime Buchungsdatum { get; set; }
		public DateTime? Belegdatum { get; set; }
		public string Belegnummer { get; set; }
		public DateTime? InvoiceDate { get; set; }
	}

	public interface IArtikelbuchung
	{
		int? ArtikelId { get; set; }
		int? Menge { get; set; }
		decimal? Einzelpreis { get; set; }
	}

	public class Artikelplanbuchung : Planungsbuchung, IArtikelbuchung
	{
	}

	public class Artikelforecastbuchung : Planungsbuchung, IArtikelbuchung
	{
	}

	/// <summary>
	/// Stored in the legacy data as an int from 0 to 2; NULL means Ext_BK.
	/// </summary>
	public enum NBFinanz
	{
		Ext_BK = 0,
		Int_BK = 1,
		Ext_NBK = 2,
	}
}

/*
 * Models the Kostenträger tree. Geschäftsfeld nodes group Kostenträger leaves, and both share
 * KostenträgerBase's fields in one table. A Kostenträger carries descriptive texts, quantity,
 * status, conclusion, price-adjustment settings, locks, an access list and its Leistungsgruppen. A
 * Geschäftsfeld adds only framework and requirement texts. The enums give their non-default
 * members EnumMember texts for serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Telrovik.DataModels.Permission;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Business
{
	/// <summary>
	/// Kostenträger and Geschäftsfelder share one number range; a Kostenträger's parent is a Geschäftsfeld.
	/// </summary>
	public abstract class KostenträgerBase : BusinessBaseObject
	{
		public string Name { get; set; }
		public string Beschreibung { get; set; }
		public string Bemerkung { get; set; }
		public int? ParentId { get; set; }

		/// <summary>
		/// All descendants, transitively.
		/// </summary>
		public virtual ICollection<KostenträgerBase> AllChildren { get; set; }
	}

	public class Kostenträger : KostenträgerBase, IAccessListControlled
	{
		/// <summary>
		/// This is optional and held by ID only, so a Kostenträger may have no Kostenstelle.
		/// </summary>
		public int? KostenstelleId { get; set; }
		public virtual Person Verantwortlicher { get; set; }
		public string Abgrenzung { get; set; }
		public string InternerHinweis { get; set; }
		public string Rechtsgrundlage { get; set; }
		public string Zielgruppe { get; set; }
		public string Wettbewerbssituation { get; set; }
		public string Qualitätsstandards { get; set; }
		public int Menge { get; set; }
		public string Mengenbeschreibung { get; set; }
		public string Ziel { get; set; }
		public string Fazitbeschreibung { get; set; }
		public string Preispolitik { get; set; }
		public string Statustext { get; set; }
		public bool Wettbewerb { get; set; }
		public bool InhaltModifizieren { get; set; }
		public bool Beratung { get; set; }
		public DateTime? BeschlussVV { get; set; }
		/// <summary>
		/// LeistungstypId is required and has no navigation, so each Kostenträger must refer to an
		/// existing Leistungstyp ID.
		/// </summary>
		public int LeistungstypId { get; set; }
		public KostenträgerConclusion Fazit { get; set; }
		public KostenträgerStateState Status { get; set; }
		public KostenträgerPriceAdjustment Preisanpassung { get; set; }
		public bool Planungssperre { get; set; }
		public bool Buchungssperre { get; set; }
		/// <summary>
		/// This list is mapped many-to-many in ControllingContext. Leistungsgruppe has no list
		/// back, so the link is visible only from this side.
		/// </summary>
		public virtual ICollection<Leistungsgruppe> Leistungsgruppen { get; set; }
		public virtual AccessControlList AccessControlList { get; set; }
	}

	public class Geschäftsfeld : KostenträgerBase
	{
		public string Rahmenbedingungen { get; set; }
		public string AnforderungenAnIHK { get; set; }
		public string AnforderungenAnKSt { get; set; }
		public string Leitbildbezug { get; set; }
	}

	public enum KostenträgerConclusion
	{
		/// <summary>
		/// Keines has value 0 and no EnumMember text, and it is the value of every new
		/// Kostenträger.
		/// </summary>
		Keines,
		[EnumMember(Value = "positiv")]
		Positiv,
		[EnumMember(Value = "neutral")]
		Neutral,
		[EnumMember(Value = "negativ")]
		Negativ,
	}

	public enum KostenträgerStateState
	{
		/// <summary>
		/// Keiner is the default value 0. Geplant, Aktiv and Eingestellt carry their lowercase
		/// texts.
		/// </summary>
		Keiner,
		[EnumMember(Value = "geplant")]
		Geplant,
		[EnumMember(Value = "aktiv")]
		Aktiv,
		[EnumMember(Value = "eingestellt")]
		Eingestellt,
	}

	/// <summary>
	/// The explicit values 0 to 2 are what get stored, so reordering the members does not change
	/// stored data.
	/// </summary>
	public enum KostenträgerPriceAdjustment : int
	{
		Keine = 0,
		Jährlich = 1,
		Unregelmäßig = 2,
	}
}

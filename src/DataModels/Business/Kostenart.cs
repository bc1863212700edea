/*
 * Models the Kostenart tree. KostenartBase holds the shared texts and the parent key. Kostenart is
 * the leaf with the planning, balance-sheet and access settings, and Kontengruppe is a grouping
 * node that adds nothing. Both kinds share one table.
 */
using System.Collections.Generic;
using Telrovik.DataModels.Controlling.Bilanz;
using Telrovik.DataModels.Permission;

namespace Telrovik.DataModels.Business
{
	public abstract class KostenartBase : BusinessBaseObject
	{
		public string Name { get; set; }
		public string InterneHinweise { get; set; }
		public string Beschreibung { get; set; }
		public string Bemerkung { get; set; }
		/// <summary>
		/// There is no Parent navigation, so direct children are found by querying ParentId, while
		/// AllChildren gives every descendant at once.
		/// </summary>
		public int? ParentId { get; set; }

		/// <summary>
		/// All descendants, transitively.
		/// </summary>
		public virtual ICollection<KostenartBase> AllChildren { get; set; }
	}

	public class Kostenart : KostenartBase, IAccessListControlled
	{
		public string Hinweise { get; set; }
		public string Abgrenzung { get; set; }
		public string DefaultBuchungstext { get; set; }
		public string Beispiele { get; set; }
		public string Kostenstellen { get; set; }
		/// <summary>
		/// A new Kostenart starts as NotPossible, value 0, until this is set.
		/// </summary>
		public Kostenträgerrelevanz Kostenträgerrelevanz { get; set; }
		public int BilanzpositionId { get; set; }
		public virtual Bilanzposition Bilanzposition { get; set; }
		/// <summary>
		/// Unlike BilanzpositionId, this second position is optional and has no navigation.
		/// </summary>
		public int? AlternativeBilanzpositionId { get; set; }
		public bool ZentralePlanung { get; set; }
		public bool Artikelplanung { get; set; }
		public RechnungType Rechnungseingang { get; set; }
		public Verteilung Verteilung { get; set; }
		public int? SaisonkurveId { get; set; }
		public virtual AccessControlList AccessControlList { get; set; }
	}

	public class Kontengruppe : KostenartBase
	{
	}

	public enum Kostenträgerrelevanz
	{
		NotPossible = 0,
		Dirket = 1,
		Required = 2,
	}

	public enum RechnungType
	{
		VorKostenstellen,
		VorAuftraege,
	}

	public enum Verteilung
	{
		Linear,
		Individuell,
		Saisonkurve,
	}
}

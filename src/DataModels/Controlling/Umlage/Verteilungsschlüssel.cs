/*
 * Models the distribution keys for one basis and year. A Kostenstellenschlüssel lists
 * Kostenstellenwert entries and a Kostenträgerschlüssel lists Kostenträgerwert entries. Each entry
 * holds a target ID and a decimal weight. The entries have no reference back, so each one belongs
 * to its key through a hidden key column.
 */
using System.Collections.Generic;
using Telrovik.DataModels.Base;

namespace Telrovik.DataModels.Controlling.Umlage
{
	public abstract class Verteilungsschlüssel : EntityBase
	{
		public string Name { get; set; }
		public string Einheit { get; set; }
		public BasisType BasisType { get; set; }
		public short BasisYear { get; set; }
	}

	public class Kostenstellenschlüssel : Verteilungsschlüssel
	{
		public virtual ICollection<Kostenstellenwert> Schlüsselwerte { get; set; }
	}

	public class Kostenträgerschlüssel : Verteilungsschlüssel
	{
		public virtual ICollection<Kostenträgerwert> Schlüsselwerte { get; set; }
	}

	public class Kostenstellenwert
	{
		public int Id { get; set; }
		/// <summary>
		/// ZielId is a bare int with no navigation, so nothing in the model ties it to an existing
		/// target.
		/// </summary>
		public int ZielId { get; set; }
		public decimal Wert { get; set; }
		public string Bemerkung { get; set; }
	}

	public class Kostenträgerwert
	{
		public int Id { get; set; }
		public int ZielId { get; set; }
		public decimal Wert { get; set; }
		public string Bemerkung { get; set; }
	}
}

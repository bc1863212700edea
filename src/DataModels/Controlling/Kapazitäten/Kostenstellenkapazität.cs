using System.Collections.Generic;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Staff;
using Telrovik.Shared;

namespace Telrovik.DataModels.Controlling.Kapazitäten
{
	/// <summary>
	/// A person's share of a Kostenstelle in one basis (a Quartal only for Ist), split further by its Verteilungen.
	/// </summary>
	public class Kostenstellenkapazität : EntityBase
	{
		public virtual Person Person { get; set; }
		public int KostenstelleId { get; set; }
		public Fraction Anteil { get; set; }
		public BasisType BasisType { get; set; }
		public short BasisYear { get; set; }
		public byte? Quartal { get; set; }
		public virtual ICollection<Kapazitätsverteilung> Verteilungen { get; set; }

		public void Add(Kapazitätsverteilung verteilung)
		{
			(Verteilungen ??= new List<Kapazitätsverteilung>()).Add(verteilung);
		}
	}

	public class Kapazitätsverteilung : EntityBase
	{
		public string Kommentar { get; set; }
		public int? KostenträgerId { get; set; }
		public int? ProjektId { get; set; }
		public Fraction Anteil { get; set; }
	}
}

using System.Collections.Generic;
using Telrovik.DataModels.Base;
using Telrovik.Shared;

namespace Telrovik.DataModels.Business
{
	public class Saisonkurve : EntityBase
	{
		public string Name { get; set; }
		public virtual ICollection<SaisonkurveVerteilung> Verteilungen { get; set; }
	}

	/// <summary>
	/// The share of one month (1-12) in a Saisonkurve.
	/// </summary>
	public class SaisonkurveVerteilung
	{
		public int Id { get; set; }
		public int Monat { get; set; }
		public Fraction Anteil { get; set; }
	}
}

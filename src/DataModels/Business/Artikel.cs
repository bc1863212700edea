/*
 * An article with its number, group, price and fee flag. It refers to its Kostenart, Kostenstelle,
 * optional Kostenträger and Steuerschlüssel by ID only. It is marked deleted through DeletedAt and
 * DeletedBy.
 */
using System;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Interfaces;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Business
{
	public class Artikel : EntityBase, INotDeletable
	{
		public string Nummer { get; set; }
		public string Name { get; set; }
		public string Gruppe { get; set; }
		public string Beschreibung { get; set; }
		public bool Gebührenpflichtig { get; set; }
		public decimal Preis { get; set; }
		public int KostenartId { get; set; }
		public int KostenstelleId { get; set; }
		/// <summary>
		/// This is the only optional account reference; the other three are required ints.
		/// </summary>
		public int? KostenträgerId { get; set; }
		public int SteuerschlüsselId { get; set; }
		public DateTime? DeletedAt { get; set; }
		public virtual Person DeletedBy { get; set; }
	}
}

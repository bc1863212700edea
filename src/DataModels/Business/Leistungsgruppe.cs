/*
 * Two lookups. Leistungsgruppe is an audited service group linked to Kostenträger many-to-many.
 * Leistungstyp is a plain named entry ranked by Order.
 */
using Telrovik.DataModels.Base;

namespace Telrovik.DataModels.Business
{
	public class Leistungsgruppe : EntityBase
	{
		public string Name { get; set; }
		public string NameHauptgruppe { get; set; }
		public int Order { get; set; }
		public string Bemerkung { get; set; }
	}

	public class Leistungstyp
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public int Order { get; set; }
	}
}

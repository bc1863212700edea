/*
 * A personnel category with a sort rank and a decimal distribution value; a person refers to it
 * through PersonalkategorieId.
 */
namespace Telrovik.DataModels.Staff
{
	public class Personalkategorie
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public int Sortierung { get; set; }
		public decimal Verteilung { get; set; }
	}
}

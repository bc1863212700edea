/*
 * A tax key with its number, name and decimal rate; articles refer to it by ID.
 */
namespace Telrovik.DataModels.Controlling.Finanzcontrolling
{
	public class Steuerschlüssel
	{
		public int Id { get; set; }
		public int Schlüssel { get; set; }
		public string Name { get; set; }
		public decimal Steuersatz { get; set; }
	}
}

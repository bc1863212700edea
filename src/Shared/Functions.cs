/*
 * Fixed Function instances, each named by the dotted path of its nesting, e.g.
 * "Controlling.Finanzcontrolling.MittelfristigePläne". Function compares by name, so any Function
 * built with one of these names equals the field here.
 */
namespace Telrovik.Shared
{
	/// <summary>
	/// The functions persons can be allowed to use.
	/// </summary>
	public static class Functions
	{
		public static readonly Function Administration = new Function("Administration");
		public static readonly Function StammdatenBearbeiten = new Function("StammdatenBearbeiten");
		public static readonly Function Personalverwaltung = new Function("Personalverwaltung");
		public static readonly Function Controlling = new Function("Controlling");

		/// <summary>
		/// The nested classes group sub-functions, each named with its parent's name and a dot as
		/// prefix.
		/// </summary>
		public static class ControllingFunctions
		{
			public static readonly Function Bilanz = new Function("Controlling.Bilanz");
			public static readonly Function IBL = new Function("Controlling.IBL");
			public static readonly Function Finanzcontrolling = new Function("Controlling.Finanzcontrolling");
			public static readonly Function ZentralePlanung = new Function("Controlling.ZentralePlanung");

			public static class FinanzcontrollingFunctions
			{
				public static readonly Function MittelfristigePläne = new Function("Controlling.Finanzcontrolling.MittelfristigePläne");
			}
		}
	}
}

/*
 * A named and dated plan version that planned bookings refer to.
 */
using System;
using Telrovik.DataModels.Base;

namespace Telrovik.DataModels.Controlling.Finanzcontrolling
{
	public class Planstand : EntityBase
	{
		public string Name { get; set; }
		public DateTime Datum { get; set; }
	}
}

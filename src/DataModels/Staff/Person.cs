/*
 * Models a staff member with name, job, employment terms, department ID, personnel category and
 * allowed functions. Functions are stored as FunctionAllocation rows holding only a name.
 * AllowedFunctions and AddAllowedFunction turn Function objects into these rows and back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Telrovik.DataModels.Base;
using Telrovik.Shared;

namespace Telrovik.DataModels.Staff
{
	public class Person : EntityBase
	{
		public string PN { get; set; }
		public string Vorname { get; set; }
		public string Nachname { get; set; }
		public string Titel { get; set; }
		public string Position { get; set; }
		public string Arbeitgeber { get; set; }
		public string EMail { get; set; }
		public Sex Geschlecht { get; set; }
		public bool Elternzeit { get; set; }
		/// <summary>
		/// This is a decimal with the model's 28,10 precision.
		/// </summary>
		public decimal Teilzeit { get; set; }
		public DateTime? BefristetBis { get; set; }
		public int? AbteilungId { get; set; }
		public int PersonalkategorieId { get; set; }
		public virtual Personalkategorie Kategorie { get; set; }
		public virtual ICollection<FunctionAllocation> FunctionAllocations { get; set; }

		/// <summary>
		/// The functions of the loaded allocations.
		/// </summary>
		[NotMapped]
		public IEnumerable<Function> AllowedFunctions => (FunctionAllocations ?? new List<FunctionAllocation>()).Select(a => new Function(a.Function));

		/// <summary>
		/// The list is created on first use, so this also works on a new Person. Only function.Name
		/// is kept, and adding the same function twice stores two rows.
		/// </summary>
		public void AddAllowedFunction(Function function)
		{
			(FunctionAllocations ??= new List<FunctionAllocation>()).Add(new FunctionAllocation { Function = function.Name });
		}
	}

	/// <summary>
	/// A function a person is allowed to use, stored by its name.
	/// </summary>
	public class FunctionAllocation
	{
		public int Id { get; set; }
		/// <summary>
		/// This is the function's name, which AllowedFunctions passes back to Function's
		/// constructor.
		/// </summary>
		public string Function { get; set; }
	}

	public enum Sex
	{
		Male,
		Female,
	}
}

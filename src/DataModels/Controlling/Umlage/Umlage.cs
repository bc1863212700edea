/*
 * Models the allocation kinds. Each Umlage has a name, a run Order, a basis and year, a source ID
 * and an optional key. Both KSt-KSt kinds add an allocation Kostenart. The variable KSt-KSt kind
 * and KStKTrUmlage select Kostenarten, and KTrKTrUmlage selects Kostenträger, each through a join
 * table set up in ControllingContext. All kinds share one table.
 */
using System;
using System.Collections.Generic;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Interfaces;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Controlling.Umlage
{
	/// <summary>
	/// Distributes the costs of a source (QuelleId) by a Verteilungsschlüssel or by the staff allocation.
	/// </summary>
	public abstract class Umlage : EntityBase, INotDeletable
	{
		public string Name { get; set; }
		public int Order { get; set; }
		public BasisType BasisType { get; set; }
		public short BasisYear { get; set; }
		/// <summary>
		/// QuelleId is a bare int, so the kind of Umlage decides which table the source ID refers
		/// to.
		/// </summary>
		public int QuelleId { get; set; }
		public int? VerteilungsschlüsselId { get; set; }
		public DateTime? DeletedAt { get; set; }
		public virtual Person DeletedBy { get; set; }
	}

	public abstract class AbstractKStKStUmlage : Umlage
	{
		public int UmlagenkostenartId { get; set; }
	}

	public class KStKStUmlage : AbstractKStKStUmlage
	{
	}

	public class VariableKStKStUmlage : AbstractKStKStUmlage
	{
		public virtual ICollection<Kostenart> Kostenarten { get; set; }
	}

	public class KStKTrUmlage : Umlage
	{
		/// <summary>
		/// This repeats AbstractKStKStUmlage's field, because KStKTrUmlage derives directly from
		/// Umlage.
		/// </summary>
		public int UmlagenkostenartId { get; set; }
		public virtual ICollection<Kostenart> Kostenarten { get; set; }
	}

	public class KTrKTrUmlage : Umlage
	{
		public virtual ICollection<Kostenträger> Kostenträger { get; set; }
	}
}

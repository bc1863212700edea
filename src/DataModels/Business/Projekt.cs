/*
 * Models the project tree. ProjektBase holds the shared fields, Projekt is the leaf with
 * responsibility, goals, schedule, review and deviation data, and Cluster is the grouping node.
 * Unlike the other trees, ProjektBase has a Parent navigation typed as Cluster, so a parent can
 * only be a Cluster, and ParentId holds its key. AllChildren is read from ProjektBaseAllChildren.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Telrovik.DataModels.Permission;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataModels.Business
{
	/// <summary>
	/// A Projekt or a Cluster; only a Cluster can be a parent.
	/// </summary>
	public abstract class ProjektBase : BusinessBaseObject
	{
		public string Name { get; set; }
		public string Beschreibung { get; set; }
		public string Bemerkung { get; set; }
		/// <summary>
		/// Both references are optional IDs without navigations; GeschäftsfeldId names a node of
		/// the Kostenträger tree.
		/// </summary>
		public int? KostenstelleId { get; set; }
		public int? GeschäftsfeldId { get; set; }
		public string Themenfeld { get; set; }
		public int? ParentId { get; set; }
		/// <summary>
		/// Because this navigation is typed Cluster, assigning a Projekt as a parent does not
		/// compile.
		/// </summary>
		public virtual Cluster Parent { get; set; }

		/// <summary>
		/// All descendants, transitively.
		/// </summary>
		public virtual ICollection<ProjektBase> AllChildren { get; set; }
	}

	public class Projekt : ProjektBase, IAccessListControlled
	{
		public string Priorität { get; set; }
		public string Status { get; set; }
		/// <summary>
		/// By EF convention this ID is the foreign key of Verantwortlicher. Prüfer and
		/// Stellvertreter have no such property, so EF adds hidden key columns for them.
		/// </summary>
		public int? VerantwortlicherId { get; set; }
		public virtual Person Verantwortlicher { get; set; }
		public ProjektTarget Ziel { get; set; }
		public string Qualitätsstandards { get; set; }
		public string Notwendigkeit { get; set; }
		public string Nutzen { get; set; }
		public string Folgekosten { get; set; }
		public string Abhängigkeiten { get; set; }
		public string Besonderheiten { get; set; }
		public bool Langzeitprojekt { get; set; }
		public DateTime? Projektbeginn { get; set; }
		public DateTime? Projektende { get; set; }
		public virtual Person Prüfer { get; set; }
		public DateTime? Prüfungsdatum { get; set; }
		/// <summary>
		/// This is a double, not a decimal, so the 28,10 precision does not apply to it.
		/// </summary>
		public double Wirksamkeit { get; set; }
		public string Prüfbericht { get; set; }
		public string Abweichung { get; set; }
		public DateTime? Abweichungsdatum { get; set; }
		public bool NBInPlan { get; set; }
		/// <summary>
		/// This Kostenstelle is held by ID only, apart from KostenstelleId above.
		/// </summary>
		public int? UmlageKostenstelleId { get; set; }
		public string Auftraggeber { get; set; }
		public bool ProjektManagement { get; set; }
		public virtual Person Stellvertreter { get; set; }
		public bool Abgeschlossen { get; set; }
		public virtual AccessControlList AccessControlList { get; set; }
	}

	public class Cluster : ProjektBase
	{
	}

	public enum ProjektTarget
	{
		/// <summary>
		/// Keines, value 0, is the default. The other members' EnumMember texts equal their names.
		/// </summary>
		Keines,
		[EnumMember(Value = "Wirtschaftlichkeit")]
		Wirtschaftlichkeit,
		[EnumMember(Value = "Qualität")]
		Qualität,
		[EnumMember(Value = "Pflicht")]
		Pflicht,
	}
}

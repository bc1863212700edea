/*
 * Migrates rows of the cost-center table into Kostenstelle or Geschäftsbereich entities and checks
 * the source rows before migration. GetErrors chains lazy checks for entity types, parent
 * references, the responsible person, cycles in the parent chain and parents marked as not
 * current. MigrateOne builds one entity per row. PostMigrate then links parents, assigns person
 * departments, copies lock flags and marks deleted rows. Each post step saves the context before
 * the next one reads it.
 */
using Telrovik.DataAccessLayer;
using Telrovik.DataModels;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Staff;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
	[DisplayName("Kostenstelle")]
	internal class KostenstelleMigrator : TableMigrator<KostenstelleBase>
	{
		public KostenstelleMigrator(DataMigrator migrator) : base(migrator) { }

		public const string Table = "tblKostenstellen";
		public const string BaseNumber = "0000";

		protected override string TableName { get => Table; }
		protected override string KeyField { get => "KStNr"; }
		/// <summary>
		/// Leaves the base row out of migration; with the current values the condition reads "KStNr
		/// != '0000'".
		/// </summary>
		protected override string WhereCondition { get => $"{KeyField} != '{BaseNumber}'"; }

		public override IEnumerable<CheckError> GetErrors()
		{
			return CheckTypes()
				.Concat(CheckParents())
				.Concat(CheckReference<PersonMigrator>("Verantwortlicher", null, null, "Typ = 'B'"))
				.Concat(CheckEndlessReference())
				.Concat(GetWithDeletedParents());
		}

		protected override KostenstelleBase MigrateOne(IDictionary<string, object> data)
		{
			string type = GetBusinessEntityType(data);

			// Types "B" and "X" become bookable Kostenstelle entities; any other type value
			// becomes a Geschäftsbereich.
			KostenstelleBase info = type == "B" || type == "X" ? new Kostenstelle() : (KostenstelleBase)new Geschäftsbereich();
			info.Nummer = Cast<string>(data[KeyField]);
			info.Name = Cast<string>(data["KStName"]);
			info.Kurzbezeichnung = Cast<string>(data["KStKurz"]);
			info.Bereich = Cast<short>(data["Bereich"]);
			info.Kommentar = Cast<string>(data["Kommentar"]);
			info.Bemerkung = Cast<string>(data["Bemerkung"]);

			// The ACL, the plan-hide flag and the responsible person exist only on Kostenstelle,
			// so a Geschäftsbereich skips these three steps.
			if (info is Kostenstelle costCenter)
			{
				CreateACL(costCenter);
				costCenter.AusPlanAusschließen = Cast<bool>(data["Hide"], false);
				costCenter.Verantwortlicher = GetPersonByPN(data["PN"]);
			}

			SetChangeData(data, info);
			return info;
		}

		public override void PostMigrate(IProgress<double> progress = null)
		{
			// The order matters: parents need every entity to be migrated first, and DeleteObjects
			// walks AllChildren, which relies on the ParentId values that SetParents has already
			// saved.
			SetParents();
			SetDepartmentsInPersonaldata();
			LockObjects();
			DeleteObjects();
		}

		private void LockObjects()
		{
			// ToDictionary throws if two migrated cost centers share a Nummer.
			Dictionary<string, Kostenstelle> kostenstellen = Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer);
			// Only rows of type B or X are read, because only those were migrated as Kostenstelle
			// and carry lock properties.
			foreach (IDictionary<string, object> locks in SelectWhere("Typ IN ('B', 'X') AND (Gesperrt = 1 OR ZumBuchenGesperrt = 1)", KeyField, "Gesperrt", "ZumBuchenGesperrt"))
			{
				// Throws KeyNotFoundException if a locked row of type 'B' or 'X' has no migrated
				// Kostenstelle.
				Kostenstelle kostenstelle = kostenstellen[(string)locks[KeyField]];
				kostenstelle.Planungssperre = Cast<bool>(locks["Gesperrt"], false);
				kostenstelle.Buchungssperre = Cast<bool>(locks["ZumBuchenGesperrt"], false);
			}

			Context.SaveChanges();
		}

		private void DeleteObjects()
		{
			// Every row is read, and a row whose Aktuell flag is not true is treated as deleted.
			foreach (IDictionary<string, object> deleted in Select("Aktuell", KeyField, "Änderungsdatum", "ÄnderungsUser"))
			{
				if (!Cast<bool>(deleted["Aktuell"], false))
				{
					string kStNr = Cast<string>(deleted[KeyField]);
					// Single throws when no migrated entity, or more than one, has this number.
					KostenstelleBase current = Context.Set<KostenstelleBase>().Include(e => e.AllChildren).Single((KostenstelleBase e) => e.Nummer == kStNr);
					SetDeletedFromModified(deleted, current);
					// Only Kostenstelle entries in AllChildren inherit the deletion here; a
					// Geschäftsbereich child is marked only through its own row.
					foreach (Kostenstelle child in current.AllChildren.OfType<Kostenstelle>())
					{
						SetDeletedFromModified(deleted, child);
					}
				}
			}

			Context.SaveChanges();
		}

		private IEnumerable<CheckError> CheckParents()
		{
			// The rows are first loaded into a list so that each row's parent can be looked up
			// among all rows.
			List<(string KStNr, string KStBereich, string Typ)> kostenstellen = new List<(string KStNr, string KStBereich, string Typ)>();
			foreach (IDictionary<string, object> k in Select(KeyField, "KStBereich", "Typ"))
			{
				kostenstellen.Add((Cast<string>(k[KeyField]), Cast<string>(k["KStBereich"]), Cast<string>(k["Typ"])));
			}

			foreach ((string KStNr, string KStBereich, string Typ) in kostenstellen)
			{
				if (string.IsNullOrEmpty(KStNr))
				{
					continue;
				}

				// Only type "b" is labelled Kostenstelle in messages; any other type is labelled
				// Geschäftsbereich.
				string entityName = Typ.ToLower() == "b" ? "Kostenstelle" : "Geschäftsbereich (Summenkostenstelle)";
				
				if (string.IsNullOrEmpty(KStBereich))
				{
					continue;
				}

				// The base number may not be used as a parent, even though its row stays in the
				// source table.
				if (KStBereich == BaseNumber)
				{
					yield return new CheckError($"{entityName} '{KStNr}'", $"Der angegebene Geschäftsbereich (Summenkostenstelle) '{KStBereich}' ist ein Alle-Objekt und darf nicht angegeben werden.");
					continue;
				}

				// A missing parent yields the default tuple, whose null KStNr signals "not found".
				// SingleOrDefault throws if two rows share the number.
				var parent = kostenstellen.SingleOrDefault(t => t.KStNr == KStBereich);

				if (parent.KStNr == null)
				{
					yield return new CheckError($"{entityName} '{KStNr}'", $"Der angegebene Geschäftsbereich (Summenkostenstelle) '{KStBereich}' existiert nicht.");
				}
				else if (parent.Typ.ToLower() != "s")
				{
					yield return new CheckError($"{entityName} '{KStNr}'", $"Der angegebene Geschäftsbereich (Summenkostenstelle) '{KStBereich}' ist eine Kostenstelle (als bebuchbar gekennzeichnet).");
				}
				else if (parent.KStNr == KStNr)
				{
					yield return new CheckError($"{entityName} '{KStNr}'", $"Der angegebene Geschäftsbereich (Summenkostenstelle) '{KStBereich}' verweist auf sich selbst.");
				}
			}
		}

		private IEnumerable<CheckError> GetWithDeletedParents()
		{
			var kostenstellen = Select(KeyField, "KStName", "KStBereich", "Aktuell").Select(k => new
			{
				Nummer = k[KeyField].To<string>(),
				Name = k["KStName"].To<string>(),
				Aktuell = k["Aktuell"].To<bool>(),
				Parent = k["KStBereich"].To<string>(),
			}).ToDictionary(k => k.Nummer);

			// Only the direct parent is checked. A row whose parent is current but whose
			// grandparent is not gets no warning.
			return kostenstellen.Values.Where(k => !string.IsNullOrEmpty(k.Parent) && kostenstellen.TryGetValue(k.Parent, out var parent) && !parent.Aktuell).Select(
				k => new CheckError(
					$"{k.Nummer} {k.Name}" + (kostenstellen.TryGetValue(k.Parent, out var parent) ? $" ({parent.Nummer} {parent.Name} ist als gelöscht markiert)" : ""),
					"WARNUNG: Der Geschäftsbereich (Summenkostenstelle) oder die Kostenstelle (bebuchbare Kostenstelle) wird bei der Migration als " +
					"gelöscht markiert, da der darüberliegende Geschäftsbereich (Summenkostenstelle) als gelöscht markiert (nicht aktuell) ist."
				)
			);
		}

		private void SetParents()
		{
			// Uses the same key as KeyField. Single below throws if a source row has no migrated
			// entity.
			foreach (IDictionary<string, object> data in Select("KStNr", "KStBereich"))
			{
				string kstNr = data["KStNr"].ToString();
				string parentNr = data["KStBereich"]?.ToString();

				KostenstelleBase costCenter = Context.Set<KostenstelleBase>().Single(e => e.Nummer == kstNr);

				// Repeats the rules of CheckParents, but throws on the first violation instead of
				// collecting errors. Rows without a parent keep their ParentId unchanged.
				if (!string.IsNullOrEmpty(parentNr))
				{
					KostenstelleBase parent = Context.Set<KostenstelleBase>().SingleOrDefault(e => e.Nummer == parentNr);

					if (parent == null)
					{
						throw new ArgumentException($"Parent for Kostenstelle '{data["KStNr"]}' not found");
					}
					else if (!(parent is Geschäftsbereich))
					{
						throw new ArgumentException($"Parent for Kostenstelle '{data["KStNr"]}' is not of Type 'Summe'");
					}
					else if (parent.Id == costCenter.Id)
					{
						throw new ArgumentException($"Parent for Kostenstelle '{data["KStNr"]}' is a self-reference");
					}

					costCenter.ParentId = parent.Id;
				}

			}

			Context.SaveChanges();
		}

		private void SetDepartmentsInPersonaldata()
		{
			var departments = new Dictionary<string, KostenstelleBase>();
			foreach (KostenstelleBase k in Context.Set<KostenstelleBase>())
			{
				// Add throws on a duplicate Nummer.
				departments.Add(k.Nummer, k);
			}

			foreach (IDictionary<string, object> assignments in GetDatabaseRows("SELECT PN, Abteilung FROM tblPersonaldaten WHERE Abteilung IS NOT NULL"))
			{
				string personal = assignments["PN"].ToString();
				string abt = assignments["Abteilung"].ToString();
				Person person = GetPersonByPN(personal);

				// Persons that cannot be resolved from their PN are skipped silently.
				if (person != null && !string.IsNullOrEmpty(abt))
				{
					if (!departments.ContainsKey(abt))
					{
						// A missing department, or one that is not bookable, stops the whole step
						// with an exception.
						throw new InvalidCastException($"Die angegebene Abteilung (Kostenstelle) '{abt}' für die Person mit der PN {personal} existiert nicht.");
					}

					KostenstelleBase abteilung = departments[abt];
					if (!(abteilung is Kostenstelle))
					{
						throw new InvalidCastException($"Die angegebene Abteilung (Kostenstelle) '{abt}' für die Person mit der PN {personal} ist nicht als bebuchbar gekennzeichnet und kann dieser daher nicht zugeordnet werden.");
					}

					person.AbteilungId = abteilung.Id;
				}
			}

			Context.SaveChanges();
		}

		private IEnumerable<CheckError> CheckEndlessReference()
		{
			Dictionary<string, string> parentDictionary = new Dictionary<string, string>();
			foreach (IDictionary<string, object> data in Select(KeyField, "KStBereich"))
			{
				string num = data[KeyField].To<string>();
				string parent = data["KStBereich"].To<string>();
				// Add throws if two rows share a number.
				parentDictionary.Add(num, parent);
			}

			foreach (var key in parentDictionary.Keys)
			{
				HashSet<string> parents = new HashSet<string>();
				string keycopy = key;

				// Walks up the parent chain from each row. It ends at a null parent or at a number
				// that has no row of its own. For example, with A→B and B→A, starting at A adds B,
				// then A, then meets B again and reports "Ab Kostenstelle A". Every row on or
				// leading into a cycle reports its own error.
				while (keycopy != null)
				{
					if (!parentDictionary.TryGetValue(keycopy, out string parent))
					{
						break;
					}

					if (parents.Contains(parent))
					{
						yield return new CheckError(key, $"Ab Kostenstelle {keycopy} beginnt eine Endlosreferenz bzgl. der Elternobjekte");
						break;
					}

					parents.Add(parent);
					keycopy = parent;
				}
			}
		}
	}
}

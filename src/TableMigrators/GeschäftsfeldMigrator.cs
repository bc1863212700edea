/*
 * Migrates rows of the Geschäftsfeld source table into Geschäftsfeld entities and checks them
 * before migration. GetErrors reports rows that MigrateOne would reject, numbers already used by a
 * Kostenträger, missing names and rows with a non-current ancestor. After migration, PostMigrate
 * links each entity to its nearest existing ancestor through GetParentNumber and saves. Only then
 * does DeleteObjects mark non-current rows and their Kostenträger descendants as deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;

using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Geschäftsfeld")]
    class GeschäftsfeldMigrator : TableMigrator<Geschäftsfeld>
    {
        public const string Table = "tblGeschäftsfelder";
        /// <summary>
        /// Number of the root row, which WhereCondition keeps out of migration.
        /// </summary>
        public const string BaseNumber = "000000";
        public GeschäftsfeldMigrator(DataMigrator migrator)
            : base(migrator)
        {
        }

        protected override string TableName
        {
            get
            {
                return Table;
            }
        }

        protected override string KeyField
        {
            get
            {
                return "GFNr";
            }
        }

        public override IEnumerable<CheckError> GetErrors()
        {
            const bool includeOnlyCreatedFromMisIds = true;
            // This condition mirrors MigrateOne, which throws for any type other than S, so the
            // rows it would reject are listed in advance.
            return SelectWhere(includeOnlyCreatedFromMisIds, "Typ != 'S' OR Typ IS NULL", KeyField)
                       .Select(data => new CheckError(data[KeyField],
                           "Das Geschäftsfeld ist nicht als Summe gekennzeichnet. " +
                           "Geschäftsfelder dürfen nur vom Typ Summe sein."))
                       .Concat(
                           GetErrors(_ => "Es existiert bereits " +
                               "ein Kostenträger mit der gleichen Nummer.",
                               $"{KeyField} IN (SELECT KTrNr FROM tblKostenträger)"))
                       .Concat(CheckRequiredFields("GFName"))
                       .Concat(GetWithDeletedParents());
        }

        /// <summary>
        /// Warns for each current row that has a non-current ancestor. Ancestry is a prefix test
        /// against the ancestor number with trailing zeros removed. For example, if 100000 is not
        /// current, it trims to 1, and the current row 120000 starts with 1, so it is reported. A
        /// non-current 000000 trims to an empty prefix and would flag every current row.
        /// </summary>
        private IEnumerable<CheckError> GetWithDeletedParents()
        {
            var all = Select(KeyField, "GFName", "Aktuell")
                .Select(e => new {
                    Nummer = e[KeyField].To<string>(),
                    Name = e["GFName"].To<string>(),
                    Aktuell = e["Aktuell"].To<bool>()
                }).ToArray();

            return all.Where(e => e.Aktuell)
                .ToDictionary(e => e, e => all.Where(p => e.Nummer.StartsWith(p.Nummer.TrimEnd('0')) && !p.Aktuell))
                .Where(e => e.Value.Any())
                .Select(e => new CheckError(
                    e.Key.Nummer + " " + e.Key.Name + " (" +
                    String.Join(", ", e.Value.Select(p => p.Nummer + " " + p.Name)) + " " +
                    (e.Value.Count() > 1 ? "sind" : "ist") +
                    " als gelöscht markiert)" , "WARNUNG: Das Geschäftsfeld wird bei der Migration als gelöscht markiert, "+
                    $"da eines der übergeordneten Geschäftsfelder auch als gelöscht markiert (nicht aktuell) ist."));
        }


        public override void PostMigrate(IProgress<double> progress = null)
        {
            // Number and Id pairs are loaded once, so the ancestor search runs in memory.
            // SingleOrDefault throws if two entities share a number.
            var numberIdMap = Context.Set<Geschäftsfeld>().Select(g => new { g.Nummer, g.Id }).ToList();

            foreach (var gf in Context.Set<Geschäftsfeld>())
            {
                string needle = gf.Nummer;
                int? parentId = null;
                // Climbs one level at a time until a number that exists is found, so gaps are
                // skipped. For example, 123400 tries 123000, then 120000, then 100000. A null
                // Nummer skips the loop and leaves the entity without a parent.
                while (needle != null && parentId == null)
                {
                    needle = GetParentNumber(needle);
                    parentId = numberIdMap.SingleOrDefault(e => e.Nummer == needle)?.Id;
                }
                gf.ParentId = parentId;
            }
            
            // Parent links are saved before DeleteObjects loads the entities again with their
            // children.
            Context.SaveChanges();

            DeleteObjects();
        }

        /// <summary>
        /// For each source row whose Aktuell is not true, marks the migrated Geschäftsfeld and
        /// every Kostenträger among its AllChildren as deleted, using that row's change date and
        /// user. Single throws if the number was not migrated or occurs twice.
        /// </summary>
        private void DeleteObjects()
        {
            var dicts = Select("Aktuell", "GFNr", "Änderungsdatum", "ÄnderungsUser");
            foreach (var dict in dicts)
            {
                if (!Cast<bool>(dict["Aktuell"], false))
                {
                    var gfnr = Cast<string>(dict["GFNr"]);
                    var gf = Context.Set<Geschäftsfeld>().Include(g  => g.AllChildren).Single(e => e.Nummer == gfnr);
                    SetDeletedFromModified(dict, gf);
                    foreach (var k in gf.AllChildren.OfType<Kostenträger>())
                    {
                        SetDeletedFromModified(dict, k);
                    }
                }
            }
            Context.SaveChanges();
        }


        protected override string WhereCondition
        {
            get
            {
                return "GFNr != '" + BaseNumber +"'";
            }
        }

        protected override Geschäftsfeld MigrateOne(IDictionary<string, object> data)
        {
            // A null Typ fails too, since null never equals s. Lower-casing makes S and s both
            // pass.
            if ((data["Typ"].To<string>())?.ToLower() != "s")
            {
                throw new InvalidOperationException("Das Geschäftsfeld ist nicht als Typ Summe gekennzeichnet.");
            }
            var geschäftsfeld = new Geschäftsfeld
            {
                Nummer = Cast<string>(data["GFNr"]),
                Name = Cast<string>(data["GFName"]),
                Beschreibung = Cast<string>(data["Beschreibung"]),
                Rahmenbedingungen = Cast<string>(data["Rahmenbedingungen"]),
                AnforderungenAnIHK = Cast<string>(data["AnforderungenAnIHK"]),
                AnforderungenAnKSt = Cast<string>(data["AnforderungenAnKSt"]),
                Leitbildbezug = Cast<string>(data["Leitbildbezug"]),
                Bemerkung = Cast<string>(data["Bemerkung"])
            };
            SetChangeData(data, geschäftsfeld);
            return geschäftsfeld;
        }

        /// <summary>
        /// Drops the last significant digit and pads back to six characters. For example, 123400
        /// trims to 1234, is cut to 123 and returns 123000. Numbers with at most one significant
        /// digit, such as 100000, return null.
        /// </summary>
        internal static string GetParentNumber(string number)
        {
            number = number.TrimEnd('0');
            if (number.Length <= 1)
            {
                return null;
            }
            return number.Substring(0, number.Length - 1).PadRight(6, '0');
        }
    }
}

/*
 * Migrates rows of type 'b' from tblKostenträger, joined to their service-type name, into
 * Kostenträger entities. GetErrors chains several validation queries, including a warning for
 * current rows whose business field, or a field whose number is a prefix of it, is marked not
 * current. MigrateOne resolves cost centre, business field and service type through lazily built
 * dictionaries of already migrated entities, so a number or name missing there throws. PostMigrate
 * then sets lock flags and afterwards marks not-current rows as deleted, saving after each step.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataModels.Business;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    /// <summary>
    /// Migriert Daten von der Tabelle tblKostenträger
    /// </summary>
    [DisplayName("Kostenträger")]
    [RequiresMigrator(typeof(LeistungstypMigrator), typeof(GeschäftsfeldMigrator), typeof(KostenstelleMigrator))]
    class KostenträgerMigrator : TableMigrator<Kostenträger>
    {
        /// <summary>
        /// Passed to CheckBaseReference as the base number for the Geschäftsfeld column; the same
        /// literal is also excluded as a key in WhereCondition.
        /// </summary>
        public const string BaseNumber = "000000";
        public const string Table = "tblKostenträger";

        public KostenträgerMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override string TableName => Table;

        protected override string KeyField => "KTrNr";

        /// <summary>
        /// Excludes the rows keyed '000000' and 'ohne'.
        /// </summary>
        protected override string WhereCondition => KeyField + " != '000000' AND " + KeyField + " != 'ohne'";

        /// <summary>
        /// Keeps only rows whose Typ is 'b' in either case; the inner join drops rows without a
        /// matching LeistungstypNr and adds LeistungstypName, which MigrateOne uses to find the
        /// service type by name.
        /// </summary>
        public override IEnumerable<IDictionary<string, object>> Source =>
            GetDatabaseRows("SELECT tblKostenträger.*, tblLeistungstypen.LeistungstypName FROM tblKostenträger JOIN tblLeistungstypen ON tblKostenträger.Leistungstyp = tblLeistungstypen.LeistungstypNr WHERE LOWER(Typ) = 'b'");

        public override IEnumerable<CheckError> GetErrors()
        {
            // The checks are concatenated lazily; the fifth one flags rows whose key equals an
            // existing GFNr.
            return
                CheckTypes("b").
                Concat(CheckBebuchbareKst()).
                Concat(CheckReference<PersonMigrator>("Verantwortlicher")).
                Concat(CheckBaseReference<GeschäftsfeldMigrator>("Geschäftsfeld", BaseNumber)).
                Concat(GetErrors(item => "Es exisitiert bereits ein Geschäftsfeld mit der gleichen Nummer.", $"{KeyField} IN (SELECT GFNr FROM tblGeschäftsfelder)")).
                Concat(CheckLeistungstypen()).
                Concat(GetWithDeletedParents());
        }

        private IEnumerable<CheckError> CheckBebuchbareKst()
        {
            // Rows whose KStNr points to a cost centre with a Typ other than 'b' are reported; an
            // empty or unknown KStNr makes EXISTS false, so such rows are not reported here.
            return GetErrors(item => $"Die angegebene Kostenstelle '{item["KStNr"]}' ist ein Geschäftsbereich (nicht bebuchbar).", $"EXISTS (SELECT KStNr FROM tblKostenstellen WHERE KStNr={TableName}.KStNr AND LOWER(Typ) != 'b')", "KStNr");
        }

        private IEnumerable<CheckError> CheckLeistungstypen()
        {
            // Because && binds tighter than ||, the message says "ist leer" for an empty string or
            // for any value that Cast<int?> turns into null; otherwise it names the number that
            // has no match.
            return GetErrors(item => "Der angegebene Leistungstyp " +
                (item["Leistungstyp"] is string && string.IsNullOrEmpty(Cast<string>(item["Leistungstyp"])) || Cast<int?>(item["Leistungstyp"]) == null ?
                    "ist leer" :
                $"'{item["Leistungstyp"]}' existiert nicht"), "Leistungstyp IS NULL OR NOT EXISTS (SELECT * FROM tblLeistungstypen WHERE LeistungstypNr = tblKostenträger.Leistungstyp)", "Leistungstyp");
        }

        private IEnumerable<CheckError> GetWithDeletedParents()
        {
            var items = Select(KeyField, "KTrName", "Aktuell", "GFNr").Select(e => new
            {
                Nummer = e[KeyField].To<string>(),
                Name = e["KTrName"].To<string>(),
                Aktuell = e["Aktuell"].To<bool>(),
                Parent = e["GFNr"].To<string>()
            }).ToArray();

            // Business fields keyed by number; ToDictionary throws if two rows share a GFNr.
            var geschäftsfelder = GetDatabaseRows($"SELECT GFNr, GFName, Aktuell FROM {GetMigratorTable<GeschäftsfeldMigrator>()} WHERE GFNr != 000000").Select(
                e => new
                {
                    Nummer = e["GFNr"].To<string>(),
                    Name = e["GFName"].To<string>(),
                    Aktuell = e["Aktuell"].To<bool>()
                }).ToDictionary(g => g.Nummer);

            // For each current cost bearer with a parent, collects the parent plus every field
            // whose number, with trailing zeros trimmed, is a prefix of the parent number, and
            // keeps the not-current ones. Example: parent 123400 matches 120000 ("12") and 123000
            // ("123") but not 130000; the parent also matches itself, which Distinct removes.
            var obsolete = items.
                Where(k => k.Aktuell && !string.IsNullOrEmpty(k.Parent)).
                ToDictionary(k => k, k =>
                {
                    // An unknown parent yields null, which the final Where drops through ?.Any()
                    // == true.
                    if (!geschäftsfelder.TryGetValue(k.Parent, out var gf))
                        return null;
                    return new[] { gf }.
                        Concat(geschäftsfelder.Values.Where(p => gf.Nummer.StartsWith(p.Nummer.TrimEnd('0')))).
                        Where(g => !g.Aktuell).Distinct();
                }).
                Where(e => e.Value?.Any() == true);

            // One warning per affected cost bearer, listing each not-current field and using
            // "sind" when there is more than one.
            return obsolete.Select(e => new CheckError((e.Key.Nummer + " " + e.Key.Name) + $" ({string.Join(", ", e.Value.Select(p => p.Nummer + " " + p.Name))} {(e.Value.Count() > 1 ? "sind" : "ist")} als gelöscht markiert)", "WARNUNG: Der Kostenträger wird bei der Migration gelöscht, da eines der übergeordneten Geschäftsfelder als gelöscht markiert (nicht aktuell) ist."));
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
            // Lock flags are applied before the deletions, and both steps save separately.
            LockObjects();
            DeleteObjects();
        }

        private void DeleteObjects()
        {
            // Selects rows that are not current, along with the change date and user that
            // SetDeletedFromModified receives.
            foreach (var kostenträger in SelectWhere("Aktuell < 1", KeyField, "Änderungsdatum", "ÄnderungsUser"))
            {
                var ktrNr = Cast<string>(kostenträger[KeyField]);
                // Single requires exactly one KostenträgerBase with that number, so each selected
                // row must already have been migrated.
                var entry = Context.Set<KostenträgerBase>().Single(e => e.Nummer == ktrNr);
                SetDeletedFromModified(kostenträger, entry);
            }

            Context.SaveChanges();
        }

        private void LockObjects()
        {
            // The indexer below throws if a locked source row has no migrated Kostenträger with
            // that number.
            var all = Context.Set<Kostenträger>().ToDictionary(k => k.Nummer);
            // Only rows with at least one lock flag are read; a null flag becomes false.
            var items = SelectWhere("Typ = 'B' AND (Gesperrt = 1 OR ZumBuchenGesperrt = 1)", KeyField, "Gesperrt", "ZumBuchenGesperrt");
            foreach (var item in items)
            {
                var kostenträger = all[(string)item["KTrNr"]];
                kostenträger.Planungssperre = Cast<bool>(item["Gesperrt"], false);
                kostenträger.Buchungssperre = Cast<bool>(item["ZumBuchenGesperrt"], false);
            }

            Context.SaveChanges();
        }

        /// <summary>
        /// Built on first access through GetLazy from entities already in the context.
        /// </summary>
        private IDictionary<string, int> Kostenstellen => GetLazy(() => Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => k.Id));

        private IDictionary<string, int> Geschäftsfelder => GetLazy(() => Context.Set<Geschäftsfeld>().ToDictionary(k => k.Nummer, k => k.Id));

        /// <summary>
        /// Keyed by name to match the LeistungstypName joined in Source; duplicate names make
        /// ToDictionary throw.
        /// </summary>
        private IDictionary<string, int> Leistungstypen => GetLazy(() => Context.Set<Leistungstyp>().ToDictionary(l => l.Name, l => l.Id));

        protected override Kostenträger MigrateOne(IDictionary<string, object> data)
        {
            var kst = Cast<string>(data["KStNr"]);
            // A null or empty KStNr leaves the cost centre unset; any other number must exist in
            // Kostenstellen or the indexer throws.
            int? kstId = string.IsNullOrEmpty(kst) ? (int?)null : Kostenstellen[kst];

            var ltp = Cast<string>(data["LeistungstypName"]);
            var ltpId = Leistungstypen[ltp];

            var result = new Kostenträger
            {
                Nummer = Cast<string>(data["KTrNr"]),
                Name = Cast<string>(data["KTrName"]),
                Verantwortlicher = GetPersonByPN(data["PN"]),
                ParentId = Geschäftsfelder[data["GFNr"].To<string>()],
                KostenstelleId = kstId,
                Beschreibung = Cast<string>(data["Beschreibung"]),
                Abgrenzung = Cast<string>(data["Abgrenzung"]),
                InternerHinweis = Cast<string>(data["InternerHinweis"]),
                Rechtsgrundlage = Cast<string>(data["Rechtsgrundlage"]),
                Zielgruppe = Cast<string>(data["Zielgruppe"]),
                Wettbewerbssituation = Cast<string>(data["Wettbewerbssituation"]),
                Qualitätsstandards = Cast<string>(data["Qualitätsstandards"]),
                Menge = Cast<int>(data["Mengen"], 0),
                Mengenbeschreibung = Cast<string>(data["Mengenbeschreibung"]),
                Ziel = Cast<string>(data["Ziel"]),
                Fazitbeschreibung = Cast<string>(data["Fazitbeschreibung"]),
                Preispolitik = Cast<string>(data["Preispolitik"]),
                Wettbewerb = Cast<bool>(data["Wettbewerb"], false),
                InhaltModifizieren = Cast<bool>(data["InhaltModifizieren"], false),
                Beratung = Cast<bool>(data["Beratung"], false),
                BeschlussVV = Cast<DateTime?>(data["StatusDatum"]),
                Statustext = Cast<string>(data["StatusText"]),
                Bemerkung = Cast<string>(data["Bemerkung"]),
                LeistungstypId = ltpId,
                Fazit = Cast<string>(data["Fazit"]).ToEnum<KostenträgerConclusion>(),
                Status = Cast<string>(data["Status"]).ToEnum<KostenträgerStateState>()
            };

            CreateACL(result);

            // Preisanpassung is set only when the integer is a defined enum value, so an undefined
            // code leaves the property at its default.
            var preisAnp = Cast<int>(data["Preisanpassung"], 0);
            if (Enum.IsDefined(typeof(KostenträgerPriceAdjustment), preisAnp))
                result.Preisanpassung = (KostenträgerPriceAdjustment)preisAnp;

            // Copies the change data from the source row before the entity is returned.
            SetChangeData(data, result);
            return result;
        }
    }
}

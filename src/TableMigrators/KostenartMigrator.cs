/*
 * Moves rows of the source cost type table into bookable Kostenart entities or Kontengruppe
 * entities, and leaves out the base number row. GetErrors first checks the source with SQL
 * conditions on positions, seasonal curves and position prefixes, and it warns about current rows
 * that sit below a row marked not current. After the per-row MigrateOne pass, PostMigrate links
 * each entity to the Kontengruppe with the longest matching number prefix and saves. It then
 * overrides cost carrier relevance, reapplies article planning and marks non-current rows deleted,
 * in that order. A second class migrates cost center permissions, limited to bookable cost
 * centers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data.Entity;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Bilanz;
using Telrovik.DataAccessLayer;
using Telrovik.DataModels.Permission;
using static Telrovik.DataModels.Controlling.Bilanz.BilanzpositionBase;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    /// <summary>
    /// MigrateOne looks up Bilanzposition and Saisonkurve ids in the context, so those entities
    /// must already exist; the attribute names their migrators as prerequisites.
    /// </summary>
    [DisplayName("Kostenart")]
    [RequiresMigrator(typeof(BilanzpositionMigrator), typeof(SaisonkurveMigrator))]
    class KostenartMigrator : TableMigrator<KostenartBase>
    {
        public const string BaseNumber = "00000";

        public const string Table = "tblKostenarten";

        public KostenartMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => Table;
        protected override string KeyField => "KArtNr";
        /// <summary>
        /// This yields "KArtNr != '00000'", so the base number row is left out of every query that
        /// uses this condition.
        /// </summary>
        protected override string WhereCondition => KeyField + " != '" + BaseNumber + "'";

        public override IEnumerable<CheckError> GetErrors()
        {
            // Each GetErrors call pairs a message builder with an SQL condition on the source
            // table, and the optional last argument names the column that the message reads. The
            // last check flags a pair when a position starting with 1 is not matched with one
            // starting with 2 (or the reverse), or when one side starts with 1, 2 or 9 and the
            // other does not. For example, 1100 with 2200 passes, and 1100 with 4100 fails.
            return
                CheckTypes()
                    .Concat(GetErrors(
                                it => "Für die Kostenart ist keine Bilanzposition definiert, obwohl sie als bebuchbar gekennzeichnet ist.",
                                "LOWER(Typ) = 'b' AND (Bilanzposition IS NULL OR Bilanzposition = '')"))
                    .Concat(GetErrors(
                                it => $"Die Bilanzposition '{it["Bilanzposition"]}' existiert nicht oder ist nicht als bebuchbar gekennzeichnet.",
                                "LOWER(Typ) = 'b' AND " + TableName + ".Bilanzposition IS NOT NULL AND " + TableName +
                                ".Bilanzposition != '' AND NOT EXISTS (SELECT Bilanzposition FROM tblBilanzposition WHERE Bilanzposition=" +
                                TableName + ".Bilanzposition AND LOWER(Typ) = 'b')", "Bilanzposition"))
                    .Concat(GetErrors(
                                it => $"Die verknüpfte alternative Bilanzposition '{it["Finanzposition"]}' ist nicht als bebuchbar gekennzeichnet.",
                                "LOWER(Typ) = 'b' AND Finanzposition IS NOT NULL AND Finanzposition != '' AND Finanzposition NOT IN " +
                                "(SELECT Bilanzposition FROM tblBilanzposition WHERE LOWER(Typ) = 'b')", "Finanzposition"))
                    .Concat(GetErrors(
                                it => $"Die angegebene Saisonkurve (Planverteilung) '{it["PlanVerteilung"]}' wurde nicht gefunden.",
                                "NOT EXISTS (SELECT * FROM tblSaisonkurven WHERE tblSaisonkurven.Bezeichnung = " +
                                TableName + ".PlanVerteilung)", "PlanVerteilung"))
                    .Concat(GetErrors(
                                it =>
                                $"Die Kombination von Bilanzposition und alternativer Bilanzposition ist ungültig, sie muss aus einer Aktiva- und Passiva-Bilanzposition oder zwei GuV-Bilanzpositionen bestehen.",
                                "LOWER(Typ) = 'b' AND Finanzposition != '' AND (" +
                                "(LEFT(Bilanzposition, 1) = '1' AND Finanzposition IS NOT NULL AND LEFT(Finanzposition, 1) != '2') OR " +
                                "(LEFT(Bilanzposition, 1) = '2' AND Finanzposition IS NOT NULL AND LEFT(Finanzposition, 1) != '1') OR " +
                                "(LEFT(Bilanzposition, 1) IN ('1', '2', '9') AND Finanzposition IS NOT NULL AND LEFT(Finanzposition, 1) NOT IN ('1', '2', '9')) OR " +
                                "(LEFT(Bilanzposition, 1) NOT IN ('1', '2', '9') AND Finanzposition IS NOT NULL AND LEFT(Finanzposition, 1) IN ('1', '2', '9'))" +
                                ")"))
                    .Concat(GetWithDeletedParents());
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
            // Maps each group number to its id; ToDictionary throws if two groups share a number.
            var kontengruppeIds = Context.Set<Kontengruppe>().ToDictionary(k => k.Nummer, k => k.Id);
            foreach (var kostenart in Context.Set<KostenartBase>())
            {
                // Groups as well as bookable cost types get a parent here. Each step strips one
                // trailing character, so the closest group wins: for number 4123 it tries 412,
                // then 41, then 4, and it stops at the first group found. A one-character number
                // starts with an empty string and gets no parent.
                for (var parentNumber = kostenart.Nummer.Remove(kostenart.Nummer.Length - 1); parentNumber.Length > 0; parentNumber = parentNumber.Remove(parentNumber.Length - 1))
                {
                    if (kontengruppeIds.TryGetValue(parentNumber, out var parentId))
                    {
                        kostenart.ParentId = parentId;
                        break;
                    }
                }
            }

            Context.SaveChanges();

            // SetKTrRelevanz replaces the default relevance set in MigrateOne, and
            // SetArtikelplanung replaces the invoice entry type; DeleteObjects then marks
            // deletions on the saved entities.
            SetKTrRelevanz();
            SetArtikelplanung();
            DeleteObjects();
        }

        void DeleteObjects()
        {
            // Children are loaded with each entity so their deletion can be marked in the same
            // pass; a source number missing from this dictionary throws KeyNotFoundException.
            var kostenarten = Context.Set<KostenartBase>().Include(e => e.AllChildren).ToDictionary(k => k.Nummer);
            // Only rows not marked current are read, with the change date and change user passed
            // along to SetDeletedFromModified.
            foreach (var data in SelectWhere("Aktuell != 1", "Aktuell", KeyField, "Änderungsdatum", "ÄnderungsUser"))
            {
                var number = Cast<string>(data[KeyField]);
                var kostenart = kostenarten[number];
                SetDeletedFromModified(data, kostenart);
                // Each entry of AllChildren gets the same deletion data as the row being deleted.
                foreach (var child in kostenart.AllChildren)
                {
                    SetDeletedFromModified(data, child);
                }
            }
            Context.SaveChanges();
        }

        void SetKTrRelevanz()
        {
            var kostenarten = Context.Set<Kostenart>().ToDictionary(k => k.Nummer);
            // MigrateOne sets every Kostenart to Kostenträgerrelevanz.Dirket; only bookable rows
            // whose KTrRelevanz differs from 1 are overwritten here, by casting the short value to
            // the enum.
            foreach (var data in SelectWhere("Typ = 'B' AND KTrRelevanz != 1", "KTrRelevanz", KeyField))
            {
                var number = Cast<string>(data[KeyField]);
                kostenarten[number].Kostenträgerrelevanz = (Kostenträgerrelevanz)Cast<short>(data["KTrRelevanz"]);
            }
            Context.SaveChanges();
        }

        void SetArtikelplanung()
        {
            // Entities whose position group is Verhaeltnis are skipped, so they keep the
            // VorKostenstellen invoice entry set in MigrateOne.
            var artikelPlanungKostenarten = Context.Set<Kostenart>().Where(k => k.Bilanzposition.Gruppe != Bilanzgruppe.Verhaeltnis).ToArray();
            // Maps each bookable source number to its ArtikelPlanung flag; a duplicate number
            // would make ToDictionary throw.
            var rows = SelectWhere("Typ = 'B'", KeyField, "ArtikelPlanung").ToDictionary(r => r[KeyField].To<string>(), r => r["ArtikelPlanung"].To<bool>());
            foreach (var kostenart in artikelPlanungKostenarten)
            {
                // Every selected entity must have a source row; otherwise the migration stops with
                // an InvalidOperationException naming the Kostenart.
                if (!rows.TryGetValue(kostenart.Nummer, out var artikelPlanung)) throw new InvalidOperationException($"Die Artikelplanung für die Kostenart {kostenart} konnte nicht festgelegt werden, da in der Quelle keine passende Kostenart gefunden wurde.");
                // For example, ArtikelPlanung false gives Rechnungseingang VorAuftraege, and true
                // gives VorKostenstellen.
                kostenart.SetArtikelplanung(artikelPlanung);
            }

            ContextSave();
        }

        protected override KostenartBase MigrateOne(IDictionary<string, object> data)
        {
            // Type "B" gives a bookable Kostenart; every other type gives a Kontengruppe.
            KostenartBase kostenartBase = GetBusinessEntityType(data) == "B"
                                   ? (KostenartBase)new Kostenart()
                                   : new Kontengruppe();
            kostenartBase.Nummer = Cast<string>(data[KeyField]);
            kostenartBase.Name = Cast<string>(data["KArtName"]);
            kostenartBase.InterneHinweise = Cast<string>(data["InterneHinweise"]);
            kostenartBase.Beschreibung = Cast<string>(data["Beschreibung"]);
            if (kostenartBase is Kostenart kostenart)
            {
                // Only bookable cost types get an access list; groups receive none here.
                CreateACL(kostenart);

                kostenart.Hinweise = Cast<string>(data["Hinweise"]);
                kostenart.Abgrenzung = Cast<string>(data["Abgrenzung"]);
                // This default is later overwritten by SetKTrRelevanz for bookable rows whose
                // KTrRelevanz is not 1.
                kostenart.Kostenträgerrelevanz = Kostenträgerrelevanz.Dirket;
                kostenart.DefaultBuchungstext = Cast<string>(data["StandardBuchungsText"]);
                kostenart.Beispiele = Cast<string>(data["Beispiele"]);
                kostenart.Kostenstellen = Cast<string>(data["KSt"]);

                // A null or empty value fails here, before the dictionary lookup.
                if (String.IsNullOrEmpty(Cast<string>(data["Bilanzposition"])))
                    throw new InvalidOperationException($"In der (bebuchbaren) Kostenart {kostenartBase.Nummer} ist keine Bilanzposition angegeben.");

                try
                {
                    // The lookup failures caught below are KeyNotFoundException, so they are
                    // rethrown with the Kostenart number added. Other exception types pass through
                    // unchanged.
                    kostenart.BilanzpositionId = Bilanzpositionen[Cast<string>(data["Bilanzposition"])].id;
                }
                catch (KeyNotFoundException ex)
                {
                    throw new InvalidOperationException($"Die in der Kostenart {kostenartBase.Nummer} angegebene Bilanzposition {data["Bilanzposition"]} wurde nicht gefunden.", ex);
                }

                try
                {
                    var finanzpositionNumber = Cast<string>(data["Finanzposition"]);
                    // A null or empty Finanzposition leaves the alternative position unset; a
                    // non-empty unknown number throws KeyNotFoundException, which is wrapped
                    // below.
                    kostenart.AlternativeBilanzpositionId = String.IsNullOrEmpty(finanzpositionNumber) ? (int?)null : Bilanzpositionen[finanzpositionNumber].id;
                }
                catch (KeyNotFoundException ex)
                {
                    throw new InvalidOperationException($"Die in der Kostenart {kostenartBase.Nummer} angegebene alternative Bilanzposition (Finanzposition) {data["Finanzposition"]} wurde nicht gefunden.", ex);
                }
                kostenart.ZentralePlanung = Cast<bool>(data["ReWe"]);
                kostenart.Artikelplanung = Cast<bool>(data["ArtikelPlanung"]);
                // Repeats the lookup that already succeeded above, this time to read the position
                // group. For example, Artikelplanung false with a Verhaeltnis position still gives
                // VorKostenstellen; in other cases the property stays as it is until
                // SetArtikelplanung runs in PostMigrate.
                if (kostenart.Artikelplanung || Bilanzpositionen[Cast<string>(data["Bilanzposition"])].Item2 == Bilanzgruppe.Verhaeltnis)
                    kostenart.Rechnungseingang = RechnungType.VorKostenstellen;

                try
                {
                    // "linear" and "individuell" must match exactly; any other value, including
                    // one with different casing, is treated as a seasonal curve name.
                    switch (Cast<string>(data["PlanVerteilung"]))
                    {
                        case "linear":
                            kostenart.Verteilung = Verteilung.Linear;
                            break;
                        case "individuell":
                            kostenart.Verteilung = Verteilung.Individuell;
                            break;
                        default:
                            kostenart.Verteilung = Verteilung.Saisonkurve;
                            // A null PlanVerteilung arrives here as a null key, which a Dictionary
                            // rejects with ArgumentNullException; this is why the catch filter
                            // takes both exception types.
                            kostenart.SaisonkurveId = Saisonkurven[Cast<string>(data["PlanVerteilung"])];
                            break;
                    }
                }
                catch (Exception ex) when (ex is KeyNotFoundException || ex is ArgumentNullException)
                {
                    throw new InvalidOperationException($"Die in der Kostenart {kostenartBase.Nummer} angegebene Saisonalisierung (Feld 'PlanVerteilung') {data["PlanVerteilung"]} wurde nicht gefunden.", ex);
                }
            }

            kostenartBase.Bemerkung = Cast<string>(data["Bemerkung"]);
            SetChangeData(data, kostenartBase);

            return kostenartBase;
        }

        /// <summary>
        /// Maps position number to its id and group; MigrateOne uses it both for the id lookups and
        /// for the Verhaeltnis check.
        /// </summary>
        IDictionary<string, (int id, Bilanzgruppe)> Bilanzpositionen => GetLazy(() => Context.Set<Bilanzposition>().ToDictionary(b => b.Nummer, b => (b.Id, b.Gruppe)), nameof(Bilanzpositionen));
        /// <summary>
        /// Maps curve name to id, so PlanVerteilung must hold the curve's exact name.
        /// </summary>
        IDictionary<string, int> Saisonkurven => GetLazy(() => Context.Set<Saisonkurve>().ToDictionary(s => s.Name, s => s.Id), nameof(Saisonkurven));

        IEnumerable<CheckError> GetWithDeletedParents()
        {
            // Reads all rows but the base number, which Select leaves out through WhereCondition.
            var data = Select(KeyField, "KArtName", "Aktuell").Select(e => new { Nummer = e[KeyField].To<string>(), Name = e["KArtName"].To<string>(), Aktuell = e["Aktuell"].To<bool>() }).ToArray();
            // Parents are found by string prefix, and each row counts as its own parent. Because
            // only current rows are checked, only other rows that are not current trigger the
            // warning. Example: 41 not current and 4123 current yield one warning for 4123 that
            // lists 41.
            return data
                   .Select(k => new { Kostenart = k, Parents = data.Where(p => k.Nummer.StartsWith(p.Nummer)) })
                   .Where(e => e.Kostenart.Aktuell && e.Parents.Any(p => !p.Aktuell))
                   .Select(e =>
                           new CheckError(
                                   e.Kostenart.Nummer + " " + e.Kostenart.Name +
                                   " (" + string.Join(", ",
                                                      e.Parents.Where(p => !p.Aktuell)
                                                       .Select(p => p.Nummer + " " + p.Name)) +
                                   " ist/sind als gelöscht markiert)",
                                   "WARNUNG: Die Kontengruppe (Summenkostenart) oder die Kostenart (bebuchbare Kostenart) wird bei der Migration als gelöscht markiert, da eine darüberliegende Kontengruppe (Summenkostenart) als gelöscht markiert (nicht aktuell) ist."));
        }
    }

    static class KostenartMigratorExtensions
    {
        public static void SetArtikelplanung(this Kostenart kostenart, bool artikelplanung)
        {
            kostenart.Artikelplanung = artikelplanung;
            // Both values are set together, so the invoice entry always follows the flag.
            kostenart.Rechnungseingang = artikelplanung ? RechnungType.VorKostenstellen : RechnungType.VorAuftraege;
        }
    }

    /// <summary>
    /// Permission rows refer to cost centers by KStNr, so the cost center migrator is listed as a
    /// prerequisite.
    /// </summary>
    [DisplayName("Kostenstellenberechtigung")]
    [RequiresMigrator(typeof(KostenstelleMigrator))]
    class KostenstelleBerechtigungMigrator : BaseObjectBerechtigungMigrator<Kostenstelle>
    {
        public KostenstelleBerechtigungMigrator(DataMigrator migrator) : base(migrator)
        {
            // Adds the cost carrier permission, read from tblBerechtigungKTr and restricted by the
            // KTrNr condition.
            HasExtendedPermission(ExtendedPermission.Kostentraeger, "tblBerechtigungKTr", "KTrNr = '000000'");
        }

        protected override string RefEntityName => nameof(Kostenstelle);
        protected override string RefEntityKey => "KStNr";
        protected override string RefEntityTable => KostenstelleMigrator.Table;
        protected override string RefBaseNumber => KostenstelleMigrator.BaseNumber;
        protected override string TableName => "tblBerechtigungKSt";
        /// <summary>
        /// Only permission rows whose cost center is bookable (type 'B') in tblKostenstellen are
        /// migrated.
        /// </summary>
        protected override string WhereCondition => RefEntityKey + " in (SELECT " + RefEntityKey + " FROM tblKostenstellen WHERE Typ = 'B')";
    }
}

/*
 * Migrates the rows of tblProjekte, except the base number "000", into ProjektBase targets: a
 * Cluster when GetBusinessEntityType returns "S", otherwise a Projekt. GetErrors lazily chains the
 * base-class checks with three local ones that walk the Projektbereich column. MigrateOne sets
 * only the fields of a single row. PostMigrate then uses the already migrated targets, looked up
 * by Nummer, to link parents, mark deleted projects and mark closed ones. FixRichText later
 * converts the text fields of all stored projects to rich text where they are not already rich
 * text.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataMigrationLayer.Solutions;
using Telrovik.DataModels.Business;
using Telrovik.Migrator;
using Telrovik.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators {

    [DisplayName("Projekt")]
    [RequiresMigrator(typeof(KostenstelleMigrator), typeof(KostenträgerMigrator), typeof(LeistungstypMigrator))]
    internal class ProjektMigrator : TableMigrator<ProjektBase>, IFixesRichText {

        /// <summary>
        /// The row with this number is excluded by WhereCondition and by Source. In GetErrors it
        /// also serves as the base value for the Projektbereich reference check.
        /// </summary>
        public const string BaseNumber = "000";
        public const string Table = "tblProjekte";

        public ProjektMigrator(DataMigrator migrator) : base(migrator) {
        }

        protected override string TableName => Table;
        protected override string KeyField => "ProjektNr";
        /// <summary>
        /// The condition is inserted as SQL text, so with the values above it reads ProjektNr !=
        /// '000'.
        /// </summary>
        protected override string WhereCondition => $"{KeyField} != '{BaseNumber}'";

        /// <summary>
        /// The sequences are concatenated lazily, so no query runs until the result is enumerated.
        /// The person references only accept rows with Typ = 'B'. The generic arguments of the
        /// date-rule checks name the fixes offered for them. The three date rules match Typ 'b' in
        /// any case.
        /// </summary>
        public override IEnumerable<CheckError> GetErrors() {
            return CheckTypes()
                .Concat(CheckReference<PersonMigrator>("Verantwortlicher", null, "Projektleiter", "Typ = 'B'"))
                .Concat(CheckOptionalReference<PersonMigrator>("Stellvertreter", "Vertreter", false, "Typ = 'B'"))
                .Concat(CheckOptionalBaseReference<KostenstelleMigrator>("Kostenstelle", KostenstelleMigrator.BaseNumber, "KSt"))
                .Concat(CheckOptionalBaseReference<KostenträgerMigrator>("Kostenträger", KostenträgerMigrator.BaseNumber))
                .Concat(CheckOptionalBaseReference<ProjektMigrator>("Projektbereich", BaseNumber, "Projektbereich"))
                .Concat(GetErrors<RemoveProjektBeginnEnde, RemoveLangzeitprojektFlag>(e => "Für ein Dauerprojekt darf kein Projektbeginn oder -ende angegeben sein.", this, "LOWER(Typ) = 'b' AND ISNULL(Langzeitprojekt, 0) != 0 AND (ProjektBeginn IS NOT NULL OR ProjektEnde IS NOT NULL)"))
                .Concat(GetErrors<AddLangzeitprojektFlag>(e => "Für ein Projekt muss ein Projektbeginn und -ende angegeben sein, wenn es sich nicht um ein Langzeitprojekt handelt.", this, "LOWER(Typ) = 'b' AND ISNULL(Langzeitprojekt, 0) = 0 AND (ProjektBeginn IS NULL OR ProjektEnde IS NULL)"))
                .Concat(GetErrors(e => "Der Projektbeginn muss vor dem Projektende liegen.", "LOWER(Typ) = 'b' AND ISNULL(Langzeitprojekt, 0) = 0 AND ProjektBeginn IS NOT NULL AND ProjektEnde IS NOT NULL AND ProjektEnde < ProjektBeginn"))
                .Concat(CheckEndlessReference())
                .Concat(CheckKtrNrNull())
                .Concat(GetWithDeletedParents());
        }

        protected override ProjektBase MigrateOne(IDictionary<string, object> data) {
            // Every other type code, including null, produces a Projekt. Only a Projekt receives
            // the project-only fields set in the block below.
            ProjektBase projekt = GetBusinessEntityType(data) == "S" ? new Cluster() : (ProjektBase)new Projekt();

            projekt.Nummer = Cast<string>(data["ProjektNr"]);
            projekt.Name = Cast<string>(data["ProjektName"]);
            // The null-conditional call leaves a null column as null instead of converting it to
            // rich text. The same holds for every ToRichText call below.
            projekt.Beschreibung = data["Projektbeschreibung"].To<string>()?.ToRichText();

            if (projekt is Projekt project) {
                CreateACL(project);
                project.Priorität = Cast<string>(data["Projektpriorität"]);
                project.Status = Cast<string>(data["Projektstatus"]);
                // Projektleiter is looked up even when it is empty, unlike Prüfer and Vertreter
                // further down, which are only looked up when they have a value.
                project.Verantwortlicher = GetPersonByPN(data["Projektleiter"]);

                var projectTarget = Cast<string>(data["Projektziel"]);
                // An empty or null Projektziel leaves Ziel at its default.
                if (!string.IsNullOrEmpty(projectTarget))
                    project.Ziel = projectTarget.ToEnum<ProjektTarget>();

                project.Qualitätsstandards = data["Qualitätsstandards"].To<string>()?.ToRichText();
                project.Langzeitprojekt = Cast<bool>(data["Langzeitprojekt"]);
                project.Projektbeginn = Cast<DateTime?>(data["ProjektBeginn"]);
                project.Projektende = Cast<DateTime?>(data["ProjektEnde"]);
                project.Notwendigkeit = data["ProjektNotwendigkeit"].To<string>()?.ToRichText();
                project.Nutzen = data["ProjektNutzen"].To<string>()?.ToRichText();
                project.Folgekosten = data["Folgekosten"].To<string>()?.ToRichText();

                if (!string.IsNullOrEmpty(Cast<string>(data["Prüfer"])))
                    project.Prüfer = GetPersonByPN(data["Prüfer"]);

                project.Prüfungsdatum = Cast<DateTime?>(data["Prüfungsdatum"]);
                project.Wirksamkeit = Cast<double>(data["Wirksamkeit"]);
                project.Prüfbericht = Cast<string>(data["Prüfbericht"]);
                project.Abweichung = Cast<string>(data["Abweichung"]);
                project.Abweichungsdatum = Cast<DateTime?>(data["Abweichungsdatum"]);
                project.NBInPlan = Cast<bool>(data["NBProjekt"]);

                var umlageKst = Cast<string>(data["UmlageKSt"]);
                // The cost-centre number is translated to a target id through the Kostenstellen
                // lookup. A number missing from that lookup makes the indexer fail.
                if (!string.IsNullOrEmpty(umlageKst))
                    project.UmlageKostenstelleId = Kostenstellen[umlageKst];

                project.Abhängigkeiten = data["Abhängigkeiten"].To<string>()?.ToRichText();
                project.Besonderheiten = data["Besonderheiten"].To<string>()?.ToRichText();
                project.Auftraggeber = Cast<string>(data["Auftraggeber"]);
                project.ProjektManagement = Cast<bool>(data["InProjectManagement"]);

                if (!string.IsNullOrEmpty(Cast<string>(data["Vertreter"])))
                    project.Stellvertreter = GetPersonByPN(data["Vertreter"]);
            }

            // The cost centre is set for clusters as well as projects. The value is read with
            // ToString rather than Cast.
            var kst = data["KSt"]?.ToString();
            if (!string.IsNullOrEmpty(kst))
                projekt.KostenstelleId = Kostenstellen[kst];

            projekt.Bemerkung = data["Bemerkung"].To<string>()?.ToRichText();

            var projektart = Cast<string>(data["Projektart"]);
            // A Projektart equal to the Geschäftsfeld base number is treated like an empty one and
            // leaves GeschäftsfeldId unset.
            if (!string.IsNullOrEmpty(projektart) && projektart != GeschäftsfeldMigrator.BaseNumber)
                projekt.GeschäftsfeldId = Geschäftsfelder[projektart];

            projekt.Themenfeld = Cast<string>(data["Themenfeld"]);

            SetChangeData(data, projekt);
            return projekt;
        }

        /// <summary>
        /// The join adds LeistungstypName to every row. Because it is a LEFT JOIN, a project
        /// without a matching Leistungstyp is still returned, with that column null.
        /// </summary>
        public override IEnumerable<IDictionary<string, object>> Source =>
             GetDatabaseRows($"SELECT {TableName}.*, tblLeistungstypen.LeistungstypName FROM {TableName} LEFT JOIN tblLeistungstypen ON {TableName}.Leistungstyp = tblLeistungstypen.LeistungstypNr WHERE {TableName}.{KeyField} != '{BaseNumber}'");

        /// <summary>
        /// Both properties map source numbers to target ids and are obtained through GetLazy.
        /// </summary>
        IDictionary<string, int> Kostenstellen => GetLazy(() => GetBaseObjects<KostenstelleBase>());
        IDictionary<string, int> Geschäftsfelder => GetLazy(() => GetBaseObjects<Geschäftsfeld>());

        public override void PostMigrate(IProgress<double> progress = null) {
            // This map covers clusters and projects alike. A Nummer that occurs twice makes
            // ToDictionary throw.
            var projektTargetsByProjektNr = Context.Set<ProjektBase>().ToDictionary(p => p.Nummer);

            // First pass: every row with a Projektbereich must find itself and its parent among
            // the targets, or a DataException is thrown. Otherwise the row is attached to that
            // parent.
            foreach (var row in SelectWhere("Projektbereich IS NOT NULL", KeyField, "Projektbereich")) {
                var projektNr = Cast<string>(row["ProjektNr"]);
                var clusterNr = Cast<string>(row["Projektbereich"]);

                if (!projektTargetsByProjektNr.TryGetValue(projektNr, out var projekt))
                    throw new DataException($"Das Projekt {projektNr} konnte im Ziel nicht gefunden werden.");

                if (!projektTargetsByProjektNr.TryGetValue(clusterNr, out var cluster))
                    throw new DataException($"Das dem Projekt {projektNr} übergeordnete Projekt {clusterNr} konnte im Ziel nicht gefunden werden.");

                // The parent must be a Cluster and must not be the project itself. Both cases
                // throw ArgumentException.
                if (!(cluster is Cluster parentCluster))
                    throw new ArgumentException($"Parent for Projekt '{row["ProjektNr"]}' is not of Type 'Summe'");

                if (parentCluster.Id == projekt.Id)
                    throw new ArgumentException($"Parent for Projekt '{row["ProjektNr"]}' is a self-reference");

                projekt.Parent = parentCluster;
            }

            foreach (var row in Select("Aktuell", KeyField, "Abgeschlossen", "Änderungsdatum", "ÄnderungsUser")) {
                // Only rows for which Aktuell casts to false are handled here.
                if (!Cast<bool>(row["Aktuell"], false)) {
                    string projektNr = Cast<string>(row["ProjektNr"]);
                    // Single throws unless exactly one target has this number. AllChildren is
                    // included so the children of a cluster can be marked in the same step.
                    var projekt = Context.Set<ProjektBase>().Include(e => e.AllChildren).Single(e => e.Nummer == projektNr);
                    SetDeletedFromModified(row, projekt);

                    // Wenn es ein Summenprojekt war oder ist, muss auch Projekten untergeordnet Projekten 
                    // auf is_deleted geprüft werden.
                    if (projekt is Cluster cluster)
                        foreach (var subproject in cluster.AllChildren.OfType<Projekt>())
                            SetDeletedFromModified(row, subproject);
                }
            }

            Context.SaveChanges();

            // Third pass: the SQL skips rows of type 's' in any case. A target that is still a
            // Cluster stops the migration with a DataException.
            foreach (var row in SelectWhere("LOWER(Typ) != 's' AND Abgeschlossen = 1", KeyField, "Abgeschlossen")) {
                var projNr = Cast<string>(row[KeyField]);
                if (!projektTargetsByProjektNr.TryGetValue(projNr, out var projekt))
                    throw new DataException($"Das Projekt {projNr} wurde nicht gefunden.");

                if (!(projekt is Projekt p))
                    throw new DataException($"Das Projekt {projNr} soll als abgeschlossen gekennzeichnet werden, es handelt sich jedoch um einen Cluster.");

                p.Abgeschlossen = true;
            }

            Context.SaveChanges();
        }

        /// <summary>
        /// Example: with A→B and B→A, the walk from A adds B, then adds A, then finds B again and
        /// reports A with "ab Projekt A". A cycle that only begins after the start project, such as
        /// A→B→C→B, is reported for A as well.
        /// </summary>
        IEnumerable<CheckError> CheckEndlessReference() {
            var parentDictionary = new Dictionary<string, string>();
            foreach (var row in Select(KeyField, "Projektbereich")) {
                var projektNr = row[KeyField].To<string>();
                var clusterNr = row["Projektbereich"].To<string>();
                // Add throws if a ProjektNr occurs twice in the selected rows.
                parentDictionary.Add(projektNr, clusterNr);
            }

            foreach (var projektNr in parentDictionary.Keys) {
                var seenParents = new HashSet<string>();
                var prNr = projektNr;
                while (prNr != null) {
                    // A parent that has no row of its own, such as a base number not present in
                    // the map, ends the walk without an error.
                    if (!parentDictionary.TryGetValue(prNr, out var parent)) break;
                    if (seenParents.Contains(parent)) {
                        yield return new CheckError(projektNr, $"Ab Projekt {prNr} beginnt eine Endlosreferenz bzgl. der Elternobjekte");
                        break;
                    }
                    seenParents.Add(parent);
                    prNr = parent;
                }
            }
        }

        IEnumerable<CheckError> CheckKtrNrNull() {
            // Every row with a non-null KtrNr yields an error identified by that KtrNr. No other
            // condition is checked.
            foreach (var row in Select("KtrNr", "ProjektName")) {
                if (row["KtrNr"].To<string>() != null) {
                    yield return new CheckError(row["KtrNr"], "Das Projekt ist ein Unterkostenträger. Diese werden in telroVik 4 nicht mehr unterstützt. Wandeln Sie das Projekt in einen Kostenträger um.");
                }
            }
        }

        IEnumerable<CheckError> GetWithDeletedParents() {
            // Projects are keyed by number so that the walk below can step from child to parent
            // with single lookups.
            var projekte = Select(KeyField, "ProjektName", "Aktuell", "Projektbereich")
                .Select(e => new { Nummer = e[KeyField].To<string>(), Name = e["ProjektName"].To<string>(), Aktuell = e["Aktuell"].To<bool>(), Parent = e["ProjektBereich"].To<string>() })
                .ToDictionary(p => p.Nummer);

            // Only current projects that have a parent are checked.
            foreach (var child in projekte.Values.Where(p => p.Aktuell && !string.IsNullOrEmpty(p.Parent))) {
                var parent = child.Parent;
                var visited = new HashSet<string>();
                while (!string.IsNullOrEmpty(parent) && visited.Add(parent)) {
                    if (!projekte.TryGetValue(parent, out var ancestor)) break;
                    // One warning is yielded for each non-current ancestor, so a project can
                    // receive several. The walk stops at an ancestor seen before, so a cycle,
                    // which CheckEndlessReference reports, ends it.
                    if (!ancestor.Aktuell)
                        yield return new CheckError($"{child.Nummer} {child.Name}", "WARNUNG: Das Projekt wird bei der Migration als gelöscht markiert, da einer der übergeordneten Cluster (Summenprojekte) als gelöscht markiert (nicht aktuell) ist.");
                    parent = ancestor.Parent;
                }
            }
        }

        public void FixRichText() {
            // The fields shared by all types are converted in the first pass. The fields that only
            // Projekt has are converted in the second pass.
            foreach (var zeile in Context.Set<ProjektBase>()) {
                zeile.Beschreibung = ConvertIfNotRichText(zeile.Beschreibung);
                zeile.Bemerkung = ConvertIfNotRichText(zeile.Bemerkung);
            }
            Context.SaveChanges();

            foreach (var zeile in Context.Set<Projekt>()) {
                zeile.Qualitätsstandards = ConvertIfNotRichText(zeile.Qualitätsstandards);
                zeile.Notwendigkeit = ConvertIfNotRichText(zeile.Notwendigkeit);
                zeile.Nutzen = ConvertIfNotRichText(zeile.Nutzen);
                zeile.Folgekosten = ConvertIfNotRichText(zeile.Folgekosten);
                zeile.Abhängigkeiten = ConvertIfNotRichText(zeile.Abhängigkeiten);
                zeile.Besonderheiten = ConvertIfNotRichText(zeile.Besonderheiten);
            }
            Context.SaveChanges();
        }
    }
}

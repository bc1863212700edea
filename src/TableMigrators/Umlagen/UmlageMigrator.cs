/*
 * Turns rows of tblUmlagen into Umlage entities of type T, keeping only rows whose UmlagenArt
 * matches the subclass's code. GetErrors runs SQL checks on those rows and reports each problem as
 * a CheckError tied to an UmlagenNr. MigrateOne fills the common fields first, then resolves the
 * distribution key id through GetKeyId, then lets the subclass apply its own values. GetKeyId
 * reads Basistabelle, looks up the key type in tblUmlagenSchlüssel, and turns a "%" key into the
 * source's "Nummer Name" text before asking the subclass for the id. Lookup tables come from
 * GetLazy.
 */
using Telrovik.DataModels;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling;
using Telrovik.DataModels.Controlling.Umlage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators.Umlagen {

    [RequiresMigrator(typeof(KostenartMigrator), typeof(KostenstelleMigrator), typeof(KostenträgerMigrator), typeof(SchlüsselMigrator), typeof(ProzentSchlüsselMigrator))]
    abstract class UmlageMigrator<T> : TableMigrator<T>
        where T : Umlage, new() {

        /// <summary>
        /// Type code interpolated into WhereCondition, so every query here sees only this
        /// subclass's rows. GetKeyId treats 1 and 2 as having a source cost centre and 3 as having
        /// a source cost carrier.
        /// </summary>
        protected abstract int UmlagenArt { get; }

        /// <summary>
        /// Called by MigrateOne after the name, order, basis and key id are set, and before the
        /// change data is written.
        /// </summary>
        public abstract void ApplyValues(T obj, IDictionary<string, object> data);

        /// <summary>
        /// Receives either the plain key type from tblUmlagenSchlüssel or, for "%" keys, the source
        /// object's "Nummer Name" text.
        /// </summary>
        protected abstract int GetVerteilungsschlüsselId(string schlüsselArt);

        protected UmlageMigrator(DataMigrator migrator) : base(migrator) {
        }

        protected override string KeyField => "UmlagenNr";

        protected override string TableName => "tblUmlagen";

        /// <summary>
        /// The value goes straight into the SQL text, not as a parameter, and GetInvalidKeys,
        /// GetInvalidPercentageKeys and SelectWhere all depend on it.
        /// </summary>
        protected override string WhereCondition => $"UmlagenArt = {UmlagenArt}";

        /// <summary>
        /// Copies only Id, Nummer and Name from an entity; the constructor throws
        /// ArgumentNullException for a null number or name, so one such entity makes the whole
        /// dictionary load fail.
        /// </summary>
        protected class BaseObjectData {
            public BaseObjectData(int id, string nummer, string name) {
                Id = id;
                Nummer = nummer ?? throw new ArgumentNullException(nameof(nummer));
                Name = name ?? throw new ArgumentNullException(nameof(name));
            }

            public int Id { get; }
            public string Nummer { get; }
            public string Name { get; }
        }

        /// <summary>
        /// Keyed by Nummer; ToDictionary throws if two entities share a number.
        /// </summary>
        protected IDictionary<string, BaseObjectData> Kostenarten => GetLazy(() => Context.Set<Kostenart>().ToDictionary(k => k.Nummer, k => new BaseObjectData(k.Id, k.Nummer, k.Name)));
        protected IDictionary<string, BaseObjectData> Kostenstellen => GetLazy(() => Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => new BaseObjectData(k.Id, k.Nummer, k.Name)));
        protected IDictionary<string, BaseObjectData> Kostenträger => GetLazy(() => Context.Set<Kostenträger>().ToDictionary(k => k.Nummer, k => new BaseObjectData(k.Id, k.Nummer, k.Name)));

        /// <summary>
        /// The Concat chain is lazy, so each check's query runs only when the result is enumerated.
        /// </summary>
        public override IEnumerable<CheckError> GetErrors() =>
            CheckRequiredFields("UmlagenName")
                .Concat(GetInvalidKeys())
                .Concat(GetInvalidPercentageKeys())
                .Concat(GetInvalidBasistabelle())
                .Concat(GetMissingKeys());

        /// <summary>
        /// Key type names accepted even without a matching tblSchlüssel row; they are quoted into a
        /// SQL IN list, for example "'gemäß Personalzuordnung', '%'".
        /// </summary>
        protected virtual IEnumerable<string> AllowedSchlüsselarts =>
            new[] {
                "gemäß Personalzuordnung",
                "%"
            };

        /// <summary>
        /// Yields one error per distinct pair of key type and UmlagenNr whose key type is neither
        /// allowed nor found in tblSchlüssel.
        /// </summary>
        protected virtual IEnumerable<CheckError> GetInvalidKeys() =>
            GetDatabaseRows(
                "SELECT SchlüsselArt, tblUmlagenSchlüssel.UmlagenNr " +
                "FROM tblUmlagenSchlüssel " +
                "JOIN tblUmlagen ON tblUmlagen.UmlagenNr = tblUmlagenSchlüssel.UmlagenNr " +
                "WHERE " + WhereCondition +
                " AND SchlüsselArt NOT IN (" +
                 string.Join(", ", AllowedSchlüsselarts.Select(a => $"'{a}'").ToArray()) +
                ") AND NOT EXISTS (SELECT SchlüsselArt FROM tblSchlüssel WHERE tblSchlüssel.SchlüsselArt = tblUmlagenSchlüssel.SchlüsselArt)" +
                "GROUP BY SchlüsselArt, tblUmlagenSchlüssel.UmlagenNr",
                ("@art", SqlDbType.Int, UmlagenArt)
            ).Select(r => new CheckError(r[KeyField], $"Der in der Umlage hinterlegte Basisschlüssel '{r["SchlüsselArt"]}' existiert nicht. Berechnen Sie die Verteilungsschlüssel neu."));


        /// <summary>
        /// Catches allocations set to distribute by tblVerteilungsschlüssel that have no
        /// tblUmlagenSchlüssel row; GetKeyId would throw a DataException for them during migration.
        /// </summary>
        IEnumerable<CheckError> GetMissingKeys() =>
            SelectWhere("Basistabelle = 'tblVerteilungsschlüssel' AND NOT EXISTS (SELECT 1 FROM tblUmlagenSchlüssel WHERE tblUmlagenSchlüssel." + KeyField + " = " + TableName + "." + KeyField + ")")
                .Select(e => new CheckError(e[KeyField], "Die Umlage soll nach einem Verteilungsschlüssel verteilt werden, der zugehörige Verteilungsschlüssel konnte jedoch nicht identifiziert werden."));

        /// <summary>
        /// For "%" keys there must be a tblVerteilungsschlüssel row whose VonKSt (types 1 and 2) or
        /// VonKTr (type 3) equals the allocation key's Von; DISTINCT gives one error per
        /// allocation.
        /// </summary>
        protected virtual IEnumerable<CheckError> GetInvalidPercentageKeys() =>
            GetDatabaseRows(
                "SELECT DISTINCT tblUmlagen." + KeyField + " " +
                "FROM tblUmlagenSchlüssel " +
                "JOIN tblUmlagen ON tblUmlagen.UmlagenNr = tblUmlagenSchlüssel.UmlagenNr " +
                "WHERE " + WhereCondition + " " +
                "AND SchlüsselArt = '%' " +
                "AND NOT EXISTS(" +
                    "SELECT SchlüsselNr " +
                    "FROM tblVerteilungsschlüssel " +
                    "WHERE tblVerteilungsschlüssel.SchlüsselArt = tblUmlagenSchlüssel.SchlüsselArt " +
                    "AND((UmlagenArt IN(1, 2) AND tblVerteilungsschlüssel.VonKSt = tblUmlagenSchlüssel.Von) " +
                    "OR(UmlagenArt = 3 AND tblVerteilungsschlüssel.VonKTr = tblUmlagenSchlüssel.Von)))"
            ).Select(r => new CheckError(r[KeyField], $"Der in der Umlage hinterlegte prozentuale Verteilungsschlüssel existiert nicht. Berechnen Sie die Verteilungsschlüssel neu."));

        /// <summary>
        /// If an override includes "*", GetInvalidBasistabelle skips its check. If it includes
        /// "tblUmlagenSchlüssel", GetKeyId returns null for that table.
        /// </summary>
        protected virtual IEnumerable<string> AllowedBasistabelles =>
            new[] {
                "tblPersonalzuordnung",
                "tblVerteilungsschlüssel"
            };

        IEnumerable<CheckError> GetInvalidBasistabelle() {
            if (!AllowedBasistabelles.Contains("*"))
                return SelectWhere("Basistabelle NOT IN (" + string.Join(", ", AllowedBasistabelles.Select(b => $"'{b}'").ToArray()) + ")", KeyField, "Basistabelle")
                    .Select(e => new CheckError(e[KeyField], $"Die in der Umlage hinterlegte Basistabelle '{e["Basistabelle"]}' ist ungültig."));
            else
                return new CheckError[0];
        }

        public override void PostMigrate(IProgress<double> progress = null) {
        }

        /// <summary>
        /// The row must contain UmlagenName, Stufe, Basistabelle, Aktuell and UmlagenNr, since each
        /// is read by key.
        /// </summary>
        protected override T MigrateOne(IDictionary<string, object> data) {
            var result = new T {
                Name = data["UmlagenName"].To<string>(),
                Order = data["Stufe"].To<int>(),
                BasisType = BasisType.Extern,
                BasisYear = SysYear
            };

            // Only KStKStUmlage demands a key: a null id, as for tblPersonalzuordnung, throws
            // ArgumentNullException there, while the carrier variants keep null.
            switch (result) {
                case KStKStUmlage umlage:
                    umlage.VerteilungsschlüsselId = GetKeyId(data) ?? throw new ArgumentNullException();
                    break;
                case KStKTrUmlage umlage:
                    umlage.VerteilungsschlüsselId = GetKeyId(data);
                    break;
                case KTrKTrUmlage umlage:
                    umlage.VerteilungsschlüsselId = GetKeyId(data);
                    break;
            };

            ApplyValues(result, data);
            SetChangeData(data, result);
            // Inactive rows are still migrated, but they are marked deleted from their
            // modification data.
            if (!data["Aktuell"].To<bool>())
                SetDeletedFromModified(data, result);

            return result;
        }

        /// <summary>
        /// Expects exactly one row in tblCISSystem; Single throws on zero or several.
        /// </summary>
        protected short SysYear => GetLazy(() => GetDatabaseRows("SELECT sysJahr FROM tblCISSystem").Single()["sysJahr"].To<short>());

        /// <summary>
        /// Returns null for tblPersonalzuordnung, and for tblUmlagenSchlüssel only when that table
        /// is allowed. Any other Basistabelle, including null, reaches the final throw.
        /// </summary>
        private int? GetKeyId(IDictionary<string, object> data) {
            switch (data["Basistabelle"] as string) {
                case "tblUmlagenSchlüssel" when AllowedBasistabelles.Contains("tblUmlagenSchlüssel"):
                case "tblPersonalzuordnung":
                    return null;
                case "tblVerteilungsschlüssel":
                    var nr = data[KeyField].To<int>();
                    if (!UmlagenVerteilungsschlüssel.TryGetValue(nr, out var schlüsselArt))
                        throw new DataException($"Für die Umlage {nr} kann kein Verteilungsschlüssel gefunden werden, obwohl die Verteilung nach einem Verteilungsschlüssel festgelegt ist.");
                    else if (schlüsselArt == "%") {
                        // Example: UmlagenArt 1 with Quellkostenstelle "4711" named "Lager" passes
                        // "4711 Lager" to GetVerteilungsschlüsselId. Other type codes pass "%"
                        // through unchanged.
                        switch (UmlagenArt) {
                            case 1:
                            case 2:
                                if (!Kostenstellen.TryGetValue(data["Quellkostenstelle"].To<string>(), out var quellKst))
                                    throw new DataException($"Die Quellkostenstelle für die Umlage {nr} konnte nicht gefunden werden.");
                                schlüsselArt = $"{quellKst.Nummer} {quellKst.Name}";
                                break;
                            case 3:
                                if (!Kostenträger.TryGetValue(data["Quellkostenträger"].To<string>(), out var quellKträger))
                                    throw new DataException($"Der Quellkostenträger für die Umlage {nr} konnte nicht gefunden werden.");
                                schlüsselArt = $"{quellKträger.Nummer} {quellKträger.Name}";
                                break;
                        }
                    }
                    return GetVerteilungsschlüsselId(schlüsselArt);
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Holds only cost types that are not deleted; GetKostenarts(from, to) indexes into it, so
        /// a number missing here throws KeyNotFoundException.
        /// </summary>
        IDictionary<string, Kostenart> Kostenarts => GetLazy(() => Context.Set<Kostenart>().Where(k => !k.DeletedAt.HasValue).ToDictionary(k => k.Nummer));

        /// <summary>
        /// Maps each UmlagenNr to its key type; an allocation with two different key types makes
        /// ToDictionary throw.
        /// </summary>
        IDictionary<int, string> UmlagenVerteilungsschlüssel => GetLazy(() => GetDatabaseRows(
            "SELECT UmlagenNr, SchlüsselArt FROM tblUmlagenSchlüssel GROUP BY UmlagenNr, SchlüsselArt"
        )).ToDictionary(r => r["UmlagenNr"].To<int>(), r => r["SchlüsselArt"].To<string>());

        /// <summary>
        /// Maps key names to ids; duplicate names throw when the map loads.
        /// </summary>
        protected IDictionary<string, int> Kostenstellenverteilungsschlüssel => GetLazy(() => Context.Set<Kostenstellenschlüssel>().ToDictionary(k => k.Name, k => k.Id));
        protected IDictionary<string, int> Kostenträgerverteilungsschlüssel => GetLazy(() => Context.Set<Kostenträgerschlüssel>().ToDictionary(k => k.Name, k => k.Id));

        /// <summary>
        /// Expands every Von/Bis range row of the allocation into cost types and concatenates them,
        /// so overlapping ranges yield the same cost type more than once.
        /// </summary>
        protected IEnumerable<Kostenart> GetKostenarts(int umlageNr) =>
            GetDatabaseRows(
                "SELECT VonKArtNr, BisKArtNr FROM tblUmlagenKostenarten WHERE UmlagenNr = @umlageNr",
                ("@umlageNr", SqlDbType.Int, umlageNr)
            ).SelectMany(r => 
                GetKostenarts(
                    r["VonKArtNr"].To<string>(),
                    r["BisKArtNr"].To<string>()
                )
            );

        /// <summary>
        /// The bounds are inclusive NVarChar comparisons on KArtNr. Only current rows of type 'b'
        /// in any case are kept, and KostenartMigrator.BaseNumber is excluded.
        /// </summary>
        IEnumerable<Kostenart> GetKostenarts(string from, string to) =>
            GetDatabaseRows(
                "SELECT KArtNr " +
                "FROM tblKostenarten " +
                "WHERE Aktuell = 1 AND LOWER(Typ) = 'b' AND KArtNr != @all AND KArtNr >= @from AND KArtNr <= @to",
                ("@all", SqlDbType.NVarChar, KostenartMigrator.BaseNumber),
                ("@from", SqlDbType.NVarChar, from),
                ("@to", SqlDbType.NVarChar, to)
            ).Select(r => r["KArtNr"].To<string>()).Select(n => Kostenarts[n]);
    }
}

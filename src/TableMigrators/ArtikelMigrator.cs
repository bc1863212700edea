/*
 * Migrates article rows from the legacy article table into Artikel entities and validates them
 * beforehand. GetErrors reports rows whose cost type, cost center, cost unit or tax key cannot be
 * resolved, or whose cost-unit setting contradicts the cost type. MigrateOne then turns each row
 * into an entity. It resolves the numbers through lazily built lookup tables keyed by number and
 * repeats the relevance checks as hard failures. FixRichText is a separate pass that rewrites
 * stored descriptions in place.
 */
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Finanzcontrolling;
using Telrovik.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Artikel")]
    [RequiresMigrator(typeof(KostenartMigrator), typeof(KostenstelleMigrator), typeof(KostenträgerMigrator), typeof(SteuerschlüsselMigrator))]
    internal class ArtikelMigrator : TableMigrator<Artikel>, IFixesRichText
    {
        public ArtikelMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override string KeyField => "ArtikelNr";
        protected override string TableName => "tblArtikelstamm";

        /// <summary>
        /// Cost type and cost center must resolve, while the cost unit may be absent. All three are
        /// checked only on rows with Typ='B'. The tax key is checked as a plain reference, and
        /// relevance conflicts are appended last.
        /// </summary>
        public override IEnumerable<CheckError> GetErrors()
        {
            return base.CheckBaseReferenceWhere<KostenartMigrator>("Typ='B'", "Kostenart", KostenartMigrator.BaseNumber)
                .Concat(base.CheckBaseReferenceWhere<KostenstelleMigrator>("Typ='B'", "Kostenstelle", KostenstelleMigrator.BaseNumber))
                .Concat(base.CheckOptionalBaseReferenceWhere<KostenträgerMigrator>("Typ='B'", "Kostenträger", KostenträgerMigrator.BaseNumber))
                .Concat(base.CheckReference<SteuerschlüsselMigrator>("Steuerschlüssel"))
                .Concat(GetInvalidRelevanz());
        }

        /// <summary>
        /// Finds articles whose cost unit conflicts with their cost type's KTrRelevanz. A relevance
        /// of 0 with a cost unit present is a conflict, and so is a relevance of 2 with none.
        /// ISNULL makes a null KTrNr and an empty one count the same.
        /// </summary>
        private IEnumerable<CheckError> GetInvalidRelevanz()
        {
            return GetDatabaseRows($@"
SELECT a.{KeyField}, a.KArtNr, KTrRelevanz
FROM {TableName} a
JOIN tblKostenarten b
  ON a.KArtNr = b.KArtNr
WHERE (KTrRelevanz = 0 AND ISNULL(a.KTrNr, '') != '') 
   OR (KTrRelevanz = 2 AND ISNULL(a.KTrNr, '') = '')")
                .Select(d => new CheckError(d[KeyField], d["KTrRelevanz"].To<short>() == 0
                    ? $"Die angegebene Kostenart '{d["KArtNr"]}' besitzt keine Kostenträgerrelevanz, es wurde aber ein Kostenträger angegeben."
                    : $"Die angegebene Kostenart '{d["KArtNr"]}' besitzt Kostenträgerrelevanz, es wurde aber kein Kostenträger angegeben."));
        }

        protected override bool IsDetaching => false;

        protected override Artikel MigrateOne(IDictionary<string, object> data)
        {
            string nummer = data[KeyField]?.ToString();
            // A missing key is fatal here, unlike in GetErrors, which skips the check.
            if (string.IsNullOrEmpty(nummer))
                throw new ArgumentOutOfRangeException(KeyField, $"The value of {KeyField} is null or empty.");

            string kostenartNummer = Cast<string>(data["KArtNr"]);
            (int kostenartId, Kostenträgerrelevanz kostenträgerrelevanz) = Kostenarten[kostenartNummer];
            string kostenträgerNummer = Cast<string>(data["KTrNr"]);
            // These two checks mirror GetInvalidRelevanz, so a row that passed the check phase
            // does not fail here.
            if (kostenträgerrelevanz == Kostenträgerrelevanz.Required && string.IsNullOrEmpty(kostenträgerNummer))
                throw new InvalidOperationException($"Die Kostenart '{kostenartNummer}' hat eine erforderliche Kostenträgerrelevanz, für den Artikel '{nummer}' ist jedoch kein Kostenträger definiert.");
            if (kostenträgerrelevanz == Kostenträgerrelevanz.NotPossible && !string.IsNullOrEmpty(kostenträgerNummer))
                throw new InvalidOperationException($"Die Kostenart '{kostenartNummer}' hat keine Kostenträgerrelevanz, für den Artikel '{nummer}' ist jedoch ein Kostenträger definiert.");

            var artikel = new Artikel
            {
                Nummer = nummer,
                Name = Cast<string>(data["ArtikelName"]),
                Gruppe = Cast<string>(data["Artikelgruppe"]),
                Beschreibung = data["Bemerkung"].To<string>()?.ToRichText(),
                Gebührenpflichtig = Cast<bool>(data["Gebühr"]),
                Preis = Cast<decimal>(data["Preis"]),
                KostenartId = kostenartId,
                KostenstelleId = Kostenstellen[Cast<string>(data["KStNr"])],
                KostenträgerId = kostenträgerNummer == null ? (int?)null : Kostenträger[kostenträgerNummer],
                SteuerschlüsselId = Steuerschlüssel[(int)data["Steuerschlüssel"]]
            };

            // Articles not flagged as current are marked deleted before the change data is
            // applied.
            if (!Cast<bool>(data["Aktuell"], false))
                SetDeletedFromModified(data, artikel);

            SetChangeData(data, artikel);
            return artikel;
        }

        /// <summary>
        /// Each lookup is loaded once from the context on first use and stored under its own name.
        /// The cost-type entry also carries the relevance needed for the checks in MigrateOne.
        /// </summary>
        private IDictionary<string, (int KostenartId, Kostenträgerrelevanz KostenträgerRelevanz)> Kostenarten => GetLazy(() => Context.Set<Kostenart>().ToDictionary(k => k.Nummer, k => (k.Id, k.Kostenträgerrelevanz)), nameof(Kostenarten));
        private IDictionary<string, int> Kostenstellen => GetLazy(() => Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => k.Id), nameof(Kostenstellen));
        private IDictionary<string, int> Kostenträger => GetLazy(() => Context.Set<Kostenträger>().ToDictionary(k => k.Nummer, k => k.Id), nameof(Kostenträger));
        private IDictionary<int, int> Steuerschlüssel => GetLazy(() => Context.Set<Steuerschlüssel>().ToDictionary(s => s.Schlüssel, s => s.Id), nameof(Steuerschlüssel));

        public override void PostMigrate(IProgress<double> progress = null) { /* No post-migration task to execute */ }

        /// <summary>
        /// Loads every stored article, converts its description, and saves all changes in a single
        /// call at the end.
        /// </summary>
        public void FixRichText()
        {
            foreach (var artikel in Context.Set<Artikel>())
                artikel.Beschreibung = ConvertIfNotRichText(artikel.Beschreibung);

            Context.SaveChanges();
        }
    }
}

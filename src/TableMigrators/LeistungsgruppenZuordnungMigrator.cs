/*
 * Fills the link between Kostenträger and Leistungsgruppe from tblLeistungsgruppenZuordnung.
 * Instead of creating entities row by row, MigrateTable finds both sides among entities already
 * stored by the two required migrators. It adds the group to the Kostenträger's collection and
 * saves once at the end. GetErrors checks both references beforehand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telrovik.DataModels.Business;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Leistungsgruppen-Zuordnung")]
    [RequiresMigrator(typeof(KostenträgerMigrator))]
    [RequiresMigrator(typeof(LeistungsgruppeMigrator))]
    class LeistungsgruppenZuordnungMigrator : TableMigrator
    {
        public LeistungsgruppenZuordnungMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => "tblLeistungsgruppenZuordnung";
        protected override string KeyField => "KTrNr";

        public override IEnumerable<CheckError> GetErrors()
        {
            return CheckReference<KostenträgerMigrator>("Kostenträger")
                .Concat(CheckReference<LeistungsgruppeMigrator>("Leistungsgruppe"));
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            foreach (var row in Select())
            {
                var nummer = Cast<string>(row["KTrNr"]);
                var untergruppe = Cast<string>(row["Untergruppe"]);
                var leistungsgruppeName = Cast<string>(row["Leistungsgruppe"]);
                // Single throws unless exactly one Kostenträger has this KTrNr and exactly one
                // Leistungsgruppe matches the Untergruppe and Leistungsgruppe pair.
                var kostenträger = Context.Set<Kostenträger>().Single(k => k.Nummer == nummer);
                var leistungsgruppe = Context.Set<Leistungsgruppe>().Single(l => (l.Name == untergruppe) && (l.NameHauptgruppe == leistungsgruppeName));
                // A Kostenträger without a loaded collection gets a new one, so the first Add has
                // a target.
                if (kostenträger.Leistungsgruppen == null)
                {
                    kostenträger.Leistungsgruppen = new System.Collections.ObjectModel.Collection<Leistungsgruppe>();
                }
                kostenträger.Leistungsgruppen.Add(leistungsgruppe);
            }

            // The changes from all rows are written by a single SaveChanges after the loop.
            base.Context.SaveChanges();
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
        }
    }
}

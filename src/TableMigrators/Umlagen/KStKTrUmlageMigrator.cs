/*
 * Migrates cost-center-to-cost-object allocations (UmlagenArt 2) through the shared UmlageMigrator
 * pipeline. It also allows tblUmlagenSchlüssel as a base table and requires both the target cost
 * type and the source cost center to be bookable references. When a row is applied, it gets its
 * source, its allocation cost type and the list of cost types found for the row's key.
 * Distribution keys come from the cost-object map, since the targets are cost objects.
 */
using System.Collections.Generic;
using System.Linq;
using Telrovik.DataModels.Controlling.Umlage;

namespace Telrovik.DataMigrationLayer.TableMigrators.Umlagen
{
    [System.ComponentModel.DisplayName("KSt-zu-KTr-Umlage")]
    internal class KStKTrUmlageMigrator : UmlageMigrator<KStKTrUmlage>
    {
        public KStKTrUmlageMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override int UmlagenArt => 2;

        protected override IEnumerable<string> AllowedBasistabelles
        {
            get { return base.AllowedBasistabelles.Append("tblUmlagenSchlüssel"); }
        }

        public override IEnumerable<CheckError> GetErrors()
        {
            return base.GetErrors()
                .Concat(CheckBaseReferenceBebuchbar<KostenartMigrator>("Zielkostenart", KostenartMigrator.BaseNumber, "Zielkostenart"))
                .Concat(CheckBaseReferenceBebuchbar<KostenstelleMigrator>("Quellkostenstelle", KostenstelleMigrator.BaseNumber, "Quellkostenstelle"));
        }

        public override void ApplyValues(KStKTrUmlage obj, IDictionary<string, object> data)
        {
            obj.QuelleId = Kostenstellen[data["Quellkostenstelle"].To<string>()].Id;
            obj.UmlagenkostenartId = Kostenarten[data["Zielkostenart"].To<string>()].Id;
            // The key field value is read as an int, and the cost types are materialized into a
            // list before being assigned.
            obj.Kostenarten = GetKostenarts(data[KeyField].To<int>()).ToList();
        }

        protected override int GetVerteilungsschlüsselId(string schlüsselArt)
        {
            return Kostenträgerverteilungsschlüssel[schlüsselArt];
        }
    }
}

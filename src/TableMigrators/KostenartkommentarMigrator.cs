/*
 * Migrates tblKommentar rows into Plankommentar objects attached to a Kostenart, with the parent
 * looked up through KArtNr by the base comment migrator, which passes in the parent Id and the
 * basis. Alongside the base checks, GetErrors reports comments on a Kostenart that is not
 * bookable.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Kostenartkommentar")]
    [RequiresMigrator(typeof(KostenartMigrator))]
    class KostenartkommentarMigrator : BaseObjectKommentarMigrator<Plankommentar, Kostenart, KostenartMigrator>
    {
        public KostenartkommentarMigrator(DataMigrator migrator) : base(migrator) { }

        protected override string ParentObjField => "KArtNr";

        protected override string ParentObjName => "Kostenart";

        protected override string TableName => "tblKommentar";

        public override IEnumerable<CheckError> GetErrors()
        {
            // Base checks come first, followed by the check for comments on non-bookable Kostenart
            // rows.
            return base.GetErrors().Concat(GetKommentarOnNotBebuchbar());
        }

        public override Plankommentar MigrateOne(IDictionary<string, object> row, int parentId, (BasisType, short) basis)
        {
            // The basis tuple carries the type in Item1 and the year in Item2.
            var model = new Plankommentar
            {
                KostenartId = parentId,
                BasisType = basis.Item1,
                BasisYear = basis.Item2,
                Bemerkung = Cast<string>(row["Bemerkung"]),
                Beschreibung = Cast<string>(row["Beschreibung"])
            };

            SetChangeData(row, model);
            return model;
        }
    }
}

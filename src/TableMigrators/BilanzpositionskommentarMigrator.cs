/*
 * Maps rows of tblKommentarBilanzposition to Plankommentar entities under a Bilanzposition parent,
 * with the checks and parent lookup done by the base class.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataModels.Controlling;
using Telrovik.DataModels.Controlling.Bilanz;
using System.Collections.Generic;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [System.ComponentModel.DisplayName("Bilanzpositionskommentar")]
    [RequiresMigrator(typeof(BilanzpositionMigrator))]
    internal class BilanzpositionskommentarMigrator : BaseObjectKommentarMigrator<Plankommentar, BilanzpositionBase, BilanzpositionMigrator>
    {
        public BilanzpositionskommentarMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => "tblKommentarBilanzposition";

        protected override string ParentObjField => "Bilanzposition";

        protected override string ParentObjName => "Bilanzposition";

        /// <summary>
        /// The basis tuple parsed from Belegnr is split into BasisType and BasisYear, and Bemerkung
        /// and Beschreibung are copied as cast strings.
        /// </summary>
        public override Plankommentar MigrateOne(IDictionary<string, object> row, int parentId, (DataModels.Controlling.BasisType, short) basis) => new Plankommentar()
        {
            BilanzpositionId = parentId,
            BasisType = basis.Item1,
            BasisYear = basis.Item2,
            Bemerkung = Cast<string>(row["Bemerkung"]),
            Beschreibung = Cast<string>(row["Beschreibung"])
        };
    }
}

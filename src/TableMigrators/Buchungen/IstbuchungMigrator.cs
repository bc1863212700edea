/*
 * Migrates rows of the actual-cost table into Istbuchung objects. GetErrors extends the base
 * checks with a duplicate-reversal check and a check that each StornoVon points to an existing
 * row, rewording that check's errors. GetNewObject copies each column onto a new Istbuchung and
 * then records change data.
 */
using Telrovik.DataMigrationLayer.Solutions;
using Telrovik.DataModels.Controlling.Finanzcontrolling;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [DisplayName("Istbuchung")]
    class IstbuchungMigrator : BuchungMigrator<Istbuchung>
    {
        public IstbuchungMigrator(DataMigrator migrator) : base(migrator) { }

        protected override string TableName { get => "tblKostenrechnungsDaten"; }
        protected override string KeyField { get => "Id"; }
        protected override string WhereCondition { get => string.Empty; }

        public override IEnumerable<CheckError> GetErrors()
        {
            return base.GetErrors()
                .Concat(GetDuplicateStorno())
                .Concat(
                    CheckOptionalReference<IstbuchungMigrator>("Stornierte Buchung", "StornoVon")
                        .Select(e => new CheckError(e.Key, "Der Stornobuchung zugeordnete Originalbuchung existiert nicht")));
        }

        /// <summary>
        /// Periode is day 1 of month Periode in year WJ; NBFinanz gets Ext_BK as Cast's default
        /// argument, Belegdatum may be null, and InvoiceDate comes from Abrechnungsdatum.
        /// </summary>
        protected override Istbuchung GetNewObject(IDictionary<string, object> data, (string Text, string Beschreibung) desc, int kartId, int kstId, int? ktrId, int? projId)
        {
            Istbuchung result = new Istbuchung
            {
                KostenartId = kartId,
                KostenstelleId = kstId,
                KostenträgerId = ktrId,
                ProjektId = projId,
                Betrag = Cast<decimal>(data["Betrag"]),
                Buchungsdatum = Cast<DateTime>(data["Buchungsdatum"]),
                Belegdatum = Cast<DateTime?>(data["Belegdatum"]),
                Belegnummer = Cast<string>(data["Belegnr"]),
                Periode = new DateTime(year: (int)data["WJ"], month: (int)data["Periode"], day: 1),
                Quelle = Cast<string>(data["Quelle"]),
                NBFinanz = Cast<NBFinanz>(data["NBFinanz"], NBFinanz.Ext_BK),
                Text = desc.Text,
                Beschreibung = desc.Beschreibung,
                InvoiceDate = Cast<DateTime?>(data["Abrechnungsdatum"])
            };

            SetChangeData(data, result);
            return result;
        }
    }
}

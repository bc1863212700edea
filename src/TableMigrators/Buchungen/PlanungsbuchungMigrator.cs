/*
 * Base for planning-booking migrators that read tblPlanungsDaten rows whose Belegnr starts with a
 * subclass prefix and a space. GetErrors adds Planstand, priority and reversal checks to the base
 * list, and GetNewObject maps each row onto a new T with its Planstand.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataMigrationLayer.Solutions;
using Telrovik.DataModels.Controlling.Finanzcontrolling;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [RequiresMigrator(typeof(PlanstandMigrator))]
    abstract class PlanungsbuchungMigrator<T> : BuchungMigrator<T> where T : Planungsbuchung, new()
    {
        public PlanungsbuchungMigrator(DataMigrator migrator) : base(migrator) { }

        protected override string TableName { get => "tblPlanungsDaten"; }
        protected override string KeyField { get => "LfdNr"; }
        protected override string WhereCondition { get => "Belegnr LIKE '" + Prefix + " %'"; }

        protected abstract string Prefix { get; }

        public override IEnumerable<CheckError> GetErrors()
        {
            // The reversal check receives the same prefix condition, and its errors get a message
            // naming the missing original.
            return base.GetErrors()
                .Concat(CheckOptionalReference<PlanstandMigrator, CreatePlanstand>("Planstand", "Belegdatum", d => d["Belegdatum"]))
                .Concat(GetInvalidPriority())
                .Concat(GetDuplicateStorno())
                .Concat(
                    CheckOptionalReferenceWhereSourceAndTarget("Belegnr LIKE '" + Prefix + " %'", "Stornierte Buchung", "StornoVon")
                        .Select(e => new CheckError(e.Key, "Der Stornobuchung zugeordnete Originalbuchung existiert nicht")));
        }

        /// <summary>
        /// Periode is day 1 of month Periode in year WJ, so WJ 2022 and Periode 11 give 1 November
        /// 2022.
        /// </summary>
        protected override T GetNewObject(IDictionary<string, object> data, (string Text, string Beschreibung) desc, int kartId, int kstId, int? ktrId, int? projId)
        {
            Planstand planstand = GetPlanstand(data);

            // TryGetValue leaves prio null when the row has no Priorität column, so Cast gets 1 as
            // its default instead of the indexer throwing.
            data.TryGetValue("Priorität", out object prio);

            T result = new T
            {
                KostenartId = kartId,
                KostenstelleId = kstId,
                KostenträgerId = ktrId,
                ProjektId = projId,
                Betrag = (decimal)data["Betrag"],
                Planstand = planstand,
                Periode = new DateTime(year: (int)data["WJ"], month: (int)data["Periode"], day: 1),
                Quelle = Cast<string>(data["Quelle"]),
                NBFinanz = Cast<NBFinanz>(data["NBFinanz"], NBFinanz.Ext_BK),
                Priorität = Cast<int>(prio, 1),
                Text = desc.Text,
                Beschreibung = desc.Beschreibung,
            };

            SetChangeData(data, result);
            return result;
        }
    }
}

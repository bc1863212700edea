/*
 * Migrates tblLeistungstypen into Leistungstyp entities carrying only name and sort order.
 * GetErrors reports keys that are not integers and names longer than 50 characters. MigrateTable
 * queues each entity with LazyAdd and completes the batch with LazyFinish, while PostMigrate does
 * nothing.
 */
using Telrovik.DataModels.Business;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    /// <summary>
    /// Migriert Daten von tblLeistungstypen
    /// </summary>
    [DisplayName("Leistungstyp")]
    class LeistungstypMigrator : TableMigrator
    {
        /// <summary>
        /// Maps each old numeric key to its new entity; Add throws if two keys resolve to the same
        /// number, e.g. "007" and "7".
        /// </summary>
        private readonly IDictionary<int, Leistungstyp> added = new Dictionary<int, Leistungstyp>();

        public LeistungstypMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override string TableName => "tblLeistungstypen";

        protected override string KeyField => "LeistungstypNr";

        public override IEnumerable<CheckError> GetErrors()
        {
            // Reports key values that are neither a boxed int nor a string that int.TryParse
            // accepts.
            return Select(KeyField).
                Select(i => i[KeyField]).
                Where(i => !(i is int) && !int.TryParse(i.ToString(), out int _)).
                Select(i => new CheckError(i, "Ungültige Zeichen in Leistungstypnummer.")).
                Concat(GetErrors(e => new CheckError(e["LeistungstypNr"], "Der Name des Leistungstyps ist länger als 50 Zeichen."), "LEN(LeistungstypName) > 50"));
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            foreach (var item in Select())
            {
                var leistungstyp = new Leistungstyp
                {
                    Name = Cast<string>(item["LeistungstypName"]),
                    Order = Cast<int>(item["Sortierung"], 0)
                };

                // GetNumber runs before LazyAdd, so an unconvertible key throws before its entity
                // is queued.
                added.Add(GetNumber(item[KeyField]), leistungstyp);
                LazyAdd(leistungstyp);
            }

            LazyFinish();
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
        }

        /// <summary>
        /// Accepts a boxed int or its text form, e.g. "12" gives 12; a null key fails at ToString.
        /// </summary>
        private int GetNumber(object input)
        {
            if (input is int @int)
                return @int;

            if (int.TryParse(input.ToString(), out int result))
                return result;

            throw new Exception(KeyField + " kann nicht in einen Integer umgewandelt werden.");
        }
    }
}

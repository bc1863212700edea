/*
 * Migrates variable cost-centre-to-cost-centre allocations by reusing the base KSt-KSt migration,
 * flagging them as variable and attaching the cost types from the allocation's ranges.
 */
using Telrovik.DataModels.Controlling.Umlage;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators.Umlagen {

    [DisplayName("Variable KSt-zu-KSt-Umlage")]
    class VariableKStKStUmlageMigrator : AbstractKStKStUmlageMigrator<VariableKStKStUmlage> {

        public VariableKStKStUmlageMigrator(DataMigrator migrator) : base(migrator) {
        }

        protected override bool IsVariabel => true;

        public override void ApplyValues(VariableKStKStUmlage obj, IDictionary<string, object> data) {
            base.ApplyValues(obj, data);
            // Runs after the base values and replaces the list with the cost types expanded from
            // this allocation's tblUmlagenKostenarten ranges.
            obj.Kostenarten = GetKostenarts(data[KeyField].To<int>()).ToList();
        }
    }
}

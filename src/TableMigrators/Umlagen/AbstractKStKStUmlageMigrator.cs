/*
 * Migrates cost-center-to-cost-center allocations (UmlagenArt 1) through the shared UmlageMigrator
 * pipeline, with subclasses choosing by IsVariabel which rows of the Variabel column they handle.
 * For variable allocations any Basistabelle is accepted and the key and percentage-key checks
 * return no errors, while fixed ones keep the base rules. ApplyValues resolves the source cost
 * center and target cost type by number, and distribution keys come from the cost-center key map.
 */
using Telrovik.DataModels.Controlling.Umlage;

namespace Telrovik.DataMigrationLayer.TableMigrators.Umlagen
{
    internal abstract class AbstractKStKStUmlageMigrator<T> : UmlageMigrator<T>
        where T : AbstractKStKStUmlage, new()
    {
        protected abstract bool IsVariabel { get; }

        protected AbstractKStKStUmlageMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override int UmlagenArt => 1;

        protected override string WhereCondition
        {
            // Appends the Variabel filter to the base condition, so a subclass with IsVariabel
            // false reads only rows matching "... AND Variabel = 0".
            get { return base.WhereCondition + " AND Variabel = " + (IsVariabel ? "1" : "0"); }
        }

        protected override System.Collections.Generic.IEnumerable<string> AllowedBasistabelles
        {
            get
            {
                // Variable allocations replace the base list with the single entry "*" instead of
                // restricting the base tables.
                return IsVariabel
                    ? new[] { "*" }
                    : base.AllowedBasistabelles;
            }
        }

        /// <summary>
        /// Variable allocations skip the key validation entirely by returning an empty array.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<CheckError> GetInvalidKeys()
        {
            return IsVariabel
                ? new CheckError[0]
                : base.GetInvalidKeys();
        }

        protected override System.Collections.Generic.IEnumerable<CheckError> GetInvalidPercentageKeys()
        {
            return IsVariabel
                ? new CheckError[0]
                : base.GetInvalidPercentageKeys();
        }

        public override void ApplyValues(T obj, System.Collections.Generic.IDictionary<string, object> data)
        {
            // Both lookups use the number stored in the row as the key.
            obj.QuelleId = Kostenstellen[data["Quellkostenstelle"].To<string>()].Id;
            obj.UmlagenkostenartId = Kostenarten[data["Zielkostenart"].To<string>()].Id;
        }

        protected override int GetVerteilungsschlüsselId(string schlüsselArt)
        {
            // Cost-center allocations distribute onto cost centers, so the name is resolved in
            // Kostenstellenverteilungsschlüssel rather than in the cost-object key map.
            return Kostenstellenverteilungsschlüssel[schlüsselArt];
        }
    }

    [System.ComponentModel.DisplayName("KSt-zu-KSt-Umlage")]
    internal class KStKStUmlageMigrator : AbstractKStKStUmlageMigrator<KStKStUmlage>
    {
        public KStKStUmlageMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override bool IsVariabel => false;
    }
}

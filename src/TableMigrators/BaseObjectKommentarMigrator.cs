/*
 * Checks and migrates comment rows that belong to a parent object, each identified by the parent's
 * number column and a Belegnr value. GetErrors combines required-field checks, a reference check
 * against the parent migrator's table and a parse check of Belegnr. MigrateTable loads parent Ids
 * by Nummer, turns each Belegnr into a basis tuple and passes it with the row to the subclass's
 * MigrateOne. Subclasses supply the parent column, its display name and the entity mapping.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    internal abstract class BaseObjectKommentarMigrator<T, TParent, TParentMigrator> : TableMigrator
        where T : Minimal
        where TParent : BusinessBaseObject
        where TParentMigrator : TableMigrator
    {
        protected BaseObjectKommentarMigrator(DataMigrator migrator)
            : base(migrator)
        {
        }

        protected override string KeyField { get => throw new NotImplementedException(); }

        /// <summary>
        /// Rows are identified by the pair of parent number and Belegnr, which is also what the
        /// error keys and the basis check read.
        /// </summary>
        protected override string[] GetKeyFields() => new[] { ParentObjField, "Belegnr" };

        protected override object GetErrorKey(IDictionary<string, object> row) => $"zu {ParentObjName} {row[ParentObjField]}, Belegnummer {row["Belegnr"]}";

        public override IEnumerable<CheckError> GetErrors() =>
            CheckRequiredFields(ParentObjField, "Beschreibung")
            .Concat(CheckReference<TParentMigrator>(ParentObjName))
            .Concat(GetInvalidBasis());

        protected abstract string ParentObjField { get; }
        protected abstract string ParentObjName { get; }


        /// <summary>
        /// Reports comment rows whose parent row has a Typ other than 'b', compared in lowercase.
        /// The self name in the message comes from the concrete class's DisplayName attribute.
        /// </summary>
        protected IEnumerable<CheckError> GetKommentarOnNotBebuchbar()
        {
            var selfName = GetType().GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>().DisplayName;
            var parentTable = GetMigratorTable<TParentMigrator>();
            return SelectWhere($"EXISTS(SELECT * FROM {parentTable} WHERE {parentTable}.{ParentObjField} = {TableName}.{ParentObjField} AND LOWER({parentTable}.Typ) != 'b')", GetKeyFields())
                .Select(r => new CheckError(GetErrorKey(r), $"Es existiert ein {selfName} für die {ParentObjName}, obwohl sie nicht bebuchbar ist."));
        }

        /// <summary>
        /// A null Belegnr gives one error and skips the other checks. Type and year are checked
        /// independently, so one row can give two errors: "Soll" fails the type check and has no
        /// year.
        /// </summary>
        private IEnumerable<CheckError> GetInvalidBasis()
        {
            string[] allowedTypes = new[] { "plan", "mfplan", "fc", "ist" };
            foreach (var row in Select(GetKeyFields()))
            {
                // Splits at the first space only: "Plan 2021" gives ["Plan", "2021"], while "FC 20
                // 21" gives ["FC", "20 21"], which then fails the digit check because of its
                // space.
                var parts = Cast<string>(row["Belegnr"])?.Split(new[] { ' ' }, 2);
                if (parts == null)
                {
                    yield return new CheckError(GetErrorKey(row), "Die Belegnummer ist leer.");
                    continue;
                }
                if (!allowedTypes.Contains(parts[0].ToLower()))
                {
                    yield return new CheckError(GetErrorKey(row), $"Der Typ der Belegnummer '{row["Belegnr"]}' ist nicht 'Plan', 'FC', 'Ist' oder 'MFPlan'.");
                }
                if (parts.Length < 2)
                {
                    yield return new CheckError(GetErrorKey(row), $"Die Belegnummer '{row["Belegnr"]}' enthält keine Jahreszahl.");
                }
                else if (string.IsNullOrWhiteSpace(parts[1]) || !parts[1].All(char.IsNumber))
                {
                    yield return new CheckError(GetErrorKey(row), $"Die Belegnummer '{row["Belegnr"]}' enthält keine gültige Jahreszahl.");
                }
            }
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            // Parent Ids are keyed by Nummer, so a duplicate Nummer makes ToDictionary throw.
            var parentIds = Context.Set<TParent>().ToDictionary(o => o.Nummer, o => o.Id);

            foreach (var row in Select())
            {
                var basis = Cast<string>(row["Belegnr"]).GetBasis();
                // A parent number with no matching entity throws KeyNotFoundException.
                var parentId = parentIds[Cast<string>(row[ParentObjField])];

                LazyAdd(MigrateOne(row, parentId, basis));
            }
            // LazyFinish is called once, after every row has been handed to LazyAdd.
            LazyFinish();
        }

        /// <summary>
        /// Builds the entity for one row from the resolved parent Id and the (type, year) pair
        /// parsed from Belegnr.
        /// </summary>
        public abstract T MigrateOne(IDictionary<string, object> row, int parentId, (Telrovik.DataModels.Controlling.BasisType, short) basis);

        public override void PostMigrate(IProgress<double> progress = null)
        {
            // No PostMigration necessary
        }
    }
}

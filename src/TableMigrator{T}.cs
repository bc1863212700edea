/*
 * Specializes the migrator for one entity type. MigrateTable reads every Source row, MigrateOne
 * turns each into an entity, LazyAdd buffers it, and a final LazyFinish saves what remains. The
 * optional WhereCondition narrows Source, every SelectWhere-based check and the reference checks
 * to the same subset of legacy rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrovik.Utils;
using Telrovik.DataModels;
using System.Collections.Concurrent;

namespace Telrovik.DataMigrationLayer
{
    internal abstract class TableMigrator<T> : TableMigrator
        where T : class
    {
        protected abstract T MigrateOne(IDictionary<string, object> data);

        public TableMigrator(DataMigrator migrator) : base(migrator) {}

        protected virtual string WhereCondition { get; }
        protected override IEnumerable<IDictionary<string, object>> Select(params string[] fields)
        {
            // "1 = 1" gives the wrapping in SelectWhere a valid operand, producing
            // "<WhereCondition> AND (1 = 1)".
            return SelectWhere("1 = 1", fields);
        }

        protected override IEnumerable<IDictionary<string, object>> SelectWhere(string whereClause, params string[] fields)
        {
            return SelectWhere(false, whereClause, fields);
        }

        protected IEnumerable<IDictionary<string, object>> SelectWhere(bool ignoreBase, string whereClause, params string[] fields)
        {
            if (!string.IsNullOrEmpty(WhereCondition) && !ignoreBase)
            {
                // Trace: WhereCondition "Typ = 'b'" and clause "Nr IS NULL" give "Typ = 'b' AND
                // (Nr IS NULL)". The parentheses keep an OR in the caller's clause inside it.
                whereClause = WhereCondition + " AND (" + whereClause + ")";
            }
            return base.SelectWhere(whereClause, fields);
        }

        protected IEnumerable<CheckError> CheckBaseReferenceWhere<TRef>(string targetWhereCondition, string displayName, string allNumber, string sourceColumn = null)
            where TRef : TableMigrator
        {
            return CheckBaseReferenceWhere<TRef>(targetWhereCondition, displayName, allNumber, sourceColumn, WhereCondition, null);
        }

        protected IEnumerable<CheckError> CheckBaseReferenceBebuchbar<TRef>(string displayName, string allNumber, string sourceColumn = null)
            where TRef : TableMigrator
        {
             return CheckBaseReferenceWhere<TRef>("LOWER(Typ) = 'b'", displayName, allNumber, sourceColumn, WhereCondition, " oder ist nicht bebuchbar");
        }

        public virtual IEnumerable<IDictionary<string, object>> Source
        {
            get
            {
                // With a WhereCondition this yields "<W> AND (<W>)", which selects the same rows
                // as W alone.
                return string.IsNullOrEmpty(WhereCondition) ? Select() : SelectWhere(WhereCondition);
            }
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {           
            var count = 0;
            // Count enumerates Source, so the legacy query runs once to count and again in the
            // loop. With zero rows the loop is skipped and nothing is divided by zero.
            var total = Source.Count();
            foreach (var o in Source)
            {
                if (progress != null)
                {
                    // Reports before each row, so values go from 0 toward 1; for 4 rows they are
                    // 0, 0.25, 0.5 and 0.75.
                    progress.Report(count++ / (double)total);
                }
                MigrateAndAddOne(o);
            }
            if (progress != null)
            {
                progress.Report(1.0);
            }
            // Hands over, saves and, if IsDetaching, detaches whatever the last partial batch
            // left.
            LazyFinish(IsDetaching);
        }

        protected virtual bool IsDetaching => true;

        protected virtual void MigrateAndAddOne(IDictionary<string, object> data)
        {
            LazyAdd(MigrateOne(data), IsDetaching);
        }

        protected override IEnumerable<CheckError> CheckReference(string displayName, string sourceColumn, string targetTable, string targetColumn = null)
        {
            // Passes WhereCondition as the source condition, so only rows in this migrator's
            // subset are checked.
            return CheckReference(displayName, TableName, sourceColumn, targetTable, targetColumn ?? sourceColumn,
                false, false, WhereCondition, null, null);
        }
    }
}

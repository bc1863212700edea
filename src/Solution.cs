/*
 * Abstract base for an action that has a title and a description and that Run carries out on a
 * SqlConnection, using data given at construction.
 */
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer
{
    public abstract class Solution
    {
        protected readonly object data;

        public abstract string Title { get; }
        public abstract string Description { get; }

        public abstract void Run(SqlConnection connection);

        protected Solution(object data)
        {
            this.data = data;
        }
    }
}

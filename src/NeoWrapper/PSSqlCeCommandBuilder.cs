/*
 * Builds SQL for the Ce platform; for a query-cached entity map, the table name is replaced by its
 * cached view query in parentheses, used as a derived table.
 */
using System.Data;
using Neo.Core;
using Neo.Database;
using Neo.Framework.CachedQuery;
using Neo.Framework.EntityMap;

namespace cyviRix.Framework.NeoWrapper
{
    public class PSSqlCeCommandBuilder : PSSqlCommandBuilder
    {
        public PSSqlCeCommandBuilder(string database, DataTable aTable, IDbImplementationFactory aParamFactory) :
            base(database, aTable, aParamFactory)
        {
        }

        protected override void WriteTableName(IEntityMap emap)
        {
            if (emap.IsCached == CacheType.QueryCached)
            {
                builder.AppendLine("(");
                builder.Append(emap.CachedViewQuery);
                builder.AppendLine(")");
            }
            else
            {
                // Maps that are not query-cached use the base class's table name.
                base.WriteTableName(emap);
            }
        }
    }
}

using System.Data;
using Neo.Core;
using Neo.Database;
using cyviRix.Framework.Util;
using cyviRix.Framework.NeoWrapper;

namespace cyviRix.Framework.NeoWrapper
{
    /// <summary>
    /// Provide SML interface to .Net base platform.  Each different database, for example,
    /// SQL Server CE, or SQL Server 2005, should have its own platform.
    /// </summary>
    public class PSSqlCeImplFactory : Neo.SqlClient.SqlCeImplFactory, IAMSSqlImplFactory
	{
        #region Data Members

        /// <summary>
        /// Must be set before CreateCommandBuilder is called, since the builder takes its database
        /// name from it.
        /// </summary>
        protected DataStoreContext context;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Default Constructor
        /// </summary>
		public PSSqlCeImplFactory()
		{
		}
        #endregion

        /// <summary>
        /// Create <see cref="PSSqlCeCommandBuilder"/>
        /// </summary>
        /// <param name="table">Table to build SQL for.  Columns to be populated by constructed SQL</param>
        /// <returns>returns <see cref="PSSqlCeCommandBuilder"/></returns>
        public override IDbCommandBuilder CreateCommandBuilder(DataTable table)
        {
            return new PSSqlCeCommandBuilder(context.Database, table, this);
        }

        #region ISqlImplementationFactory Members

        public DataStoreContext Context
        {
            get
            {
                return context;
            }
            set
            {
                context = value;
            }
        }

        #endregion

        /// <summary>
        /// The clone shares the same context object instead of copying it.
        /// </summary>
        public override object Clone()
        {
            PSSqlCeImplFactory impl = new PSSqlCeImplFactory();
            impl.Context = context;

            return impl;
        }

        public static string GetDatabasePath(string databaseName)
        {
            // BaseFolder is joined directly to the name, so it must end with a path separator;
            // e.g. a folder "C:\Data\" and name "Cache" give "C:\Data\Cache.sdf".
            return string.Format("{0}{1}.sdf", CommonStorageLib.BaseFolder, databaseName);
        }
    }
}

using System.Linq;
using Microsoft.EntityFrameworkCore;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Data
{
    /// <summary>
    /// Represents a multiple tax rates object context
    /// </summary>
    public class MultipleTaxesObjectContext : DbContext, IDbContext
    {
        #region Ctor

        public MultipleTaxesObjectContext(DbContextOptions<MultipleTaxesObjectContext> options) : base(options)
        { 
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Further configuration the model
        /// </summary>
        /// <param name="modelBuilder">The builder being used to construct the model for this context</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        { 
            //apply configuration
            modelBuilder.ApplyConfiguration(new MultipleTaxRateMap());
            
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// Create a SQL command with parameters
        /// </summary>
        /// <param name="sql">Command text</param>
        /// <param name="parameters">Command parameters</param>
        /// <returns>SQL command with parameters</returns>
        protected virtual string CreateSqlWithParameters(string sql, params object[] parameters)
        {
            if (parameters != null && parameters.Length > 0)
            {
                for (int i = 0; i <= parameters.Length - 1; i++)
                {
                    if (!(parameters[i] is System.Data.Common.DbParameter parameter))
                        continue;

                    sql += i > 0 ? "," : "";

                    sql += " @" + parameter.ParameterName;

                    sql += parameter.Direction == System.Data.ParameterDirection.InputOutput || parameter.Direction == System.Data.ParameterDirection.Output ? " output" : "";
                }
            }

            return sql;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get DbSet
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <returns>DbSet</returns>
        public new virtual DbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity
        {
            return base.Set<TEntity>();
        }

        /// <summary>
        /// Generate a script to create all tables for the current model
        /// </summary>
        /// <returns>A SQL script</returns>
        public virtual string GenerateCreateScript()
        {
            return Database.GenerateCreateScript();
        }

        /// <summary>
        /// Creates a LINQ query for the query type based
        /// </summary>
        /// <typeparam name="TQuery">Query type</typeparam>
        /// <param name="sql">The raw SQL query</param>
        /// <param name="parameters">The values to be assigned to parameters</param>
        /// <returns>An IQueryable representing the raw SQL query</returns>
        public virtual IQueryable<TQuery> QueryFromSql<TQuery>(string sql, params object[] parameters) where TQuery : class
        {
            // The same parameters both build the placeholders and supply the values, so their
            // order must match.
            return Query<TQuery>().FromSql(CreateSqlWithParameters(sql, parameters), parameters);
        }

        /// <summary>
        /// Creates a LINQ query for the query type based
        /// </summary>
        /// <typeparam name="TEntity">Query type</typeparam>
        /// <param name="sql">The raw SQL query</param>
        /// <param name="parameters">The values to be assigned to parameters</param>
        /// <returns>An IQueryable representing the raw SQL query</returns>
        public virtual IQueryable<TEntity> EntityFromSql<TEntity>(string sql, params object[] parameters) where TEntity : BaseEntity
        {
            return Set<TEntity>().FromSql(CreateSqlWithParameters(sql, parameters), parameters);
        }

        /// <summary>
        /// Executes the given SQL command against the database
        /// </summary>
        /// <param name="sql">The SQL to execute</param>
        /// <param name="doNotEnsureTransaction">true - the transaction creation is not ensured; false - the transaction creation is ensured.</param>
        /// <param name="timeout">The timeout to use for command. Note that the command timeout is distinct from the connection timeout, 
        /// which is commonly set on the database connection string</param>
        /// <param name="parameters">The parameters to apply; otherwise, null</param>
        /// <returns>The number of rows affected</returns>
        public virtual int ExecuteSqlCommand(RawSqlString sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters)
        {
            // Runs the command in its own transaction, which is committed only after the command
            // returns; if the command throws, the transaction is disposed without a commit.
            int result;
            using (var transaction = Database.BeginTransaction())
            {
                result = Database.ExecuteSqlCommand(sql, parameters);

                transaction.Commit();
            }

            //return the result
            return result;
        }

        /// <summary>
        /// Detach an entity from the context
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <param name="entity">Entity</param>
        public virtual void Detach<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            // A null entity is ignored.
            if (entity == null)
                return;

            var entityEntry = Entry(entity);
            entityEntry.State = EntityState.Detached;
        }

        /// <summary>
        /// Uninstall runs first so that Install can be repeated on a database that already has the
        /// table. The model-generated create script runs before the extra SQL file.
        /// </summary>
        public void Install()
        {
            Uninstall();

            //create tables
            var dbScript = GenerateCreateScript();
            this.ExecuteSqlScript(dbScript);

            DbScriptTables();
        }

        /// <summary>
        /// OBJECT_ID is SQL Server syntax; the drop is skipped when the table does not exist. The
        /// uninstall script file runs afterwards.
        /// </summary>
        public void Uninstall()
        {
            //drop tables
            var sql = @"IF OBJECT_ID('MultipleTaxRate') IS NOT NULL
                          DROP TABLE MultipleTaxRate";
            this.Database.ExecuteSqlCommand(sql);
            DbScriptTablesUninstall();
        }

        private void DbScriptTables()
        {
            // The script path is relative to the application root and is mapped by the file
            // provider.
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            this.ExecuteSqlScriptFromFile(fileProvider.MapPath("Plugins/MelveVo.Tax.MultipleTaxes/Content/SQLScripts/MultipleTaxRate.sql"));
        }

        private void DbScriptTablesUninstall()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            this.ExecuteSqlScriptFromFile(fileProvider.MapPath("Plugins/MelveVo.Tax.MultipleTaxes/Content/SQLScripts/MultipleTaxesUninstall.sql"));
        }

        /// <summary>
        /// Locale resources are refreshed for every version. The SQL update runs only for version
        /// 200 and is followed by the table script again.
        /// </summary>
        public void UpdateInstallationScript(int version)
        {
            // Установка / Обновление - Locale Resourses
            var language = new InstallLocaleResources("ru-ru", false);
            language.Update();

            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            if (version == 200)
            {
                this.ExecuteSqlScriptFromFile(fileProvider.MapPath("Plugins/MelveVo.Tax.MultipleTaxes/Content/SQLScripts/UpdateTo200.sql"));
                DbScriptTables();
            }
        }

        #endregion
    }
}

// Stands in for nopCommerce 4.60 (Nop.Data), which no registry serves: only what the plugin and the host example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Core.Events;
using Nop.Data.Mapping;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func, int pageIndex = 0, int pageSize = int.MaxValue);
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
    }

    /// <summary>The one SQLite database, through linq2db, with the table names that INameCompatibility gives</summary>
    public class NopDataConnection : DataConnection
    {
        private static MappingSchema _mappingSchema = new();

        /// <summary>
        /// Always SQLite through linq2db's Microsoft.Data.Sqlite provider; nopCommerce picks SQL
        /// Server, MySQL or PostgreSQL from its data settings.
        /// </summary>
        public NopDataConnection(string connectionString)
            : base(new DataOptions().UseConnectionString(ProviderName.SQLiteMS, connectionString).UseMappingSchema(_mappingSchema))
        {
        }

        public static void Initialize(IEnumerable<Assembly> assemblies)
        {
            NameCompatibilityManager.Initialize(assemblies);
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            foreach (var (type, name) in NameCompatibilityManager.TableNames)
                builder.HasAttribute(type, new TableAttribute(name) { IsColumnAttributeRequired = false });
            builder.Build();
            _mappingSchema = schema;
        }
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataConnection _dataConnection;
        private readonly IEventPublisher _eventPublisher;

        public EntityRepository(NopDataConnection dataConnection, IEventPublisher eventPublisher)
        {
            _dataConnection = dataConnection;
            _eventPublisher = eventPublisher;
        }

        public IQueryable<TEntity> Table => _dataConnection.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id) => id > 0 ? await Table.FirstOrDefaultAsync(e => e.Id == id) : null;

        public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
        {
            return await (func?.Invoke(Table) ?? Table).ToListAsync();
        }

        public Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            return Task.FromResult<IPagedList<TEntity>>(new PagedList<TEntity>(func?.Invoke(Table) ?? Table, pageIndex, pageSize));
        }

        /// <summary>
        /// No ArgumentNullException for a null entity here, while nopCommerce throws one in insert,
        /// update and delete; the event is also always published, where nopCommerce takes a
        /// publishEvent flag.
        /// </summary>
        public async Task InsertAsync(TEntity entity)
        {
            entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);
            await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(TEntity entity)
        {
            await _dataConnection.UpdateAsync(entity);
            await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        public async Task DeleteAsync(TEntity entity)
        {
            await _dataConnection.DeleteAsync(entity);
            await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        /// <summary>
        /// Only table names here; nopCommerce's INameCompatibility also maps column names.
        /// </summary>
        Dictionary<Type, string> TableNames { get; }
    }

    /// <summary>The table names that the INameCompatibility classes of the loaded assemblies give</summary>
    public static class NameCompatibilityManager
    {
        public static Dictionary<Type, string> TableNames { get; private set; } = new();

        public static void Initialize(IEnumerable<Assembly> assemblies)
        {
            // Two classes that name the same entity make ToDictionary throw here; nopCommerce
            // keeps the first name found.
            TableNames = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                .SelectMany(t => ((INameCompatibility)Activator.CreateInstance(t)).TableNames)
                .ToDictionary(p => p.Key, p => p.Value);
        }

        public static string GetTableName(Type type) => TableNames.TryGetValue(type, out var name) ? name : type.Name;
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            return expressionRoot.TableFor(typeof(TEntity));
        }

        /// <summary>Builds a table from the entity's properties, under the name that INameCompatibility gives</summary>
        public static ICreateTableWithColumnSyntax TableFor(this ICreateExpressionRoot expressionRoot, Type type)
        {
            var table = expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            foreach (var property in type.GetProperties().Where(p => p.Name != nameof(BaseEntity.Id) && p.CanWrite))
            {
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                // Any type but these four becomes Int32 here, where nopCommerce also maps types
                // such as long, Guid, double and byte[].
                var typed = propertyType == typeof(string) ? column.AsString(int.MaxValue)
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(DateTime) ? column.AsDateTime2()
                    : column.AsInt32();
                if (property.PropertyType == typeof(string) || propertyType != property.PropertyType)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }

            return table;
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff")</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    /// <summary>Applies an assembly's migrations and records them in the version table</summary>
    public class MigrationManager
    {
        private readonly IMigrationRunner _migrationRunner;
        private readonly IVersionLoader _versionLoader;

        public MigrationManager(IMigrationRunner migrationRunner, IVersionLoader versionLoader)
        {
            _migrationRunner = migrationRunner;
            _versionLoader = versionLoader;
        }

        private static IEnumerable<(IMigration Migration, NopMigrationAttribute Attribute)> GetMigrations(Assembly assembly)
        {
            return assembly.GetTypes()
                .Select(t => (Type: t, Attribute: t.GetCustomAttribute<NopMigrationAttribute>()))
                .Where(m => m.Attribute != null && typeof(IMigration).IsAssignableFrom(m.Type))
                .OrderBy(m => m.Attribute.Version)
                .Select(m => ((IMigration)Activator.CreateInstance(m.Type), m.Attribute));
        }

        /// <summary>
        /// Install: Installation and NoMatter migrations run, Update migrations are recorded without running.
        /// Update: the Update and NoMatter migrations not yet applied run.
        /// </summary>
        public void ApplyUpMigrations(Assembly assembly, bool isUpdateProcess = false)
        {
            _versionLoader.LoadVersionInfo();
            foreach (var (migration, attribute) in GetMigrations(assembly).ToList())
            {
                if (_versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    continue;
                var excluded = isUpdateProcess ? MigrationProcessType.Installation : MigrationProcessType.Update;
                if (attribute.TargetMigrationProcess != excluded)
                    _migrationRunner.Up(migration);
                if (attribute.TargetMigrationProcess != excluded || !isUpdateProcess)
                    _versionLoader.UpdateVersionInfo(attribute.Version, attribute.Description);
            }
        }

        public void ApplyDownMigrations(Assembly assembly)
        {
            _versionLoader.LoadVersionInfo();
            foreach (var (migration, attribute) in GetMigrations(assembly).Reverse().ToList())
            {
                if (!_versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    continue;
                _migrationRunner.Down(migration);
                _versionLoader.DeleteVersion(attribute.Version);
            }
        }
    }
}

// Stand-in for nopCommerce (not its source): migration attribute and table creation for entities (Nop.Data.Migrations, Nop.Data.Extensions), over FluentMigrator.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Migrations
{
    /// <summary>When a migration runs.</summary>
    public enum MigrationProcessType
    {
        /// <summary>On install and on update.</summary>
        NoMatter,

        /// <summary>Only on install.</summary>
        Installation,

        /// <summary>Only on update.</summary>
        Update
    }

    /// <summary>A migration whose version is the ticks of its date ("yyyy/MM/dd HH:mm:ss:fffffff").</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        private static readonly string[] _dateFormats = { "yyyy/MM/dd HH:mm:ss:fffffff", "yyyy-MM-dd HH:mm:ss:fffffff", "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss" };

        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(GetVersion(dateTime), description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        /// <summary>When the migration runs.</summary>
        public MigrationProcessType TargetMigrationProcess { get; }

        private static long GetVersion(string dateTime)
        {
            return DateTime.ParseExact(dateTime, _dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Ticks;
        }
    }
}

namespace Nop.Data.Extensions
{
    /// <summary>Creates entity tables in a migration.</summary>
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table unless it exists: named by the <see cref="INameCompatibility"/> that
        /// lists the entity (else the type name), with an identity key Id, then the columns its
        /// <see cref="NopEntityBuilder{TEntity}"/> maps.
        /// </summary>
        public static void CreateTableIfNotExists<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
        {
            var tableName = GetTableName(typeof(TEntity));
            if (migration.Schema.Table(tableName).Exists())
                return;

            var table = (CreateTableExpressionBuilder)migration.Create.Table(tableName);
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().NotNullable().PrimaryKey().Identity();

            var builderType = typeof(TEntity).Assembly.GetTypes()
                .FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t));
            if (builderType != null)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);
        }

        // the table name of the entity type
        private static string GetTableName(Type entityType)
        {
            foreach (var compatibility in GetNameCompatibilities(entityType.Assembly))
            {
                if (compatibility.TableNames.TryGetValue(entityType, out var name) && !string.IsNullOrEmpty(name))
                    return name;
            }

            return entityType.Name;
        }

        private static IEnumerable<INameCompatibility> GetNameCompatibilities(Assembly preferred)
        {
            // the entity's assembly first, then any other assembly built against this library
            var nopName = typeof(INameCompatibility).Assembly.GetName().Name;
            var assemblies = new[] { preferred }.Concat(AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != preferred && !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == nopName)));
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(INameCompatibility).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                    yield return (INameCompatibility)Activator.CreateInstance(type);
            }
        }
    }
}

// Stand-in for nopCommerce (not its source): table name mapping and entity table builders (Nop.Data.Mapping, Nop.Data.Mapping.Builders).
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names that differ from the entity and property names.</summary>
    public interface INameCompatibility
    {
        /// <summary>Table name per entity type.</summary>
        Dictionary<Type, string> TableNames { get; }

        /// <summary>Column name per (entity type, property name).</summary>
        Dictionary<(Type, string), string> ColumnName { get; }
    }
}

namespace Nop.Data.Mapping.Builders
{
    /// <summary>Lists the columns of an entity's table (the Id column is added before).</summary>
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        /// <summary>Adds the entity's columns to the table being created.</summary>
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

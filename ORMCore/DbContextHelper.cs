using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Dalrafen.Abp.ORMCore;

public static class DbContextHelper
{
    /// <summary>
    /// The entity types of the context type's public DbSet&lt;TEntity&gt; properties.
    /// </summary>
    public static List<Type> GetEntityTypes(Type contextType)
    {
        return contextType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => p.PropertyType.GenericTypeArguments[0])
            .ToList();
    }

    /// <summary>
    /// The column name to use: the given one, whether or not the column is ignored.
    /// </summary>
    public static string GetColumnName(string? columnName, bool isIgnore)
    {
        return columnName!;
    }

    /// <summary>
    /// A database-wide name for an index of the table: IX_&lt;table&gt;_&lt;columns&gt;.
    /// </summary>
    public static string GetIndexName(string? tableName, IReadOnlyIndex index)
    {
        return $"IX_{tableName}_{string.Join("_", index.Properties.Select(p => p.Name))}";
    }
}

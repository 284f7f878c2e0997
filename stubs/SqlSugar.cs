// Stand-in for SqlSugar (the SqlSugarCore package), which no registry serves here. A multi-database ORM would
// outgrow all its callers, so this one keeps each database in memory, one per connection string and shared by
// every client of the process, with only the members that the module calls. No SQL text, no dialects.
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text.Json;

namespace SqlSugar;

public enum DbType { MySql, SqlServer, Sqlite, Oracle, PostgreSQL, Dm, Kdbndp, Oscar, Custom }

public enum OrderByType { Asc, Desc }

public enum NavigateType { OneToOne, OneToMany, ManyToOne, ManyToMany }

public interface ISerializeService
{
    string SerializeObject(object? value);

    object? DeserializeObject(string value, Type type);
}

public class ConfigureExternalServices
{
    public ISerializeService? SerializeService { get; set; }
    public Action<Type, EntityInfo>? EntityNameService { get; set; }
    public Action<PropertyInfo, EntityColumnInfo>? EntityService { get; set; }
}

public class ConnectionConfig
{
    public object? ConfigId { get; set; }
    public string ConnectionString { get; set; } = "";
    public DbType DbType { get; set; }
    public bool IsAutoCloseConnection { get; set; }
    public ConfigureExternalServices? ConfigureExternalServices { get; set; }
}

public class EntityInfo
{
    public Type Type { get; set; } = null!;
    public string DbTableName { get; set; } = "";
    public List<SugarIndexAttribute>? Indexs { get; set; }
    public List<EntityColumnInfo> Columns { get; } = new();
}

public class EntityColumnInfo
{
    public PropertyInfo PropertyInfo { get; set; } = null!;
    public string DbColumnName { get; set; } = "";
    public string DbTableName { get; set; } = "";
    public Type UnderType { get; set; } = null!;
    public string? DataType { get; set; }
    public int Length { get; set; }
    public int DecimalDigits { get; set; }
    public string? DefaultValue { get; set; }
    public bool IsIgnore { get; set; }
    public bool IsPrimarykey { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsNullable { get; set; }
    public bool IsJson { get; set; }
    public bool InsertServerTime { get; set; }
    public bool UpdateServerTime { get; set; }
    public bool IsEnableUpdateVersionValidation { get; set; }
    public Navigate? Navigat { get; set; }
}

public class SugarIndexAttribute : Attribute
{
    public SugarIndexAttribute(string indexName, string[] columnNames, OrderByType[] orderByTypes, bool isUnique)
    {
        IndexName = indexName;
        ColumnNames = columnNames;
        OrderByTypes = orderByTypes;
        IsUnique = isUnique;
    }

    public string IndexName { get; }
    public string[] ColumnNames { get; }
    public OrderByType[] OrderByTypes { get; }
    public bool IsUnique { get; }
}

public class Navigate
{
    public Navigate(NavigateType navigatType, string name, string name2)
    {
        NavigatType = navigatType;
        Name = name;
        Name2 = name2;
    }

    public NavigateType NavigatType { get; }
    public string Name { get; }
    public string Name2 { get; }
}

public static class UtilExtensions
{
    public static bool IsEnum(this Type type) => type.IsEnum;
}

public class PageModel
{
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
}

public class RefAsync<T>
{
    public T Value { get; set; } = default!;

    public static implicit operator RefAsync<T>(T value) => new() { Value = value };

    public static implicit operator T(RefAsync<T> value) => value.Value;
}

public class VersionExceptions : Exception
{
    public VersionExceptions(string message) : base(message)
    {
    }
}

public interface ITenant
{
}

public class MappingTableList
{
    private readonly Dictionary<string, string> _tables = new();

    public void Add(string entityName, string dbTableName) => _tables[entityName] = dbTableName;

    internal string? Find(string entityName) => _tables.GetValueOrDefault(entityName);
}

public class QueryFilterProvider
{
    internal List<(Type Type, Func<object, bool> Predicate)> Filters { get; } = new();

    /// <summary>Every read of an entity type assignable to <typeparamref name="T"/> keeps only the rows that match.</summary>
    public QueryFilterProvider AddTableFilter<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression)
    {
        var predicate = expression.Compile();
        Filters.Add((typeof(T), entity => predicate((T)entity)));
        return this;
    }
}

internal class MemoryTable
{
    public List<string> Columns { get; init; } = new();
    public List<Dictionary<string, object?>> Rows { get; init; } = new();
    public long Identity { get; set; }

    public MemoryTable Copy() => new() { Columns = Columns, Rows = Rows.Select(r => new Dictionary<string, object?>(r)).ToList(), Identity = Identity };
}

internal class MemoryDatabase
{
    public static readonly ConcurrentDictionary<string, MemoryDatabase> All = new();

    public Dictionary<string, MemoryTable> Tables { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, MemoryTable> Copy() => Tables.ToDictionary(t => t.Key, t => t.Value.Copy(), StringComparer.OrdinalIgnoreCase);
}

public class SugarConnection
{
    internal SugarConnection(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        Database = new[] { "Database", "Initial Catalog", "Data Source" }
            .Select(k => builder.TryGetValue(k, out var v) ? v?.ToString() : null).FirstOrDefault(v => v != null) ?? "";
    }

    public string Database { get; }
}

/// <summary>Transactions: a begin keeps a copy of the database, a rollback puts it back.</summary>
public class AdoProvider : IDisposable
{
    private readonly MemoryDatabase _database;
    private Dictionary<string, MemoryTable>? _begin;

    internal AdoProvider(MemoryDatabase database, string connectionString)
    {
        _database = database;
        Connection = new SugarConnection(connectionString);
    }

    public SugarConnection Connection { get; }

    public bool IsAnyTran() => _begin != null;

    public Task BeginTranAsync() => BeginTranAsync(IsolationLevel.ReadCommitted);

    /// <summary>As with a connection, a second transaction can't begin while one is open.</summary>
    public Task BeginTranAsync(IsolationLevel isolationLevel)
    {
        if (_begin != null) throw new InvalidOperationException("A transaction is already open on this connection.");
        // The isolation level is ignored, unlike SqlSugar, which opens the connection's
        // transaction at that level. The copy here holds every table of the database shared by all
        // clients of the connection string. Other clients therefore see writes that are not yet
        // committed, and a rollback also undoes their writes made since the begin.
        lock (_database) _begin = _database.Copy();
        return Task.CompletedTask;
    }

    public Task CommitTranAsync()
    {
        _begin = null;
        return Task.CompletedTask;
    }

    public Task RollbackTranAsync()
    {
        lock (_database)
        {
            if (_begin != null) _database.Tables = _begin;
            _begin = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>As with a closed connection, an open transaction is rolled back.</summary>
    public void Dispose() => RollbackTranAsync();
}

public class DbMaintenanceProvider
{
    private readonly MemoryDatabase _database;

    internal DbMaintenanceProvider(MemoryDatabase database) => _database = database;

    /// <summary>The database of the connection string exists from the first client on.</summary>
    public bool CreateDatabase(string? databaseName = null) => true;

    /// <summary>Writes the tables, their columns and rows to <paramref name="fullFileName"/> as JSON.</summary>
    public bool BackupDataBase(string databaseName, string fullFileName)
    {
        string json;
        lock (_database)
        {
            json = JsonSerializer.Serialize(new { Database = databaseName, Tables = _database.Tables.ToDictionary(t => t.Key, t => new { t.Value.Columns, t.Value.Rows }) });
        }
        File.WriteAllText(fullFileName, json);
        return true;
    }
}

public class CodeFirstProvider
{
    private readonly SqlSugarClient _client;

    internal CodeFirstProvider(SqlSugarClient client) => _client = client;

    /// <summary>Creates an empty table for each type whose table doesn't exist yet.</summary>
    public void InitTables(params Type[]? entityTypes)
    {
        foreach (var type in entityTypes ?? [])
        {
            var info = _client.GetEntityInfo(type);
            lock (_client.Database)
            {
                // An existing table is left as it is, unlike SqlSugar, which adds the entity's
                // missing columns to it. No indexes are made from Indexs, and column types,
                // lengths and defaults are not kept.
                _client.Database.Tables.TryAdd(info.DbTableName, new MemoryTable { Columns = SqlSugarClient.Mapped(info).Select(c => c.DbColumnName).ToList() });
            }
        }
    }
}

public interface ISqlSugarClient : IDisposable
{
    MappingTableList MappingTables { get; }
    QueryFilterProvider QueryFilter { get; }
    AdoProvider Ado { get; }
    DbMaintenanceProvider DbMaintenance { get; }
    CodeFirstProvider CodeFirst { get; }

    void InitMappingInfo(Type type);

    ISugarQueryable<T> Queryable<T>() where T : class, new();

    IInsertable<T> Insertable<T>(List<T> insertObjs) where T : class, new();

    IUpdateable<T> Updateable<T>(T updateObj) where T : class, new();

    IUpdateable<T> Updateable<T>(List<T> updateObjs) where T : class, new();

    IStorageable<T> Storageable<T>(List<T> dataList) where T : class, new();
}

public class SqlSugarClient : ISqlSugarClient, ITenant
{
    private readonly ConcurrentDictionary<Type, EntityInfo> _entityInfos = new();

    public SqlSugarClient(ConnectionConfig config)
    {
        CurrentConnectionConfig = config;
        Database = MemoryDatabase.All.GetOrAdd(config.ConnectionString, _ => new MemoryDatabase());
        Ado = new AdoProvider(Database, config.ConnectionString);
        DbMaintenance = new DbMaintenanceProvider(Database);
        CodeFirst = new CodeFirstProvider(this);
    }

    internal ConnectionConfig CurrentConnectionConfig { get; }
    public MappingTableList MappingTables { get; } = new();
    public QueryFilterProvider QueryFilter { get; } = new();
    public AdoProvider Ado { get; }
    public DbMaintenanceProvider DbMaintenance { get; }
    public CodeFirstProvider CodeFirst { get; }
    internal MemoryDatabase Database { get; }

    public void InitMappingInfo(Type type) => GetEntityInfo(type);

    public ISugarQueryable<T> Queryable<T>() where T : class, new() => new SugarQueryable<T>(this);

    public IInsertable<T> Insertable<T>(List<T> insertObjs) where T : class, new() => new Insertable<T>(this, insertObjs);

    public IUpdateable<T> Updateable<T>(T updateObj) where T : class, new() => new Updateable<T>(this, new List<T> { updateObj });

    public IUpdateable<T> Updateable<T>(List<T> updateObjs) where T : class, new() => new Updateable<T>(this, updateObjs);

    public IStorageable<T> Storageable<T>(List<T> dataList) where T : class, new() => new Storageable<T>(this, dataList);

    /// <summary>
    /// The body is empty, unlike SqlSugar, which closes the connection here. Ado is not disposed
    /// either, so a transaction left open is not rolled back.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Built once per type: the table from MappingTables or the class name, then EntityNameService; one column
    /// per public instance property, each through EntityService.
    /// </summary>
    internal EntityInfo GetEntityInfo(Type type) => _entityInfos.GetOrAdd(type, t =>
    {
        var services = CurrentConnectionConfig.ConfigureExternalServices;
        var info = new EntityInfo { Type = t, DbTableName = MappingTables.Find(t.Name) ?? t.Name };
        services?.EntityNameService?.Invoke(t, info);
        foreach (var property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
        {
            var column = new EntityColumnInfo
            {
                PropertyInfo = property,
                DbColumnName = property.Name,
                DbTableName = info.DbTableName,
                UnderType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType,
            };
            services?.EntityService?.Invoke(property, column);
            info.Columns.Add(column);
        }
        return info;
    });

    internal static IEnumerable<EntityColumnInfo> Mapped(EntityInfo info) => info.Columns.Where(c => !c.IsIgnore);

    internal static EntityColumnInfo Key(EntityInfo info) => Mapped(info).FirstOrDefault(c => c.IsPrimarykey)
        ?? throw new InvalidOperationException($"{info.Type.Name} has no primary key.");

    internal static bool KeyEquals(object? stored, object? given)
    {
        if (stored == null || given == null) return false;
        if (given.GetType() != stored.GetType() && given is IConvertible && stored is IConvertible)
            given = Convert.ChangeType(given, stored.GetType());
        return stored.Equals(given);
    }

    internal Func<T, bool> HasKey<T>(IEnumerable<object?> ids) where T : class, new()
    {
        var key = Key(GetEntityInfo(typeof(T))).PropertyInfo;
        var values = ids.ToList();
        return e => values.Any(v => KeyEquals(key.GetValue(e), v));
    }

    private MemoryTable Table(EntityInfo info) => Database.Tables.TryGetValue(info.DbTableName, out var table)
        ? table : throw new InvalidOperationException($"Table '{info.DbTableName}' doesn't exist.");

    private ISerializeService Serializer => CurrentConnectionConfig.ConfigureExternalServices?.SerializeService
        ?? throw new InvalidOperationException("No SerializeService for a JSON column.");

    /// <summary>The stored form of a value: JSON text in a JSON column, a copy of bytes; null only where the column allows it.</summary>
    private object? Stored(EntityInfo info, EntityColumnInfo column, object? value)
    {
        if (value == null && !column.IsNullable)
            throw new InvalidOperationException($"Column '{column.DbColumnName}' of table '{info.DbTableName}' can't be null.");
        return column.IsJson && value != null ? Serializer.SerializeObject(value) : value is byte[] bytes ? bytes.ToArray() : value;
    }

    private Dictionary<string, object?> ToRow(EntityInfo info, object entity)
        => Mapped(info).ToDictionary(c => c.DbColumnName, c => Stored(info, c, c.PropertyInfo.GetValue(entity)));

    private T ToEntity<T>(EntityInfo info, Dictionary<string, object?> row) where T : class, new()
    {
        var entity = new T();
        foreach (var column in Mapped(info))
        {
            if (!row.TryGetValue(column.DbColumnName, out var value)) continue;
            if (column.IsJson && value is string json) value = Serializer.DeserializeObject(json, column.PropertyInfo.PropertyType);
            else if (value is byte[] bytes) value = bytes.ToArray();
            SetValue(entity, column, value);
        }
        return entity;
    }

    internal static void SetValue(object entity, EntityColumnInfo column, object? value)
    {
        var property = column.PropertyInfo;
        // A private setter of a base class is seen only through the type that declares it.
        property = property.DeclaringType?.GetProperty(property.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly) ?? property;
        if (property.SetMethod != null) property.SetValue(entity, value);
    }

    /// <summary>The database's current time in each flagged column; a column of another type refuses it, as a typed database does.</summary>
    private static void StampTime(EntityInfo info, Dictionary<string, object?> row, Func<EntityColumnInfo, bool> when)
    {
        foreach (var column in Mapped(info).Where(when))
        {
            // The local clock of this process stands in for the database server's time, which
            // SqlSugar writes through the database's own date function.
            if (column.UnderType == typeof(DateTime)) row[column.DbColumnName] = DateTime.Now;
            else if (column.UnderType == typeof(DateTimeOffset)) row[column.DbColumnName] = DateTimeOffset.Now;
            else throw new InvalidOperationException($"Column '{column.DbColumnName}' of table '{info.DbTableName}' can't hold the current time.");
        }
    }

    /// <summary>Every row as a new entity; with <paramref name="filtered"/>, through the query filters.</summary>
    internal List<T> Rows<T>(bool filtered) where T : class, new()
    {
        var info = GetEntityInfo(typeof(T));
        var filters = filtered ? QueryFilter.Filters.Where(f => f.Type.IsAssignableFrom(typeof(T))).ToList() : new();
        lock (Database)
        {
            return Table(info).Rows.Select(r => ToEntity<T>(info, r)).Where(e => filters.All(f => f.Predicate(e))).ToList();
        }
    }

    internal bool Exists<T>(T entity) where T : class, new()
    {
        var info = GetEntityInfo(typeof(T));
        var key = Key(info);
        var value = key.PropertyInfo.GetValue(entity);
        lock (Database) return Table(info).Rows.Any(r => KeyEquals(r[key.DbColumnName], value));
    }

    /// <summary>
    /// Adds the rows one by one, as separate statements: a taken key throws, and the rows before it stay
    /// unless a transaction is rolled back. Identities are written back into the entities.
    /// </summary>
    internal int Insert<T>(IEnumerable<T> entities) where T : class, new()
    {
        var info = GetEntityInfo(typeof(T));
        var key = Mapped(info).FirstOrDefault(c => c.IsPrimarykey);
        var identity = Mapped(info).FirstOrDefault(c => c.IsIdentity);
        var count = 0;
        lock (Database)
        {
            var table = Table(info);
            foreach (var entity in entities)
            {
                if (identity != null) SetValue(entity, identity, Convert.ChangeType(++table.Identity, identity.UnderType));
                var row = ToRow(info, entity);
                StampTime(info, row, c => c.InsertServerTime);
                // Only the primary key is checked for duplicates. A unique SugarIndex is not
                // enforced, unlike the unique index that SqlSugar's code first creates in the
                // database.
                if (key != null && table.Rows.Any(r => KeyEquals(r[key.DbColumnName], row[key.DbColumnName])))
                    throw new InvalidOperationException($"Duplicate primary key '{row[key.DbColumnName]}' in table '{info.DbTableName}'.");
                table.Rows.Add(row);
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Writes each entity over the row of its key. With <paramref name="optLock"/> the version column must
    /// match the stored one; a match writes a new version into the entity and the row.
    /// </summary>
    internal int Update<T>(IEnumerable<T> entities, bool optLock, bool throwError) where T : class, new()
    {
        var info = GetEntityInfo(typeof(T));
        var key = Key(info);
        var version = optLock ? Mapped(info).FirstOrDefault(c => c.IsEnableUpdateVersionValidation) : null;
        var count = 0;
        lock (Database)
        {
            var table = Table(info);
            foreach (var entity in entities)
            {
                var index = table.Rows.FindIndex(r => KeyEquals(r[key.DbColumnName], key.PropertyInfo.GetValue(entity)));
                if (index < 0) continue;
                if (version != null)
                {
                    var current = version.PropertyInfo.GetValue(entity);
                    if (!Equals(table.Rows[index][version.DbColumnName], current))
                    {
                        if (throwError) throw new VersionExceptions($"{info.DbTableName}: {version.DbColumnName} '{current}' is not the stored version.");
                        continue;
                    }
                    SetValue(entity, version, NewVersion(version.UnderType, current));
                }
                var row = ToRow(info, entity);
                StampTime(info, row, c => c.UpdateServerTime);
                table.Rows[index] = row;
                count++;
            }
        }
        return count;
    }

    private static object? NewVersion(Type type, object? current)
    {
        if (type == typeof(string)) return Guid.NewGuid().ToString("N");
        if (type == typeof(Guid)) return Guid.NewGuid();
        if (type == typeof(DateTime)) return DateTime.Now;
        if (type == typeof(int) || type == typeof(long)) return Convert.ChangeType(Convert.ToInt64(current) + 1, type);
        return current;
    }

    /// <summary>Sets the named properties on the rows that match; the query filters don't apply.</summary>
    internal int Update<T>(Func<T, bool> where, List<(string Name, Func<T, object?> Value)> sets) where T : class, new()
    {
        var info = GetEntityInfo(typeof(T));
        var columns = sets.Select(s => (Column: Column(info, s.Name), s.Value)).ToList();
        var count = 0;
        lock (Database)
        {
            foreach (var row in Table(info).Rows)
            {
                var entity = ToEntity<T>(info, row);
                if (!where(entity)) continue;
                foreach (var (column, value) in columns) row[column.DbColumnName] = Stored(info, column, value(entity));
                StampTime(info, row, c => c.UpdateServerTime);
                count++;
            }
        }
        return count;
    }

    internal int Delete<T>(Func<T, bool> where) where T : class, new()
    {
        var info = GetEntityInfo(typeof(T));
        lock (Database) return Table(info).Rows.RemoveAll(r => where(ToEntity<T>(info, r)));
    }

    /// <summary>A mapped column by its column or property name, in any case.</summary>
    internal static EntityColumnInfo Column(EntityInfo info, string name) => Mapped(info).FirstOrDefault(c =>
            string.Equals(c.DbColumnName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(c.PropertyInfo.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Unknown column '{name}' in table '{info.DbTableName}'.");
}

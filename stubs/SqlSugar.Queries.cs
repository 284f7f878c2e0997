// Stand-in for SqlSugar's queries, commands and SimpleClient (the SqlSugarCore package, not served here):
// each runs against the in-memory database of SqlSugar.cs, with only the members that the module calls.
using System.Linq.Expressions;

namespace SqlSugar;

/// <summary>
/// Runs queries, commands and the repository client over the in-memory rows of SqlSugarClient.
/// Conditions and orderings are compiled to delegates and applied with LINQ to Objects. Storage
/// splits items by whether a row with their key exists. SimpleClient builds its reads and writes
/// from these pieces.
/// </summary>
public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByIF(bool isOrderBy, Expression<Func<T, object>>? expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByIF(bool isOrderBy, string orderByFields);
    ISugarQueryable<T> OrderByPropertyNameIF(bool isOrderBy, string orderPropertyName, OrderByType orderByType = OrderByType.Asc);
    ISugarQueryable<T> Take(int num);
    ISugarQueryable<T> Skip(int num);
    ISugarQueryable<T> In<TKey>(IEnumerable<TKey> pkValues);
    Task<List<T>> ToListAsync(CancellationToken cancellationToken = default);
    Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber, CancellationToken cancellationToken = default);
    Task<TResult> SumAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default);
    Task<TResult> AvgAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default);
    Task<TResult> MaxAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default);
    Task<TResult> MinAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default);
}

internal class SugarQueryable<T> : ISugarQueryable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<Func<T, bool>> _wheres = new();
    private readonly List<(Func<T, object?> Key, bool Desc)> _orders = new();
    private int? _skip, _take;

    public SugarQueryable(SqlSugarClient client) => _client = client;

    /// <summary>
    /// Conditions run here as compiled .NET code, so string equality is ordinal and case-sensitive.
    /// SqlSugar translates them to SQL, where the database's collation decides.
    /// </summary>
    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(expression.Compile());
        return this;
    }

    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
    {
        _orders.Add((expression.Compile(), type == OrderByType.Desc));
        return this;
    }

    public ISugarQueryable<T> OrderByIF(bool isOrderBy, Expression<Func<T, object>>? expression, OrderByType type = OrderByType.Asc)
        => isOrderBy ? OrderBy(expression!, type) : this;

    /// <summary>Comma-separated "column [ASC|DESC]" parts, by column or property name.</summary>
    public ISugarQueryable<T> OrderByIF(bool isOrderBy, string orderByFields)
    {
        // Only plain names with an optional ASC or DESC are understood here. SqlSugar places this
        // text into the SQL ORDER BY, where any expression the database accepts works.
        if (!isOrderBy) return this;
        foreach (var part in orderByFields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            OrderByProperty(words[0], words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase));
        }
        return this;
    }

    public ISugarQueryable<T> OrderByPropertyNameIF(bool isOrderBy, string orderPropertyName, OrderByType orderByType = OrderByType.Asc)
    {
        if (isOrderBy) OrderByProperty(orderPropertyName, orderByType == OrderByType.Desc);
        return this;
    }

    private void OrderByProperty(string name, bool desc)
    {
        var property = SqlSugarClient.Column(_client.GetEntityInfo(typeof(T)), name).PropertyInfo;
        _orders.Add((e => property.GetValue(e), desc));
    }

    public ISugarQueryable<T> Take(int num)
    {
        _take = num;
        return this;
    }

    public ISugarQueryable<T> Skip(int num)
    {
        _skip = num;
        return this;
    }

    public ISugarQueryable<T> In<TKey>(IEnumerable<TKey> pkValues)
    {
        _wheres.Add(_client.HasKey<T>(pkValues.Cast<object?>()));
        return this;
    }

    private List<T> Matches() => _client.Rows<T>(filtered: true).Where(e => _wheres.All(w => w(e))).ToList();

    private IEnumerable<T> Ordered(List<T> rows)
    {
        IOrderedEnumerable<T>? ordered = null;
        foreach (var (key, desc) in _orders)
        {
            ordered = ordered == null
                ? desc ? rows.OrderByDescending(key) : rows.OrderBy(key)
                : desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
        }
        return ordered ?? (IEnumerable<T>)rows;
    }

    private List<T> Run()
    {
        var result = Ordered(Matches());
        if (_skip.HasValue) result = result.Skip(_skip.Value);
        if (_take.HasValue) result = result.Take(_take.Value);
        return result.ToList();
    }

    /// <summary>
    /// The cancellation token is ignored here, as in every method of this stub. SqlSugar passes it
    /// on to the database command.
    /// </summary>
    public Task<List<T>> ToListAsync(CancellationToken cancellationToken = default) => Task.FromResult(Run());

    /// <summary>Pages count from 1; the total is every matching row.</summary>
    public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber, CancellationToken cancellationToken = default)
    {
        var rows = Matches();
        totalNumber.Value = rows.Count;
        return Task.FromResult(Ordered(rows).Skip((Math.Max(pageIndex, 1) - 1) * pageSize).Take(pageSize).ToList());
    }

    private List<TResult> Values<TResult>(Expression<Func<T, TResult>> expression) => Run().Select(expression.Compile()).ToList();

    private static TResult Convert<TResult>(decimal value) => (TResult)System.Convert.ChangeType(value, typeof(TResult));

    public Task<TResult> SumAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default)
        => Task.FromResult(Convert<TResult>(Values(expression).Sum(v => System.Convert.ToDecimal(v))));

    public Task<TResult> AvgAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default)
    {
        var values = Values(expression);
        return Task.FromResult(values.Count == 0 ? default! : Convert<TResult>(values.Average(v => System.Convert.ToDecimal(v))));
    }

    public Task<TResult> MaxAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default)
    {
        var values = Values(expression);
        return Task.FromResult(values.Count == 0 ? default! : values.Max()!);
    }

    public Task<TResult> MinAsync<TResult>(Expression<Func<T, TResult>> expression, CancellationToken cancellationToken = default)
    {
        var values = Values(expression);
        return Task.FromResult(values.Count == 0 ? default! : values.Min()!);
    }
}

public interface IInsertable<T>
{
    IInsertable<T> PageSize(int pageSize);
    Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default);
}

internal class Insertable<T>(SqlSugarClient client, List<T> entities) : IInsertable<T> where T : class, new()
{
    /// <summary>
    /// PageSize is ignored here. In SqlSugar it sets how many rows go into each batch of the
    /// insert, which changes how rows are sent, not which are written.
    /// </summary>
    public IInsertable<T> PageSize(int pageSize) => this;

    public Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default) => Task.FromResult(client.Insert(entities));
}

public interface IUpdateable<T>
{
    IUpdateable<T> SetColumns(string columnName, object? value);
    IUpdateable<T> SetColumnsIF(bool isUpdateColumns, Expression<Func<T, object?>> column, object? value);
    IUpdateable<T> Where(Expression<Func<T, bool>> whereExpression);
    IUpdateable<T> PageSize(int pageSize);
    Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default);
    Task<int> ExecuteCommandWithOptLockAsync(bool isThrowError = false);
}

/// <summary>Either writes whole entities by key, or, once columns are set, those columns on the rows of Where.</summary>
internal class Updateable<T>(SqlSugarClient client, List<T> entities) : IUpdateable<T> where T : class, new()
{
    private readonly List<(string Name, Func<T, object?> Value)> _sets = new();
    private Func<T, bool> _where = _ => true;

    public IUpdateable<T> SetColumns(string columnName, object? value)
    {
        _sets.Add((columnName, _ => value));
        return this;
    }

    public IUpdateable<T> SetColumnsIF(bool isUpdateColumns, Expression<Func<T, object?>> column, object? value)
    {
        var body = column.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : column.Body;
        return isUpdateColumns ? SetColumns(((MemberExpression)body).Member.Name, value) : this;
    }

    /// <summary>The assignments of a member-init expression, each computed from the row it updates.</summary>
    internal IUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        foreach (var binding in ((MemberInitExpression)columns.Body).Bindings.Cast<MemberAssignment>())
        {
            var value = Expression.Lambda<Func<T, object?>>(Expression.Convert(binding.Expression, typeof(object)), columns.Parameters).Compile();
            _sets.Add((binding.Member.Name, value));
        }
        return this;
    }

    public IUpdateable<T> Where(Expression<Func<T, bool>> whereExpression)
    {
        _where = whereExpression.Compile();
        return this;
    }

    /// <summary>
    /// Ignored here as well, whereas SqlSugar splits the update into batches of this size.
    /// </summary>
    public IUpdateable<T> PageSize(int pageSize) => this;

    public Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_sets.Count > 0 ? client.Update(_where, _sets) : client.Update(entities, optLock: false, throwError: false));

    public Task<int> ExecuteCommandWithOptLockAsync(bool isThrowError = false) => Task.FromResult(client.Update(entities, optLock: true, isThrowError));
}

public class StorageableInfo<T> where T : class, new()
{
    private readonly bool _exists;

    internal StorageableInfo(T item, bool exists)
    {
        Item = item;
        _exists = exists;
    }

    public T Item { get; }

    /// <summary>A row with this item's key exists.</summary>
    public bool Any() => _exists;
}

public class StorageableResult<T>
{
    internal StorageableResult(IInsertable<T> asInsertable, IUpdateable<T> asUpdateable)
    {
        AsInsertable = asInsertable;
        AsUpdateable = asUpdateable;
    }

    public IInsertable<T> AsInsertable { get; }
    public IUpdateable<T> AsUpdateable { get; }
}

public interface IStorageable<T> where T : class, new()
{
    IStorageable<T> SplitInsert(Func<StorageableInfo<T>, bool> conditions);
    IStorageable<T> SplitUpdate(Func<StorageableInfo<T>, bool> conditions);
    StorageableResult<T> ToStorage();
}

internal class Storageable<T>(SqlSugarClient client, List<T> items) : IStorageable<T> where T : class, new()
{
    private Func<StorageableInfo<T>, bool> _insert = _ => false, _update = _ => false;

    public IStorageable<T> SplitInsert(Func<StorageableInfo<T>, bool> conditions)
    {
        _insert = conditions;
        return this;
    }

    public IStorageable<T> SplitUpdate(Func<StorageableInfo<T>, bool> conditions)
    {
        _update = conditions;
        return this;
    }

    /// <summary>Each item goes to the first split whose condition it meets.</summary>
    public StorageableResult<T> ToStorage()
    {
        var infos = items.Select(i => new StorageableInfo<T>(i, client.Exists(i))).ToList();
        var inserts = infos.Where(_insert).ToList();
        var updates = infos.Except(inserts).Where(_update).Select(i => i.Item).ToList();
        return new StorageableResult<T>(new Insertable<T>(client, inserts.Select(i => i.Item).ToList()), new Updateable<T>(client, updates));
    }
}

public class SimpleClient<T> where T : class, new()
{
    public SimpleClient(ISqlSugarClient context)
    {
        Context = context;
    }

    public ISqlSugarClient Context { get; set; }

    private SqlSugarClient Client => (SqlSugarClient)Context;

    public ISqlSugarClient AsSugarClient() => Context;

    public ITenant AsTenant() => (ITenant)Context;

    public ISugarQueryable<T> AsQueryable() => Context.Queryable<T>();

    public IUpdateable<T> AsUpdateable() => Context.Updateable(new List<T>());

    public async Task<T> GetByIdAsync(object? id, CancellationToken cancellationToken = default)
        => (await AsQueryable().In(new[] { id }).ToListAsync(cancellationToken)).FirstOrDefault()!;

    public Task<List<T>> GetListAsync(CancellationToken cancellationToken = default) => AsQueryable().ToListAsync(cancellationToken);

    public Task<List<T>> GetListAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default)
        => AsQueryable().Where(whereExpression).ToListAsync(cancellationToken);

    public async Task<T> GetFirstAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default)
        => (await GetListAsync(whereExpression, cancellationToken)).FirstOrDefault()!;

    /// <summary>Null when no row matches; throws when more than one does.</summary>
    public async Task<T> GetSingleAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default)
    {
        var list = await GetListAsync(whereExpression, cancellationToken);
        return list.Count > 1 ? throw new InvalidOperationException($"GetSingle: {list.Count} rows match.") : list.FirstOrDefault()!;
    }

    public async Task<bool> IsAnyAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default)
        => await CountAsync(whereExpression, cancellationToken) > 0;

    public async Task<int> CountAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default)
        => (await GetListAsync(whereExpression, cancellationToken)).Count;

    public Task<List<T>> GetPageListAsync(Expression<Func<T, bool>> whereExpression, PageModel page, CancellationToken cancellationToken = default)
        => GetPageListAsync(whereExpression, page, null, OrderByType.Asc, cancellationToken);

    public async Task<List<T>> GetPageListAsync(Expression<Func<T, bool>> whereExpression, PageModel page, Expression<Func<T, object>>? orderByExpression, OrderByType orderByType = OrderByType.Asc, CancellationToken cancellationToken = default)
    {
        RefAsync<int> total = 0;
        var list = await AsQueryable().Where(whereExpression).OrderByIF(orderByExpression != null, orderByExpression, orderByType)
            .ToPageListAsync(page.PageIndex, page.PageSize, total, cancellationToken);
        page.TotalCount = total;
        return list;
    }

    public async Task<bool> InsertAsync(T insertObj, CancellationToken cancellationToken = default)
        => await Context.Insertable(new List<T> { insertObj }).ExecuteCommandAsync(cancellationToken) > 0;

    public async Task<bool> InsertRangeAsync(T[] insertObjs, CancellationToken cancellationToken = default)
        => await Context.Insertable(insertObjs.ToList()).ExecuteCommandAsync(cancellationToken) > 0;

    public async Task<int> InsertReturnIdentityAsync(T insertObj, CancellationToken cancellationToken = default)
        => (int)await InsertReturnBigIdentityAsync(insertObj, cancellationToken);

    /// <summary>The identity that the insert wrote back into the entity; 0 without an identity column.</summary>
    public async Task<long> InsertReturnBigIdentityAsync(T insertObj, CancellationToken cancellationToken = default)
    {
        await InsertAsync(insertObj, cancellationToken);
        var identity = SqlSugarClient.Mapped(Client.GetEntityInfo(typeof(T))).FirstOrDefault(c => c.IsIdentity);
        return identity == null ? 0 : Convert.ToInt64(identity.PropertyInfo.GetValue(insertObj));
    }

    public async Task<T> InsertReturnEntityAsync(T insertObj, CancellationToken cancellationToken = default)
    {
        await InsertAsync(insertObj, cancellationToken);
        return insertObj;
    }

    /// <summary>By primary key: an update where the row exists, else an insert.</summary>
    public Task<bool> InsertOrUpdateAsync(T data, CancellationToken cancellationToken = default)
        => InsertOrUpdateAsync(new List<T> { data }, cancellationToken);

    public async Task<bool> InsertOrUpdateAsync(List<T> datas, CancellationToken cancellationToken = default)
    {
        var storage = Context.Storageable(datas).SplitInsert(it => !it.Any()).SplitUpdate(it => it.Any()).ToStorage();
        return await storage.AsInsertable.ExecuteCommandAsync(cancellationToken) + await storage.AsUpdateable.ExecuteCommandAsync(cancellationToken) > 0;
    }

    public async Task<bool> UpdateAsync(T updateObj, CancellationToken cancellationToken = default)
        => await Context.Updateable(updateObj).ExecuteCommandAsync(cancellationToken) > 0;

    public Task<bool> UpdateRangeAsync(T[] updateObjs, CancellationToken cancellationToken = default)
        => UpdateRangeAsync(updateObjs.ToList(), cancellationToken);

    public async Task<bool> UpdateRangeAsync(List<T> updateObjs, CancellationToken cancellationToken = default)
        => await Context.Updateable(updateObjs).ExecuteCommandAsync(cancellationToken) > 0;

    public async Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default)
        => await ((Updateable<T>)Context.Updateable(new List<T>())).SetColumns(columns).Where(whereExpression).ExecuteCommandAsync(cancellationToken) > 0;

    public Task<bool> DeleteAsync(T deleteObj, CancellationToken cancellationToken = default)
        => DeleteAsync(new List<T> { deleteObj }, cancellationToken);

    public Task<bool> DeleteAsync(List<T> deleteObjs, CancellationToken cancellationToken = default)
    {
        var key = SqlSugarClient.Key(Client.GetEntityInfo(typeof(T))).PropertyInfo;
        return Task.FromResult(Client.Delete(Client.HasKey<T>(deleteObjs.Select(key.GetValue))) > 0);
    }

    public Task<bool> DeleteAsync(Expression<Func<T, bool>> whereExpression, CancellationToken cancellationToken = default)
        => Task.FromResult(Client.Delete(whereExpression.Compile()) > 0);

    public Task<bool> DeleteByIdAsync(object? id, CancellationToken cancellationToken = default)
        => DeleteByIdsAsync(new[] { id }, cancellationToken);

    public Task<bool> DeleteByIdsAsync(object?[] ids, CancellationToken cancellationToken = default)
        => Task.FromResult(Client.Delete(Client.HasKey<T>(ids)) > 0);
}

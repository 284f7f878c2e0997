/*
 * Declares the per-entity contract that the database services hand out. Reads are filtered by
 * expression predicates and ordered either by key expressions or by column-name strings, and come
 * back whole, capped, skipped or paged. Beside them sit counts, aggregates, and insert, update and
 * delete commands. Many operations come twice: one form takes autoSave and returns the entity or a
 * plain Task, the other returns bool. The type of the second argument decides at compile time
 * which form a call reaches. The keyed interface adds TKey-typed lookups and deletes beside the
 * object-typed ones.
 */
using System.Linq.Expressions;
using Dalrafen.Abp.ORMCore.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Linq;

namespace Dalrafen.Abp.ORMCore.DbRepositories;

/// <summary>
/// Repository of one entity type straight on the database: each write runs at once, autoSave has no effect,
/// and soft delete, deletion audit and concurrency stamp follow the interfaces that the entity implements.
/// Disposing it disposes the database services it came from.
/// </summary>
public interface IDbRepository<TEntity> : IDisposable where TEntity : class, IEntity, new()
{
    /// <summary>
    /// ABP's executer for running an IQueryable asynchronously, with operations such as
    /// ToListAsync, CountAsync and FirstOrDefaultAsync.
    /// </summary>
    IAsyncQueryableExecuter AsyncExecuter { get; }

    bool? IsChangeTrackingEnabled { get; }

    /// <summary>
    /// Returns the same Dictionary&lt;string, bool&gt; shape that the orderBySortDictionary
    /// overloads take. A sorting string can therefore be converted once and then passed to
    /// GetPageListAsync, GetListAsync or GetSkipListAsync.
    /// </summary>
    Dictionary<string, bool> ConvertSortingToDictionary(string sorting);

    /// <summary>
    /// Every GetPageListAsync form applies whereExpression and returns one page inside a
    /// PageListModel whose TotalCount is a long. The forms differ only in ordering: none here, then
    /// one key expression with a direction flag, a dictionary of key expressions, one column name
    /// with a direction flag, or a dictionary of column names.
    /// </summary>
    Task<PageListModel<TEntity>> GetPageListAsync(Expression<Func<TEntity, bool>> whereExpression, int pageIndex, int pageSize, CancellationToken cancellationToken = default);

    Task<PageListModel<TEntity>> GetPageListAsync(Expression<Func<TEntity, bool>> whereExpression, int pageIndex, int pageSize, Expression<Func<TEntity, object>> orderByExpression, bool orderByDesc = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Expression does not override Equals, so these dictionary keys compare by reference. Writing
    /// the same lambda twice gives two entries rather than a duplicate-key error.
    /// </summary>
    Task<PageListModel<TEntity>> GetPageListAsync(Expression<Func<TEntity, bool>> whereExpression, int pageIndex, int pageSize, Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary, CancellationToken cancellationToken = default);

    Task<PageListModel<TEntity>> GetPageListAsync(Expression<Func<TEntity, bool>> whereExpression, int pageIndex, int pageSize, string sortColumn, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<PageListModel<TEntity>> GetPageListAsync(Expression<Func<TEntity, bool>> whereExpression, int pageIndex, int pageSize, Dictionary<string, bool> orderBySortDictionary, CancellationToken cancellationToken = default);

    /// <summary>
    /// includeDetails defaults to false for list reads and to true for FindAsync and GetAsync. Only
    /// these two GetListAsync forms, GetPagedListAsync and the single-entity reads take it at all.
    /// </summary>
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// A lambda whose body is bool, such as x =&gt; x.IsDeleted, binds to a whereExpression form
    /// instead, because C# prefers the delegate whose return type matches exactly. GetListAsync(x
    /// =&gt; x.IsDeleted, true) even reaches the predicate form above, with true taken as
    /// includeDetails. Write x =&gt; (object)x.IsDeleted to order by such a property.
    /// </summary>
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, object>> orderByExpression, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>> orderByExpression, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> whereExpression, Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(string orderBySort, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Dictionary<string, bool> orderBySortDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> whereExpression, string orderBySort, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, bool> orderBySortDictionary, CancellationToken cancellationToken = default);

    /// <summary>
    /// Passing a CancellationToken as the second argument reaches the FindAsync form without
    /// includeDetails. Passing a bool reaches this one.
    /// </summary>
    Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> whereExpression, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> whereExpression, bool includeDetails = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// A key of the keyed interface's TKey type reaches its FindByIdAsync(TKey) instead. Keys of
    /// any other type arrive here boxed as object.
    /// </summary>
    Task<TEntity> FindByIdAsync(object id, CancellationToken cancellationToken = default);

    Task<TEntity> GetByIdAsync(object id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes come in two shapes: this plain Task form with autoSave, and a same-named form
    /// returning Task&lt;bool&gt;. With a CancellationToken as the second positional argument the
    /// bool form is chosen; with true or false there, this one is.
    /// </summary>
    Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default);

    Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

    Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(TEntity deleteObj, CancellationToken cancellationToken = default);

    Task<bool> DeleteListAsync(IEnumerable<TEntity> deleteObjs, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    Task<bool> DeleteByIdAsync(object id, CancellationToken cancellationToken = default);

    Task<bool> DeleteByIdsAsync(IEnumerable<object> ids, CancellationToken cancellationToken = default);

    Task<bool> DeleteRealAsync(TEntity deleteObj, CancellationToken cancellationToken = default);

    Task<bool> DeleteRealListAsync(IEnumerable<TEntity> deleteObjs, CancellationToken cancellationToken = default);

    Task<bool> DeleteRealAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    Task<bool> DeleteRealByIdAsync(object id, CancellationToken cancellationToken = default);

    Task<bool> DeleteRealByIdsAsync(IEnumerable<object> ids, CancellationToken cancellationToken = default);

    Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    Task<bool> AnyAsync(CancellationToken cancellationToken = default);

    Task<bool> AnyAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both expressions have the same type, so the compiler cannot catch them being passed in
    /// swapped order. Naming the arguments at the call avoids that.
    /// </summary>
    Task<bool> AllAsync(Expression<Func<TEntity, bool>> withExpression, CancellationToken cancellationToken = default);

    Task<bool> AllAsync(Expression<Func<TEntity, bool>> withExpression, Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    Task<int> BulkInsertAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);

    Task<int> BulkUpdateAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);

    Task<(bool, int, int)> BulkInsertOrUpdateAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a row offset and a row count, not the 1-based page index of GetPageListAsync, and
    /// returns a plain list without a total.
    /// </summary>
    Task<List<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string sorting, bool includeDetails = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, Expression<Func<TEntity, object>> orderByExpression, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>> orderByExpression, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, Expression<Func<TEntity, bool>> whereExpression, Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary, CancellationToken cancellationToken = default);

    /// <summary>
    /// The GetSkipListAsync forms pass over skipCount rows of the ordering before taking count
    /// rows. skipCount 20 with count 10 names the same rows as page 3 of size 10 in
    /// GetPageListAsync, whose pages count from 1.
    /// </summary>
    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, Expression<Func<TEntity, object>> orderByExpression, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>> orderByExpression, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, Expression<Func<TEntity, bool>> whereExpression, Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, string orderBySort, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, Dictionary<string, bool> orderBySortDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, Expression<Func<TEntity, bool>> whereExpression, string orderBySort, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(int count, Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, bool> orderBySortDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, string orderBySort, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, Dictionary<string, bool> orderBySortDictionary, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, Expression<Func<TEntity, bool>> whereExpression, string orderBySort, bool orderByDesc = false, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetSkipListAsync(int skipCount, int count, Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, bool> orderBySortDictionary, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same split as the deletes. With autoSave or no second argument the call returns the entity.
    /// With a CancellationToken second it returns Task&lt;bool&gt;, the form the example host uses.
    /// </summary>
    Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

    Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

    Task<bool> InsertAsync(TEntity insertObj, CancellationToken cancellationToken = default);

    Task<bool> InsertListAsync(IEnumerable<TEntity> insertObjs, CancellationToken cancellationToken = default);

    Task<bool> InsertOrUpdateAsync(TEntity data, CancellationToken cancellationToken = default);

    Task<bool> InsertOrUpdateListAsync(IEnumerable<TEntity> datas, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives the identity as an int. For identity values above 2,147,483,647 only the long form can
    /// carry them.
    /// </summary>
    Task<int> InsertReturnIdentityAsync(TEntity insertObj, CancellationToken cancellationToken = default);

    Task<long> InsertReturnBigIdentityAsync(TEntity insertObj, CancellationToken cancellationToken = default);

    Task<TEntity> InsertReturnEntityAsync(TEntity insertObj, CancellationToken cancellationToken = default);

    Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

    Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

    Task<bool> UpdateAsync(TEntity updateObj, CancellationToken cancellationToken = default);

    Task<bool> UpdateListAsync(IEnumerable<TEntity> updateObjs, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a TEntity-to-TEntity expression plus whereExpression, so the update can be aimed at
    /// rows without first loading an entity.
    /// </summary>
    Task<bool> UpdateAsync(Expression<Func<TEntity, TEntity>> columns, Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// CountAsync returns int, so past 2,147,483,647 rows only GetCountAsync and LongCountAsync,
    /// which return long, can report the number.
    /// </summary>
    Task<long> GetCountAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    Task<long> LongCountAsync(CancellationToken cancellationToken = default);

    Task<long> LongCountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// Nullable&lt;T&gt; implements none of these interfaces, so a key of type int? or decimal?
    /// does not compile. Write x =&gt; x.Price ?? 0 for such a column instead. No aggregate form
    /// omits whereExpression, so pass x =&gt; true to cover all rows.
    /// </summary>
    Task<TSumKey> SumAsync<TSumKey>(Expression<Func<TEntity, TSumKey>> keyExpression, Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default) where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>;

    /// <summary>
    /// The average comes back as TSumKey, so averaging an int column yields an int rather than a
    /// fractional value.
    /// </summary>
    Task<TSumKey> AverageAsync<TSumKey>(Expression<Func<TEntity, TSumKey>> keyExpression, Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default) where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>;

    Task<TSumKey> MaxAsync<TSumKey>(Expression<Func<TEntity, TSumKey>> keyExpression, Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default) where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>;

    Task<TSumKey> MinAsync<TSumKey>(Expression<Func<TEntity, TSumKey>> keyExpression, Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default) where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>;
}

/// <summary>
/// Repository of an entity type with a key of type <typeparamref name="TKey"/>.
/// </summary>
public interface IDbRepository<TEntity, TKey> : IDbRepository<TEntity> where TEntity : class, IEntity<TKey>, new()
{
    /// <summary>
    /// When a TKey-typed argument makes one of these methods applicable, C# drops the same-named
    /// base-interface methods from overload resolution. The object-id forms then never compete.
    /// </summary>
    Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);

    Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default);

    Task<bool> DeleteByIdAsync(TKey id, CancellationToken cancellationToken = default);

    Task<bool> DeleteByIdsAsync(IEnumerable<TKey> ids, CancellationToken cancellationToken = default);

    Task<bool> DeleteRealByIdAsync(TKey id, CancellationToken cancellationToken = default);

    Task<bool> DeleteRealByIdsAsync(IEnumerable<TKey> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// No keyed FindAsync or GetAsync takes (id, token). FindAsync(id, token) therefore does not
    /// compile. Use FindAsync(id, cancellationToken: token) or FindByIdAsync(id, token).
    /// </summary>
    Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<TEntity> FindByIdAsync(TKey id, CancellationToken cancellationToken = default);

    Task<TEntity> GetByIdAsync(TKey id, CancellationToken cancellationToken = default);
}

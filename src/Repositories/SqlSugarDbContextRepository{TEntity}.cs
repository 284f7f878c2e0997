/*
 * Provides generic data access for one entity type on top of SqlSugar, with every operation
 * running through a SimpleClient that is built lazily from the client of the injected
 * ISqlSugarDbServices. The ABP-style members that take includeDetails or autoSave forward to
 * SqlSugar-oriented overloads, which add the filtering, ordering, skipping, taking and paging
 * chains. Deletes become updates that set IsDeleted, and when the entity supports them also the
 * deletion time and deleter id, if the entity implements ISoftDelete; the DeleteReal members
 * always remove rows physically. Updates of entities with a concurrency stamp go through
 * SqlSugar's optimistic lock, and BulkInsertOrUpdateAsync wraps its insert and update in the
 * transaction that the services object controls.
 */
using System.Linq.Expressions;
using SqlSugar;
using System.Reflection;
using Dalrafen.Abp.ORMCore.Data;
using Dalrafen.Abp.ORMCore.DbRepositories;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Dalrafen.Abp.SqlSugarCore.Repositories;

/// <summary>
/// 上下文直接仓储
/// </summary>
/// <typeparam name="TEntity"></typeparam>
public class SqlSugarDbContextRepository<TEntity> : IDbRepository<TEntity>, IDisposable, IUnitOfWorkEnabled where TEntity : class, IEntity, new()
{
    /// <summary>
    /// The single source of the SqlSugar client, current user, clock and transaction calls used by
    /// every member. The cached simpleClient is built from its client on first use, so replacing
    /// this property after that point does not change which client later queries use.
    /// </summary>
    protected ISqlSugarDbServices DbContext { get; set; }

    /// <summary>
    /// DbClient
    /// </summary>
    protected ISqlSugarClient DbClient => DbContext.SqlSugarClient;
    protected virtual ICurrentTenant CurrentTenant => DbContext.CurrentTenant;

    /// <summary>
    /// Read only to fill DeleterId during soft deletes. Callers use ?.Id, so a null user service
    /// gives a null deleter id instead of an exception.
    /// </summary>
    protected virtual ICurrentUser CurrentUserService => DbContext.CurrentUserService;


    /// <summary>
    /// Only stores the services object. No SimpleClient exists until the first data call reaches
    /// GetDbSimpleClient.
    /// </summary>
    public SqlSugarDbContextRepository(ISqlSugarDbServices dbContext)
    {
        DbContext = dbContext;

    }

    /// <summary>
    /// Cached SimpleClient shared by all members of this instance. It is null before the first
    /// GetDbSimpleClient call and again after Dispose.
    /// </summary>
    SimpleClient<TEntity> simpleClient = null;
    /// <summary>
    /// Creates the SimpleClient at most once per instance, using double-checked locking. The first
    /// caller builds it inside the lock and later callers return the cached value without locking.
    /// Every query, insert, update and delete in this class starts here.
    /// </summary>
    public virtual SimpleClient<TEntity> GetDbSimpleClient()
    {
        if (simpleClient == null)
        {
            lock (this)
            {
                // Checked a second time inside the lock because another thread may have created
                // the client while this one waited. Without this check, two SimpleClient instances
                // could be built and one of them would be overwritten.
                if (simpleClient == null)
                {
                    simpleClient = new SimpleClient<TEntity>(DbClient);
                }
            }
        }
        return simpleClient;
    }


    public IAsyncQueryableExecuter AsyncExecuter { get; } = null!;

    /// <summary>
    /// 跟踪必要的拦截器需要底层有DbSet，故此方法废弃
    /// </summary>
    public bool? IsChangeTrackingEnabled => false;

    #region 上下文操作
    /// <summary>
    /// 释放上下文
    /// </summary>
    public virtual void Dispose()
    {
        // Takes the same lock as GetDbSimpleClient so disposal cannot interleave with a thread
        // that is creating the client.
        lock (this)
        {
            DbContext.Dispose();
            // Clearing the cache means any call after Dispose builds a fresh SimpleClient from
            // DbClient and does not reuse the old one.
            simpleClient = null;
        }
    }
    #endregion


    #region 排序
    /// <summary>
    ///【排序转换】ConvertSortingToDictionary
    /// </summary>
    /// <param name="sorting"></param>
    /// <returns>返回值含义：Key：需要排序的字段，Value：true倒序排序，false正序排序</returns>
    public virtual Dictionary<string, bool> ConvertSortingToDictionary(string sorting)
    {
        // Null, empty or blank input returns an empty dictionary, which callers pass on to the
        // ordering step with no sort entries.
        if (string.IsNullOrWhiteSpace(sorting))
        {
            return new Dictionary<string, bool>();
        }
        var dicResult = new Dictionary<string, bool>();
        // Property names are lower-cased so that a sort field matches regardless of the caller's
        // casing, for example "NAME" matches a property called Name.
        var properties =
            typeof(TEntity).GetProperties().Select(x => x.Name.ToLower());
        // Each comma-separated part is one sort clause. Empty parts produced by ",," or by a
        // trailing comma are skipped by the whitespace check below.
        var sortingParts =
            sorting.Split(
                ",");
        foreach (var sortingPart in sortingParts)
        {
            if (string.IsNullOrWhiteSpace(sortingPart))
            {
                continue;
            }
            var sortingPartTrimmed = sortingPart.Trim();
            // Splits on single spaces, so "Name  desc" gives the words Name, "" and desc. The
            // direction is taken from the last word, so the empty entry in the middle does no
            // harm.
            var sortingPartWords = sortingPartTrimmed
                .Split(
                    ' ');
            // The first word is the field name. It is trimmed but its casing is kept as the caller
            // wrote it.
            var propertyName = sortingPartWords[0].Trim();
            // Fields that are not properties of TEntity are dropped silently, so a bad sort name
            // changes the result order but causes no error.
            if (!properties.Contains(propertyName.ToLower()))
            {
                continue;
            }
            // Worked example with input "Name desc, age": "Name desc" stores Name=true
            // (descending). "age" has only one word, so its last word is "age", which is not
            // "desc", and it stores age=false (ascending). A repeated field keeps the direction of
            // its last occurrence.
            dicResult[propertyName] = sortingPartWords[^1].Trim().ToLower() == "desc";
        }
        return dicResult;
    }
    #endregion

    #region 连表请求：废弃
    /// <summary>
    /// WithDetailsAsync
    /// </summary>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    [Obsolete("不支持WithDetailsAsync方法")]
    public async Task<IQueryable<TEntity>> WithDetailsAsync()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// WithDetailsAsync
    /// </summary>
    /// <param name="propertySelectors"></param>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    [Obsolete("不支持WithDetailsAsync方法")]
    public async Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// GetQueryableAsync
    /// </summary>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    [Obsolete("不支持GetQueryableAsync方法")]
    public Task<IQueryable<TEntity>> GetQueryableAsync()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// WithDetails
    /// </summary>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    [Obsolete("不支持WithDetails方法")]
    public IQueryable<TEntity> WithDetails()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// WithDetails
    /// </summary>
    /// <param name="propertySelectors"></param>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    [Obsolete("不支持WithDetails方法")]
    public IQueryable<TEntity> WithDetails(params Expression<Func<TEntity, object>>[] propertySelectors)
    {
        throw new NotImplementedException();
    }
    #endregion

    #region 拓展，非标准化接口
    /// <summary>
    /// AsTenant
    /// </summary>
    /// <returns></returns>
    public virtual ITenant AsTenant()
    {
        return GetDbSimpleClient().AsTenant();
    }

    /// <summary>
    /// GetPageListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<PageListModel<TEntity>> GetPageListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        // SimpleClient's paging call writes the total number of matching rows back into this
        // PageModel, so the same object is read again after the query.
        var pageInfo = new PageModel()
        {
            PageIndex = pageIndex,
            PageSize = pageSize
        };
        // Runs the filtered page query. PageIndex is 1-based in SqlSugar paging, so page 2 with
        // size 10 returns matches 11 to 20.
        var result = await GetDbSimpleClient().GetPageListAsync(whereExpression, pageInfo, cancellationToken);
        // TotalCount counts every row that matches the filter, not only the rows on this page, so
        // callers can compute the number of pages.
        return new PageListModel<TEntity>(pageInfo.TotalCount, result, pageIndex, pageSize);
    }

    /// <summary>
    /// GetPageListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="orderByExpression"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<PageListModel<TEntity>> GetPageListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        int pageIndex,
        int pageSize,
        Expression<Func<TEntity, object>> orderByExpression,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        var pageInfo = new PageModel()
        {
            PageIndex = pageIndex,
            PageSize = pageSize
        };
        // The boolean is mapped to SqlSugar's OrderByType, where false means ascending and true
        // means descending.
        var result = await GetDbSimpleClient()
            .GetPageListAsync(whereExpression, pageInfo, orderByExpression, orderByDesc ? OrderByType.Desc : OrderByType.Asc, cancellationToken);
        return new PageListModel<TEntity>(pageInfo.TotalCount, result, pageIndex, pageSize);
    }

    /// <summary>
    /// GetPageListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="orderByExpressionDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<PageListModel<TEntity>> GetPageListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        int pageIndex,
        int pageSize,
        Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary,
        CancellationToken cancellationToken = default)
    {
        // RefAsync lets the async paging call hand back the total row count. The paging call fills
        // it, and it is then passed to PageListModel as an int.
        RefAsync<int> count = 0;
        // Filters first, then orders by the expression/direction pairs in the dictionary, then
        // cuts out the requested 1-based page while counting all matches into count.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .Where(whereExpression)
            .OrderByIF(orderByExpressionDictionary)
            .ToPageListAsync(pageIndex, pageSize, count, cancellationToken);
        return new PageListModel<TEntity>(count, result, pageIndex, pageSize);
    }

    /// <summary>
    /// GetPageListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="sortColumn"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<PageListModel<TEntity>> GetPageListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        int pageIndex,
        int pageSize,
        string sortColumn,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        RefAsync<int> count = 0;
        // The property-name sort is applied only when sortColumn has text. A blank value leaves
        // the rows in whatever order the database returns.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .Where(whereExpression)
            .OrderByPropertyNameIF(!string.IsNullOrWhiteSpace(sortColumn), sortColumn, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .ToPageListAsync(pageIndex, pageSize, count, cancellationToken);
        return new PageListModel<TEntity>(count, result, pageIndex, pageSize);
    }

    /// <summary>
    /// GetPageListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="orderBySortDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<PageListModel<TEntity>> GetPageListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        int pageIndex,
        int pageSize,
        Dictionary<string, bool> orderBySortDictionary,
        CancellationToken cancellationToken = default)
    {
        RefAsync<int> count = 0;
        // Same as the expression-dictionary overload, except that the keys are property names.
        // This lets the output of ConvertSortingToDictionary be passed straight in.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .Where(whereExpression)
            .OrderByIF(orderBySortDictionary)
            .ToPageListAsync(pageIndex, pageSize, count, cancellationToken);
        return new PageListModel<TEntity>(count, result, pageIndex, pageSize);
    }

    /// <summary>
    ///  ※ GetListAsync
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="includeDetails"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<List<TEntity>> GetListAsync(
        Expression<Func<TEntity, bool>> predicate,
        bool includeDetails = false,
        CancellationToken cancellationToken = default)
    {
        // The arguments match the overload that takes a predicate and a token, so the call runs a
        // filtered list query with no ordering.
        return await GetListAsync(predicate, cancellationToken);
    }

    /// <summary>
    /// ※ GetListAsync
    /// </summary>
    /// <param name="includeDetails"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<List<TEntity>> GetListAsync(
       bool includeDetails = false,
       CancellationToken cancellationToken = default)
    {
        // Resolves to the overload that takes only a cancellation token, which returns every row
        // of the entity's table.
        return await GetListAsync(cancellationToken);
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(CancellationToken cancellationToken = default)
    {
        // Reads the whole table through SimpleClient with no filter, ordering or limit.
        return await GetDbSimpleClient().GetListAsync(cancellationToken);
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
    {
        // Returns every row matching the predicate, in database order.
        return await GetDbSimpleClient().GetListAsync(whereExpression, cancellationToken);
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="orderByExpression"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
       Expression<Func<TEntity, object>> orderByExpression,
       bool orderByDesc = false,
       CancellationToken cancellationToken = default)
    {
        // Ordering is added only when an expression is given. A null orderByExpression returns all
        // rows unsorted instead of failing.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpression != null, orderByExpression, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="orderByExpressionDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary,
        CancellationToken cancellationToken = default)
    {
        // Orders all rows by each expression in the dictionary, with the bool value giving the
        // direction of that entry.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpressionDictionary)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="orderByExpression"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
       Expression<Func<TEntity, bool>> whereExpression,
       Expression<Func<TEntity, object>> orderByExpression,
       bool orderByDesc = false,
       CancellationToken cancellationToken = default)
    {
        // Combines the optional single-expression ordering with a filter. No limit is applied, so
        // every matching row is loaded.
        var result = await GetDbSimpleClient()
          .Context.Queryable<TEntity>()
          .OrderByIF(orderByExpression != null, orderByExpression, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
          .Where(whereExpression)
          .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="orderByExpressionDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary,
        CancellationToken cancellationToken = default)
    {
        // Filters with the predicate and orders by the dictionary entries. Every matching row is
        // returned.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpressionDictionary)
            .Where(whereExpression)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="orderBySort"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        string orderBySort,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // orderBySort is a property name, not a column expression. A blank name skips ordering
        // entirely.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByPropertyNameIF(!string.IsNullOrWhiteSpace(orderBySort), orderBySort, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="orderBySortDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        Dictionary<string, bool> orderBySortDictionary,
        CancellationToken cancellationToken = default)
    {
        // Orders by property-name keys, following the convention of ConvertSortingToDictionary
        // where the value true means descending.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderBySortDictionary)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="orderBySort"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        string orderBySort,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Filters, then sorts by the named property when one is given. Every matching row is
        // returned.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByPropertyNameIF(!string.IsNullOrWhiteSpace(orderBySort), orderBySort, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .Where(whereExpression)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="orderBySortDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        Dictionary<string, bool> orderBySortDictionary,
        CancellationToken cancellationToken = default)
    {
        // Filters, then sorts by the name/direction pairs. Every matching row is returned.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderBySortDictionary)
            .Where(whereExpression)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// ※ FindAsync：部分实现
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="includeDetails"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> FindAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        bool includeDetails = true,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the first-match lookup, which returns null when nothing matches.
        return await FindAsync(whereExpression, cancellationToken);
    }

    /// <summary>
    /// ※ GetAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="includeDetails"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> GetAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        bool includeDetails = true,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the single-row lookup taking a predicate and token.
        return await GetAsync(whereExpression, cancellationToken);
    }
    #endregion

    #region SqlSugar针对主键的特色处理
    /// <summary>
    /// FindByIdAsync
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> FindByIdAsync(object id, CancellationToken cancellationToken = default)
    {
        // Returns null when no row has this primary key. The null-forgiving operator only hides
        // that from the compiler.
        var result = await GetDbSimpleClient().GetByIdAsync(id, cancellationToken);
        return result!;
    }

    /// <summary>
    /// GetByIdAsync
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> GetByIdAsync(object id, CancellationToken cancellationToken = default)
    {
        var result = await GetDbSimpleClient().GetByIdAsync(id, cancellationToken);
        // A missing row raises ABP's EntityNotFoundException carrying the entity type and id,
        // unlike FindByIdAsync, which returns null.
        return result ?? throw new EntityNotFoundException(typeof(TEntity), id);
    }
    #endregion

    #region 清理
    /// <summary>
    /// ※ DeleteAsync
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="autoSave"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task DeleteAsync(
        Expression<Func<TEntity, bool>> predicate,
        bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        // Goes to the predicate-based delete, so soft deletion applies when TEntity implements
        // ISoftDelete.
        await DeleteAsync(predicate, cancellationToken);
    }

    /// <summary>
    /// ※ DeleteAsync
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="autoSave"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task DeleteAsync(
        TEntity entity,
        bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        // Goes to the entity-based delete, which becomes an update for soft-deletable instances.
        await DeleteAsync(entity, cancellationToken);
    }

    /// <summary>
    /// ※ DeleteDirectAsync
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task DeleteDirectAsync(
        Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        // Always removes rows physically, even for soft-deletable entities.
        await DeleteRealAsync(predicate, cancellationToken);
    }

    /// <summary>
    /// DeleteManyAsync
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="autoSave"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task DeleteManyAsync(
        IEnumerable<TEntity> entities,
        bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        // Goes to DeleteListAsync, which soft-deletes when TEntity implements ISoftDelete and
        // hard-deletes otherwise.
        await DeleteListAsync(entities, cancellationToken);
    }

    /// <summary>
    /// DeleteAsync
    /// </summary>
    /// <param name="deleteObj"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteAsync(TEntity deleteObj, CancellationToken cancellationToken = default)
    {
        // The test is made on the runtime instance. The list, predicate and id deletes below test
        // the generic type instead.
        if (deleteObj is ISoftDelete)
        {
            ObjectHelper.TrySetProperty(deleteObj.As<ISoftDelete>(), x => x.IsDeleted, () => true);
            // IDeletionAuditedObject is checked before IHasDeletionTime because in ABP the audited
            // interface extends the time-only one. Reversing the order would skip setting
            // DeleterId.
            if (typeof(IDeletionAuditedObject).IsAssignableFrom(typeof(TEntity)))
            {
                // The values are written through ObjectHelper.TrySetProperty instead of plain
                // assignment, because these interface properties are reached only through the
                // interface expression. The clock value is taken when the setter runs.
                ObjectHelper.TrySetProperty(deleteObj.As<IDeletionAuditedObject>(), x => x.DeletionTime, () => DbContext.Clock.Now);
                ObjectHelper.TrySetProperty(deleteObj.As<IDeletionAuditedObject>(), x => x.DeleterId, () => CurrentUserService?.Id);
            }
            else if (typeof(IHasDeletionTime).IsAssignableFrom(typeof(TEntity)))
            {
                ObjectHelper.TrySetProperty(deleteObj.As<IHasDeletionTime>(), x => x.DeletionTime, () => DbContext.Clock.Now);
            }
            // The soft delete is saved as a full update of the entity's row. The boolean comes
            // from SimpleClient's update.
            return await GetDbSimpleClient().UpdateAsync(deleteObj, cancellationToken);
        }
        else
        {
            // Entities that are not soft-deletable are removed from the table.
            return await GetDbSimpleClient().DeleteAsync(deleteObj, cancellationToken);
        }
    }

    /// <summary>
    /// DeleteListAsync
    /// </summary>
    /// <param name="deleteObjs"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteListAsync(IEnumerable<TEntity> deleteObjs, CancellationToken cancellationToken = default)
    {
        // The branch is chosen once from TEntity rather than per item, so all items in the list
        // are handled the same way.
        if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
        {
            if (typeof(IDeletionAuditedObject).IsAssignableFrom(typeof(TEntity)))
            {
                // The current user id is read once and shared by every item, while the clock below
                // is read separately for each item.
                var userServiceId = CurrentUserService?.Id;
                foreach (var item in deleteObjs)
                {
                    ObjectHelper.TrySetProperty(item.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                    ObjectHelper.TrySetProperty(item.As<IDeletionAuditedObject>(), x => x.DeletionTime, () => DbContext.Clock.Now);
                    ObjectHelper.TrySetProperty(item.As<IDeletionAuditedObject>(), x => x.DeleterId, () => userServiceId);
                }
            }
            else if (typeof(IHasDeletionTime).IsAssignableFrom(typeof(TEntity)))
            {
                foreach (var item in deleteObjs)
                {
                    ObjectHelper.TrySetProperty(item.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                    ObjectHelper.TrySetProperty(item.As<IHasDeletionTime>(), x => x.DeletionTime, () => DbContext.Clock.Now);
                }
            }
            else
            {
                foreach (var item in deleteObjs) ObjectHelper.TrySetProperty(item.As<ISoftDelete>(), x => x.IsDeleted, () => true);
            }
            // deleteObjs is enumerated once to set the flags and again here by ToArray, so a lazy
            // sequence must yield the same instances both times or the changes are lost.
            return await GetDbSimpleClient().UpdateRangeAsync(deleteObjs.ToArray(), cancellationToken);
        }
        // Hard delete of the whole list in one SimpleClient call.
        return await GetDbSimpleClient().DeleteAsync(deleteObjs.ToList(), cancellationToken);
    }

    /// <summary>
    /// DeleteAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
    {
        // Soft deletion by predicate runs as one UPDATE statement over all matching rows, without
        // loading any entities.
        if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
        {
            int result = await GetDbSimpleClient()
                .AsUpdateable()
                .SetColumns(nameof(ISoftDelete.IsDeleted), true)
                .SetColumnsIF(typeof(IHasDeletionTime).IsAssignableFrom(typeof(TEntity)), e => ((IHasDeletionTime)e).DeletionTime, DbContext.Clock.Now)
                .SetColumnsIF(typeof(IDeletionAuditedObject).IsAssignableFrom(typeof(TEntity)), e => ((IDeletionAuditedObject)e).DeleterId, CurrentUserService?.Id)
                .Where(whereExpression)
                .ExecuteCommandAsync(cancellationToken);
            // Returns true when at least one row was flagged. If nothing matched, the result is
            // false and no error is raised.
            return result > 0;
        }
        else
        {
            // Physical delete of every row matching the predicate.
            return await GetDbSimpleClient().DeleteAsync(whereExpression, cancellationToken);
        }
    }

    /// <summary>
    /// DeleteByIdAsync
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteByIdAsync(object id, CancellationToken cancellationToken = default)
    {
        // Soft deletion by id loads the entity first, so its flags can be set and saved through
        // the normal update path.
        if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
        {
            var entity = await FindByIdAsync(id);
            // An unknown id gives false and no exception.
            if (entity == null)
                return false;
            else
            {
                // The same audited-then-time-only order as in the other deletes, so DeleterId is
                // filled for fully audited entities.
                if (typeof(IDeletionAuditedObject).IsAssignableFrom(typeof(TEntity)))
                {
                    var userServiceId = CurrentUserService?.Id;
                    ObjectHelper.TrySetProperty(entity.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                    ObjectHelper.TrySetProperty(entity.As<IDeletionAuditedObject>(), x => x.DeletionTime, () => DbContext.Clock.Now);
                    ObjectHelper.TrySetProperty(entity.As<IDeletionAuditedObject>(), x => x.DeleterId, () => userServiceId);
                }
                else if (typeof(IHasDeletionTime).IsAssignableFrom(typeof(TEntity)))
                {
                    ObjectHelper.TrySetProperty(entity.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                    ObjectHelper.TrySetProperty(entity.As<IHasDeletionTime>(), x => x.DeletionTime, () => DbContext.Clock.Now);
                }
                else
                {
                    ObjectHelper.TrySetProperty(entity.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                }
                // Uses the bool-returning UpdateAsync, so entities with a concurrency stamp are
                // saved under the optimistic lock and a stale stamp throws
                // AbpDbConcurrencyException.
                return await UpdateAsync(entity, cancellationToken);
            }
        }

        // Reached only when TEntity is not soft-deletable. The row is removed by primary key.
        return await GetDbSimpleClient().DeleteByIdAsync(id,cancellationToken);
    }

    /// <summary>
    /// DeleteByIdsAsync
    /// </summary>
    /// <param name="ids"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteByIdsAsync(IEnumerable<object> ids, CancellationToken cancellationToken = default)
    {
        if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
        {
            var sClient = GetDbSimpleClient();
            // Loads every entity whose primary key is in ids. Ids that are not found are simply
            // absent from the list.
            var entities = await sClient.AsQueryable().In(ids).ToListAsync();
            // If none of the ids exists, the method returns false without issuing an update.
            if (entities == null || !entities.Any())
            {
                return false;
            }
            if (typeof(IDeletionAuditedObject).IsAssignableFrom(typeof(TEntity)))
            {
                var userServiceId = CurrentUserService?.Id;
                entities.ForEach(entity =>
                {
                    ObjectHelper.TrySetProperty(entity.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                    ObjectHelper.TrySetProperty(entity.As<IDeletionAuditedObject>(), x => x.DeletionTime, () => DbContext.Clock.Now);
                    ObjectHelper.TrySetProperty(entity.As<IDeletionAuditedObject>(), x => x.DeleterId, () => userServiceId);
                });
            }
            else if (typeof(IHasDeletionTime).IsAssignableFrom(typeof(TEntity)))
            {
                entities.ForEach(entity =>
                {
                    ObjectHelper.TrySetProperty(entity.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                    ObjectHelper.TrySetProperty(entity.As<IHasDeletionTime>(), x => x.DeletionTime, () => DbContext.Clock.Now);
                });
            }
            else
            {
                entities.ForEach(entity =>
                {
                    ObjectHelper.TrySetProperty(entity.As<ISoftDelete>(), x => x.IsDeleted, () => true);
                });
            }
            // Saves all flagged entities through UpdateListAsync, which uses a plain range update
            // with no concurrency-stamp check.
            return await UpdateListAsync(entities, cancellationToken);
        }
        else
        {
            // Hard delete of all given primary keys in one call.
            return await GetDbSimpleClient().DeleteByIdsAsync(ids.ToArray(),cancellationToken);
        }
    }

    /// <summary>
    /// DeleteRealAsync
    /// </summary>
    /// <param name="deleteObj"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteRealAsync(TEntity deleteObj, CancellationToken cancellationToken = default)
    {
        // Always a physical delete of this entity's row, whatever interfaces the entity
        // implements.
        return await GetDbSimpleClient().DeleteAsync(deleteObj, cancellationToken);
    }

    /// <summary>
    /// DeleteRealListAsync
    /// </summary>
    /// <param name="deleteObjs"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteRealListAsync(IEnumerable<TEntity> deleteObjs, CancellationToken cancellationToken = default)
    {
        // The sequence is materialized once with ToList and then deleted in one call.
        return await GetDbSimpleClient().DeleteAsync(deleteObjs.ToList(), cancellationToken);
    }

    /// <summary>
    /// DeleteRealAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteRealAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
    {
        // Physical delete of every row matching the predicate, bypassing soft deletion.
        return await GetDbSimpleClient().DeleteAsync(whereExpression, cancellationToken);
    }

    /// <summary>
    /// DeleteRealByIdAsync
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteRealByIdAsync(object id, CancellationToken cancellationToken = default)
    {
        // Physical delete by primary key. The result tells whether the delete succeeded.
        return await GetDbSimpleClient().DeleteByIdAsync(id, cancellationToken);
    }

    /// <summary>
    /// DeleteRealByIdsAsync
    /// </summary>
    /// <param name="ids"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> DeleteRealByIdsAsync(IEnumerable<object> ids, CancellationToken cancellationToken = default)
    {
        // Physical delete of all the given primary keys in one call.
        return await GetDbSimpleClient().DeleteByIdsAsync(ids.ToArray(), cancellationToken);
    }
    #endregion

    #region 条目判定
    /// <summary>
    /// FindSingleAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> FindAsync(
        Expression<Func<TEntity, bool>> whereExpression, 
         CancellationToken cancellationToken = default)
    {
        // Takes the first matching row, or null when none matches. With several matches the one
        // returned depends on database order.
        var result = await GetDbSimpleClient().GetFirstAsync(whereExpression, cancellationToken);
        return result!;
    }
    /// <summary>
    /// FindSingleAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> GetAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        CancellationToken cancellationToken = default)
    {
        // Uses SqlSugar's single-row lookup instead of first-match. Null is still possible, as the
        // null-forgiving operator shows.
        var result = await GetDbSimpleClient().GetSingleAsync(whereExpression, cancellationToken);
        return result!;
    }
    #endregion

    #region 状态
    /// <summary>
    /// AnyAsync
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> AnyAsync(CancellationToken cancellationToken = default)
    {
        // PredicateBuilder.New(true) is an always-true predicate, so this asks whether the table
        // has any row at all.
        var result = await GetDbSimpleClient().IsAnyAsync(PredicateBuilder.New<TEntity>(true), cancellationToken);
        return result;
    }

    /// <summary>
    /// AnyAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> AnyAsync(
        Expression<Func<TEntity, bool>> whereExpression,
        CancellationToken cancellationToken = default)
    {
        // Returns true as soon as at least one row satisfies the predicate.
        var result = await GetDbSimpleClient().IsAnyAsync(whereExpression, cancellationToken);
        return result;
    }

    /// <summary>
    /// AllAsync
    /// </summary>
    /// <param name="withExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> AllAsync(
        Expression<Func<TEntity, bool>> withExpression,
        CancellationToken cancellationToken = default)
    {
        // Compares two counts. With 10 rows of which 10 match it returns true, with 9 matching it
        // returns false, and an empty table gives 0 == 0, which is true. The two counts are
        // separate queries.
        return await LongCountAsync(withExpression, cancellationToken) == await LongCountAsync(cancellationToken);
    }

    /// <summary>
    /// AllAsync
    /// </summary>
    /// <param name="withExpression"></param>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> AllAsync(
        Expression<Func<TEntity, bool>> withExpression,
        Expression<Func<TEntity, bool>> whereExpression,
        CancellationToken cancellationToken = default)
    {
        // Restricts both counts to whereExpression. For example, if the filter matches 4 rows and
        // all 4 also satisfy withExpression, the result is 4 == 4, which is true. No matching rows
        // also gives true.
        return
            await LongCountAsync(withExpression.And(whereExpression), cancellationToken)
             ==
            await LongCountAsync(whereExpression, cancellationToken);
    }
    #endregion

    #region 批量数据操作
    /// <summary>
    /// BulkInsertAsync
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<int> BulkInsertAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        // Inserts in batches of 1000 rows, so 2500 entities are sent in three batches. Returns the
        // total affected row count.
        return await GetDbSimpleClient()
            .AsSugarClient()
            .Insertable(entities.ToList())
            .PageSize(1000)//分页大小
            .ExecuteCommandAsync();
    }

    /// <summary>
    /// BulkUpdateAsync
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<int> BulkUpdateAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        // Updates in batches of 1000 rows by primary key. Returns the total affected row count.
        return await GetDbSimpleClient()
            .AsSugarClient()
            .Updateable(entities.ToList())
            .PageSize(1000)//分页大小
            .ExecuteCommandAsync();
    }

    /// <summary>
    /// BulkInsertOrUpdateAsync
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<(bool, int, int)> BulkInsertOrUpdateAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        // Both counts start at 0, so the tuple is still well defined when an exception occurs
        // before either command runs.
        int insertCount = 0, updateCount = 0;
        // Opens a transaction on the services object so that the insert part and the update part
        // are committed or rolled back together.
        await DbContext.BeginAsync(cancellationToken);
        try
        {
            // Storageable checks which items already exist in the database. Items with no existing
            // match are put in the insert group and items with a match in the update group.
            // ToStorage performs that lookup.
            var storage = GetDbSimpleClient()
                .AsSugarClient()
                .Storageable(entities.ToList())
                .SplitInsert(it => !it.Any())
                .SplitUpdate(it => it.Any())
                .ToStorage();
            // The insert group runs before the update group. Both run inside the open transaction.
            insertCount = await storage.AsInsertable.ExecuteCommandAsync();
            updateCount = await storage.AsUpdateable.ExecuteCommandAsync();
            // A negative count is treated as a failure and rolls back both parts. Otherwise the
            // transaction is committed.
            if (insertCount > -1 && updateCount > -1)
            {
                await DbContext.CommitAsync(cancellationToken);
            }
            else
            {
                await DbContext.RollbackAsync(cancellationToken);
            }
        }
        catch
        {
            // Any exception from the lookup or either command rolls back the transaction and is
            // swallowed. The caller sees it only through the returned false and zero counts.
            await DbContext.RollbackAsync(cancellationToken);
            insertCount = updateCount = 0;
        }
        // Success is reported only when neither count is negative and inserted plus updated equals
        // the number of input items. After an exception the rollback keeps nothing and both counts
        // are 0, so the flag comes out false for any non-empty input. entities is enumerated
        // again here, so a lazy sequence must give the same items each time.
        return (insertCount > -1 && updateCount > -1 && (insertCount + updateCount == entities.Count()), insertCount, updateCount);
    }
    #endregion

    #region 分页列表
    /// <summary>
    /// GetPagedListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="maxResultCount"></param>
    /// <param name="sorting"></param>
    /// <param name="includeDetails"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<List<TEntity>> GetPagedListAsync(
        int skipCount,
        int maxResultCount,
        string sorting,
        bool includeDetails = false,
        CancellationToken cancellationToken = default)
    {
        // Turns skip/take into a 1-based page number. Skip 20 with take 10 gives page 20/10+1 = 3,
        // which covers rows 21 to 30. Skip 25 gives page 3 as well, because the division rounds
        // down. A take of 0 or less uses page 1. The sorting string goes through
        // ConvertSortingToDictionary.
        return (await GetPageListAsync(
            PredicateBuilder.New<TEntity>(true),
            maxResultCount > 0 ? skipCount / maxResultCount + 1 : 1,
            maxResultCount,
             ConvertSortingToDictionary(sorting),
             cancellationToken
            )).List;
    }
    #endregion

    #region 获取记录
    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="orderByExpression"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        Expression<Func<TEntity, object>> orderByExpression,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Limits the result to count rows only when count is positive. A count of 0 or less
        // returns every row.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpression != null, orderByExpression, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="orderByExpressionDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary,
        CancellationToken cancellationToken = default)
    {
        // Takes the first count rows after ordering by the dictionary entries. A count of 0 or
        // less takes everything.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpressionDictionary)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderByExpression"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        Expression<Func<TEntity, object>> orderByExpression,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Filters, applies the optional ordering and keeps at most count rows. For example, count
        // 5 with 12 matches returns 5 rows.
        var result = await GetDbSimpleClient().Context.Queryable<TEntity>()
          .OrderByIF(orderByExpression != null, orderByExpression, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
          .Where(whereExpression)
          .TakeIF(count > 0, count)
          .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderByExpressionDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary,
        CancellationToken cancellationToken = default)
    {
        // Filters, orders by the dictionary and keeps at most count rows when count is positive.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpressionDictionary)
            .Where(whereExpression)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;

    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="orderByExpression"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        Expression<Func<TEntity, object>> orderByExpression,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Skipping and taking each apply only for positive values. Skip 20 with count 10 returns
        // rows 21 to 30 in the chosen order, skip 0 with count 0 returns all rows, and skip 20
        // with count 0 returns everything after the first 20.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpression != null, orderByExpression, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="orderByExpressionDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary,
        CancellationToken cancellationToken = default)
    {
        // Skip/take window over all rows, ordered by the expression dictionary.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpressionDictionary)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderByExpression"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        Expression<Func<TEntity, object>> orderByExpression,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Filtered skip/take window. Without an ordering expression, which rows fall in the window
        // depends on database order.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpression != null, orderByExpression, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .Where(whereExpression)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderByExpressionDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        Dictionary<Expression<Func<TEntity, object>>, bool> orderByExpressionDictionary,
        CancellationToken cancellationToken = default)
    {
        // Filtered skip/take window ordered by the expression dictionary.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderByExpressionDictionary)
            .Where(whereExpression)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="orderBySort"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        string orderBySort,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Orders by the named property when one is given, then keeps at most count rows when count
        // is positive.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByPropertyNameIF(!string.IsNullOrWhiteSpace(orderBySort), orderBySort, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="orderBySortDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        Dictionary<string, bool> orderBySortDictionary,
        CancellationToken cancellationToken = default)
    {
        // Orders by the name/direction pairs and keeps at most count rows when count is positive.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderBySortDictionary)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderBySort"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        string orderBySort,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Filters, sorts by the named property if given, and keeps at most count rows.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByPropertyNameIF(!string.IsNullOrWhiteSpace(orderBySort), orderBySort, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .Where(whereExpression)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }
    /// <summary>
    /// GetListAsync
    /// </summary>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderBySortDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetListAsync(
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        Dictionary<string, bool> orderBySortDictionary,
        CancellationToken cancellationToken = default)
    {
        // Filters, sorts by the name/direction pairs, and keeps at most count rows.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderBySortDictionary)
            .Where(whereExpression)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="orderBySort"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        string orderBySort,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Skip/take window over all rows, ordered by a property name when one is supplied.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByPropertyNameIF(!string.IsNullOrWhiteSpace(orderBySort), orderBySort, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="orderBySortDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        Dictionary<string, bool> orderBySortDictionary,
        CancellationToken cancellationToken = default)
    {
        // Skip/take window over all rows, ordered by the name/direction pairs.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderBySortDictionary)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderBySort"></param>
    /// <param name="orderByDesc"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        string orderBySort,
        bool orderByDesc = false,
        CancellationToken cancellationToken = default)
    {
        // Filtered skip/take window ordered by a property name when one is supplied.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByPropertyNameIF(!string.IsNullOrWhiteSpace(orderBySort), orderBySort, orderByDesc ? OrderByType.Desc : OrderByType.Asc)
            .Where(whereExpression)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// GetSkipListAsync
    /// </summary>
    /// <param name="skipCount"></param>
    /// <param name="count"></param>
    /// <param name="whereExpression"></param>
    /// <param name="orderBySortDictionary"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<List<TEntity>> GetSkipListAsync(
        int skipCount,
        int count,
        Expression<Func<TEntity, bool>> whereExpression,
        Dictionary<string, bool> orderBySortDictionary,
        CancellationToken cancellationToken = default)
    {
        // Filtered skip/take window ordered by the name/direction pairs.
        var result = await GetDbSimpleClient()
            .Context.Queryable<TEntity>()
            .OrderByIF(orderBySortDictionary)
            .Where(whereExpression)
            .SkipIF(skipCount > 0, skipCount)
            .TakeIF(count > 0, count)
            .ToListAsync(cancellationToken);
        return result;
    }
    #endregion

    #region 添加
    /// <summary>
    /// ※ InsertAsync
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="autoSave"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<TEntity> InsertAsync(
        TEntity entity,
        bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        // Goes through InsertReturnEntityAsync so the caller gets back the entity as SqlSugar
        // returns it after the insert.
        return await InsertReturnEntityAsync(entity, cancellationToken);
    }

    /// <summary>
    /// ※ InsertManyAsync
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="autoSave"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task InsertManyAsync(
        IEnumerable<TEntity> entities,
        bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        // Goes to the range insert, so the whole sequence is materialized and inserted in one
        // call.
        await InsertListAsync(entities, cancellationToken);
    }

    /// <summary>
    /// InsertAsync
    /// </summary>
    /// <param name="insertObj"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> InsertAsync(TEntity insertObj, CancellationToken cancellationToken = default)
    {
        // Single-row insert that reports success as a boolean.
        return await GetDbSimpleClient().InsertAsync(insertObj, cancellationToken);
    }

    /// <summary>
    /// InsertListAsync
    /// </summary>
    /// <param name="insertObjs"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> InsertListAsync(IEnumerable<TEntity> insertObjs, CancellationToken cancellationToken = default)
    {
        // The sequence is materialized with ToArray before SimpleClient's range insert.
        return await GetDbSimpleClient().InsertRangeAsync(insertObjs.ToArray(), cancellationToken);
    }

    /// <summary>
    /// InsertOrUpdateAsync
    /// </summary>
    /// <param name="data"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> InsertOrUpdateAsync(TEntity data, CancellationToken cancellationToken = default)
    {
        // SqlSugar's InsertOrUpdate decides for this entity whether to insert a new row or update
        // the existing one.
        return await GetDbSimpleClient().InsertOrUpdateAsync(data, cancellationToken);
    }

    /// <summary>
    /// InsertOrUpdateListAsync
    /// </summary>
    /// <param name="datas"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> InsertOrUpdateListAsync(IEnumerable<TEntity> datas, CancellationToken cancellationToken = default)
    {
        // The list form of insert-or-update. The sequence is materialized once with ToList.
        return await GetDbSimpleClient().InsertOrUpdateAsync(datas.ToList(), cancellationToken);
    }

    /// <summary>
    /// InsertReturnIdentityAsync
    /// </summary>
    /// <param name="insertObj"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<int> InsertReturnIdentityAsync(TEntity insertObj, CancellationToken cancellationToken = default)
    {
        // Returns the identity value generated by the database as an int.
        return await GetDbSimpleClient().InsertReturnIdentityAsync(insertObj, cancellationToken);
    }

    /// <summary>
    /// InsertReturnBigIdentityAsync
    /// </summary>
    /// <param name="insertObj"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<long> InsertReturnBigIdentityAsync(TEntity insertObj, CancellationToken cancellationToken = default)
    {
        // Returns the generated identity as a long, for identity columns whose values can exceed
        // the int range.
        return await GetDbSimpleClient().InsertReturnBigIdentityAsync(insertObj, cancellationToken);
    }

    /// <summary>
    /// InsertReturnEntityAsync
    /// </summary>
    /// <param name="insertObj"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> InsertReturnEntityAsync(TEntity insertObj, CancellationToken cancellationToken = default)
    {
        // Returns the inserted entity as SqlSugar hands it back after the insert.
        return await GetDbSimpleClient().InsertReturnEntityAsync(insertObj, cancellationToken);
    }
    #endregion

    #region 更新
    /// <summary>
    /// ※ UpdateAsync
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="autoSave"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<TEntity> UpdateAsync(
        TEntity entity,
        bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        // Returns the same instance that was passed in, whatever the update result. A failed
        // optimistic-lock check still surfaces as an exception.
        await UpdateAsync(entity, cancellationToken);
        return entity;
    }

    /// <summary>
    /// ※ UpdateManyAsync
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="autoSave"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task UpdateManyAsync(
        IEnumerable<TEntity> entities,
        bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        await UpdateListAsync(entities, cancellationToken);
    }

    /// <summary>
    /// UpdateAsync
    /// </summary>
    /// <param name="updateObj"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> UpdateAsync(TEntity updateObj, CancellationToken cancellationToken = default)
    {
        // Entities that carry a concurrency stamp are updated under SqlSugar's optimistic lock.
        // All others use a plain update.
        if (typeof(TEntity).IsAssignableTo<IHasConcurrencyStamp>())
        {
            try
            {
                // ExecuteCommandWithOptLockAsync(true) adds the stored version to the update
                // condition. With true it throws VersionExceptions when the row's version no
                // longer matches.
                var result = await GetDbSimpleClient()
                .Context.Updateable(updateObj)
                .ExecuteCommandWithOptLockAsync(true);
                // At least one affected row means the stamp matched and the row was written.
                return result > 0;
            }
            catch (VersionExceptions x)
            {
                //更新失败：加锁IsOptimisticLock（乐观锁条件下ConcurrencyStamp不是最新版本,不能操作）
                throw new AbpDbConcurrencyException($"{x.Message}[更新失败：ConcurrencyStamp不是最新版本],entityInfo：{updateObj}", x);
            }
        }
        else
        {
            // Plain update by primary key with no version check.
            return await GetDbSimpleClient().UpdateAsync(updateObj, cancellationToken);
        }
    }

    /// <summary>
    /// UpdateListAsync
    /// </summary>
    /// <param name="updateObjs"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> UpdateListAsync(IEnumerable<TEntity> updateObjs, CancellationToken cancellationToken = default)
    {
        // Updates the whole list in one range call. No concurrency-stamp check is made here, even
        // for IHasConcurrencyStamp entities.
        return await GetDbSimpleClient().UpdateRangeAsync(updateObjs.ToList(), cancellationToken);
    }

    /// <summary>
    /// UpdateAsync
    /// </summary>
    /// <param name="columns"></param>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<bool> UpdateAsync(
        Expression<Func<TEntity, TEntity>> columns,
        Expression<Func<TEntity, bool>> whereExpression,
        CancellationToken cancellationToken = default)
    {
        // Sets the columns produced by the columns expression on every row matching
        // whereExpression, without loading the entities.
        return await GetDbSimpleClient().UpdateAsync(columns, whereExpression, cancellationToken);
    }
    #endregion

    #region 记录统计
    /// <summary>
    /// GetCountAsync
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<long> GetCountAsync(CancellationToken cancellationToken = default)
    {
        // Counts every row by passing the always-true predicate to LongCountAsync.
        return await LongCountAsync(PredicateBuilder.New<TEntity>(true), cancellationToken);
    }

    /// <summary>
    /// CountAsync
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        // Row count of the whole table using the always-true predicate.
        return await GetDbSimpleClient().CountAsync(PredicateBuilder.New<TEntity>(true), cancellationToken);
    }

    /// <summary>
    /// CountAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<int> CountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
    {
        // Counts the rows matching the predicate.
        return await GetDbSimpleClient().CountAsync(whereExpression, cancellationToken);
    }

    /// <summary>
    /// LongCountAsync
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<long> LongCountAsync(CancellationToken cancellationToken = default)
    {
        // SimpleClient returns an int count, which is widened to long here, so the value never
        // goes beyond the int range.
        return await GetDbSimpleClient().CountAsync(PredicateBuilder.New<TEntity>(true), cancellationToken);
    }

    /// <summary>
    /// LongCountAsync
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<long> LongCountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
    {
        // Filtered count, returned as long after widening from SimpleClient's int result.
        return await GetDbSimpleClient().CountAsync(whereExpression, cancellationToken);
    }

    /// <summary>
    /// SumAsync
    /// </summary>
    /// <typeparam name="TSumKey"></typeparam>
    /// <param name="keyExpression"></param>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TSumKey> SumAsync<TSumKey>(
       Expression<Func<TEntity, TSumKey>> keyExpression,
       Expression<Func<TEntity, bool>> whereExpression,
       CancellationToken cancellationToken = default)
        where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>
    {
        // Sums the selected value over the rows matching whereExpression in one aggregate query.
        var result = await GetDbSimpleClient().Context.Queryable<TEntity>().Where(whereExpression).SumAsync(keyExpression);
        return result;
    }

    /// <summary>
    /// AverageAsync
    /// </summary>
    /// <typeparam name="TSumKey"></typeparam>
    /// <param name="keyExpression"></param>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TSumKey> AverageAsync<TSumKey>(
        Expression<Func<TEntity, TSumKey>> keyExpression,
        Expression<Func<TEntity, bool>> whereExpression,
        CancellationToken cancellationToken = default)
        where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>
    {
        // Averages the selected value over the matching rows. The result is returned as the same
        // type as the key.
        var result = await GetDbSimpleClient().Context.Queryable<TEntity>().Where(whereExpression).AvgAsync(keyExpression);
        return result;
    }

    /// <summary>
    /// MaxAsync
    /// </summary>
    /// <typeparam name="TSumKey"></typeparam>
    /// <param name="keyExpression"></param>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TSumKey> MaxAsync<TSumKey>(
        Expression<Func<TEntity, TSumKey>> keyExpression,
        Expression<Func<TEntity, bool>> whereExpression,
        CancellationToken cancellationToken = default)
        where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>
    {
        // Largest value of the selected key among the matching rows. The cancellation token is
        // passed to the query.
        var result = await GetDbSimpleClient().Context.Queryable<TEntity>().Where(whereExpression).MaxAsync(keyExpression, cancellationToken);
        return result;
    }

    /// <summary>
    /// MinAsync
    /// </summary>
    /// <typeparam name="TSumKey"></typeparam>
    /// <param name="keyExpression"></param>
    /// <param name="whereExpression"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TSumKey> MinAsync<TSumKey>(
        Expression<Func<TEntity, TSumKey>> keyExpression,
        Expression<Func<TEntity, bool>> whereExpression,
        CancellationToken cancellationToken = default)
        where TSumKey : IComparable, IComparable<TSumKey>, IConvertible, IEquatable<TSumKey>
    {
        // Smallest value of the selected key among the rows matching whereExpression.
        var result = await GetDbSimpleClient().Context.Queryable<TEntity>().Where(whereExpression).MinAsync(keyExpression);
        return result;
    }
    #endregion
}

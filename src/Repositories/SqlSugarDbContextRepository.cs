/*
 * Adds key-based delete and lookup operations to a SqlSugar repository for entities with a typed
 * key. Each delete checks the entity type for ISoftDelete. If the type has it, matching rows are
 * loaded, flagged as deleted, stamped with deletion time and deleter where the type supports them,
 * and written back through the inherited update methods. Otherwise rows are removed through the
 * simple client. The DeleteReal methods skip that check, and the lookups read by primary key.
 */
using Dalrafen.Abp.ORMCore;
using Dalrafen.Abp.ORMCore.DbRepositories;
using Dalrafen.Abp.SqlSugarCore;
using Microsoft.EntityFrameworkCore;
using SqlSugar;
using System;
using System.Collections.Generic;
using Volo.Abp;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Guids;
using Volo.Abp.Timing;

namespace Dalrafen.Abp.SqlSugarCore.Repositories
{
    public class SqlSugarDbContextRepository<TEntity, TKey> : SqlSugarDbContextRepository<TEntity>, IDbRepository<TEntity, TKey>
        where TEntity : class, IEntity<TKey>, new()
    {
        public SqlSugarDbContextRepository(ISqlSugarDbServices sugarDbContext) : base(sugarDbContext) { }

        #region More designs of client

        /// <summary>
        /// Forwards to DeleteByIdAsync, so soft-delete types are flagged and updated rather than
        /// removed.
        /// </summary>
        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await DeleteByIdAsync(id, cancellationToken);
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await DeleteByIdsAsync(ids, cancellationToken);
        }

        public virtual async Task<bool> DeleteByIdAsync(TKey id, CancellationToken cancellationToken = default)
        {
            // The check is on the entity type, not the instance, so every row of a soft-delete
            // type takes the update path.
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                // The row is loaded first because the flags must be set on the object that
                // UpdateAsync writes back. An unknown id falls through to return false.
                var entity = await FindByIdAsync(id);
                if (entity != null)
                {
                    ObjectHelper.TrySetProperty((ISoftDelete)entity, x => x.IsDeleted, () => true);
                    // Full deletion auditing wins over IHasDeletionTime. The else branch stamps
                    // only the time for types without a deleter field.
                    if (typeof(IDeletionAuditedObject).IsAssignableFrom(typeof(TEntity)))
                    {
                        ObjectHelper.TrySetProperty((IDeletionAuditedObject)entity, x => x.DeletionTime, () => DbContext.Clock.Now);
                        // With no current user service, the null-conditional leaves the deleter
                        // value null.
                        ObjectHelper.TrySetProperty((IDeletionAuditedObject)entity, x => x.DeleterId, () => CurrentUserService?.Id);
                    }
                    else
                    if (typeof(IHasDeletionTime).IsAssignableFrom(typeof(TEntity)))
                    {
                        ObjectHelper.TrySetProperty((IHasDeletionTime)entity, x => x.DeletionTime, () => DbContext.Clock.Now);
                    }
                    return await UpdateAsync(entity, cancellationToken);
                }
                return false;
            }
            // Types without ISoftDelete are removed from the table by primary key.
            return await GetDbSimpleClient().DeleteByIdAsync(id, cancellationToken);
        }

        public virtual async Task<bool> DeleteByIdsAsync(IEnumerable<TKey> ids, CancellationToken cancellationToken = default)
        {
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                var sClient = GetDbSimpleClient();
                // One query loads every row whose key is in ids. Ids that match nothing are
                // skipped, and false is returned only when none match.
                var entities = await sClient.AsQueryable().In(ids).ToListAsync();
                if (entities == null || !entities.Any())
                {
                    return false;
                }
                if (typeof(IDeletionAuditedObject).IsAssignableFrom(typeof(TEntity)))
                {
                    // The user id is read once so every entity in the batch gets the same deleter,
                    // while the clock is read per entity.
                    var userServiceId = CurrentUserService?.Id;
                    entities.ForEach(entity =>
                    {
                        ObjectHelper.TrySetProperty((ISoftDelete)entity, x => x.IsDeleted, () => true);
                        ObjectHelper.TrySetProperty((IDeletionAuditedObject)entity, x => x.DeletionTime, () => DbContext.Clock.Now);
                        ObjectHelper.TrySetProperty((IDeletionAuditedObject)entity, x => x.DeleterId, () => userServiceId);
                    });
                }
                else if (typeof(IHasDeletionTime).IsAssignableFrom(typeof(TEntity)))
                {
                    entities.ForEach(entity =>
                    {
                        ObjectHelper.TrySetProperty((ISoftDelete)entity, x => x.IsDeleted, () => true);
                        ObjectHelper.TrySetProperty((IHasDeletionTime)entity, x => x.DeletionTime, () => DbContext.Clock.Now);
                    });
                }
                else
                {
                    entities.ForEach(entity =>
                    {
                        ObjectHelper.TrySetProperty((ISoftDelete)entity, x => x.IsDeleted, () => true);
                    });
                }

                // All loaded entities are written back in a single list update, whose result
                // becomes the method's result.
                return await UpdateListAsync(entities, cancellationToken);
            }
            // Keys are boxed into an object array because the simple client's batch delete takes
            // untyped ids.
            return await GetDbSimpleClient().DeleteByIdsAsync(ids.Select(x => (object)x).ToArray(), cancellationToken);
        }

        /// <summary>
        /// Physically deletes the row even when the type implements ISoftDelete.
        /// </summary>
        public virtual async Task<bool> DeleteRealByIdAsync(TKey id, CancellationToken cancellationToken = default)
        {
            return await GetDbSimpleClient().DeleteByIdAsync(id, cancellationToken);
        }

        public virtual async Task<bool> DeleteRealByIdsAsync(IEnumerable<TKey> ids, CancellationToken cancellationToken = default)
        {
            return await GetDbSimpleClient().DeleteByIdsAsync(ids.Select(x => (object)x).ToArray(), cancellationToken);
        }

        public virtual async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await FindByIdAsync(id, cancellationToken);
        }

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await GetByIdAsync(id, cancellationToken);
        }

        /// <summary>
        /// Yields null when no row has this key. GetByIdAsync relies on that to detect a miss.
        /// </summary>
        public virtual async Task<TEntity> FindByIdAsync(TKey id, CancellationToken cancellationToken = default)
        {
            return await GetDbSimpleClient().GetByIdAsync(id, cancellationToken);
        }

        public virtual async Task<TEntity> GetByIdAsync(TKey id, CancellationToken cancellationToken = default)
        {
            // A missing row becomes an EntityNotFoundException carrying the entity type and the
            // requested id.
            return await GetDbSimpleClient().GetByIdAsync(id, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }
        #endregion
    }
}

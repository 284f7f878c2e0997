/*
 * A SqlSugar-backed database service. Initialize prepares a connection config and an EF Core model
 * for each tenant, context type and connection string. It then creates the client, registers
 * entity table mappings and records the entity types. Repositories, transactions, backup and
 * database creation all work through that one client, so Initialize must run before them.
 * Collaborators such as the tenant, options, serializer and clock are resolved from the lazy
 * service provider on each access rather than held.
 */
using Dalrafen.Abp.ORMCore;
using Dalrafen.Abp.ORMCore.Data;
using Dalrafen.Abp.ORMCore.DbRepositories;
using Dalrafen.Abp.SqlSugarCore;
using Dalrafen.Abp.SqlSugarCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DbType = SqlSugar.DbType;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Dalrafen.Abp.SqlSugarCore
{
    public partial class SqlSugarDbServices : ISqlSugarDbServices, IDatabaseServices, IDisposable, IUnitOfWorkManagerAccessor, IUnitOfWorkEnabled
    {
        /// <summary>
        /// Assigned only by Initialize and null until then; Dispose is the only member that
        /// tolerates that.
        /// </summary>
        public ISqlSugarClient SqlSugarClient { get; private set; }


        /// <summary>
        /// Each call returns a new repository wrapping this service, so all repositories share its
        /// client and any open transaction.
        /// </summary>
        public virtual IDbRepository<TEntity, TKey> GetDbRepository<TEntity, TKey>()
            where TEntity : class, IEntity<TKey>, new()
        {
            return new SqlSugarDbContextRepository<TEntity, TKey>(this);
        }

        public virtual IDbRepository<TEntity> GetDbRepository<TEntity>()
            where TEntity : class, IEntity, new()
        {
            return new SqlSugarDbContextRepository<TEntity>(this);
        }



     
        public IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();

        public virtual ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        /// <summary>
        /// Uses GetService rather than a required lookup, so this yields null when no ICurrentUser
        /// is registered; the ! only silences the compiler.
        /// </summary>
        public virtual ICurrentUser CurrentUserService => LazyServiceProvider.GetService<ICurrentUser>()!;

        /// <summary>
        /// LazyGetService returns null when no IClock is registered, so callers must allow for
        /// that.
        /// </summary>
        public IClock Clock => LazyServiceProvider.LazyGetService<IClock>();


        private IAbpLazyServiceProvider LazyServiceProvider { get; }

        /// <summary>
        /// The options value is re-read through the provider on every access.
        /// </summary>
        private DbConnectionOption DbConnectionOption
            => LazyServiceProvider.LazyGetRequiredService<IOptions<DbConnectionOption>>().Value;

        private ISerializeService SerializeService => LazyServiceProvider.LazyGetRequiredService<ISerializeService>();

        private IEnumerable<IDbContextApplicationLifecycles> DbContextApplicationLifecycles =>
            LazyServiceProvider.LazyGetRequiredService<IEnumerable<IDbContextApplicationLifecycles>>();

        private SqlSugarDbContextDefaultApplicationLifecycles DefaultDbContextApplicationLifecycle { get; }


        /// <summary>
        /// Only the provider and the default lifecycle handler are stored; everything else is
        /// resolved on demand.
        /// </summary>
        public SqlSugarDbServices(IAbpLazyServiceProvider lazyServiceProvider, SqlSugarDbContextDefaultApplicationLifecycles sqlSugarDbContextDefaultApplicationLifecycles)
        {
            LazyServiceProvider = lazyServiceProvider;
            DefaultDbContextApplicationLifecycle = sqlSugarDbContextDefaultApplicationLifecycles;
        }

        private ConnectionConfigManager ConnectionConfigManager => LazyServiceProvider.GetRequiredService<ConnectionConfigManager>();

        public virtual void Initialize(Type contextType, string connectionString, Action<ModelBuilder>? func)
        {
            // The key combines tenant id, context type and connection string. Two tenants with the
            // same context and connection string therefore get separate configs and models.
            var cacheKey = ConnectionConfigCache.GetCacheKey(CurrentTenant?.Id, contextType, connectionString);

            // The lambda builds the config and EF Core model for a key that the manager supplies;
            // both come back as a tuple.
            var (connectionConfig, model) = ConnectionConfigManager.GetOrAdd(cacheKey, () =>
            {
                var modelBuilder = new ModelBuilder();

                // The caller's delegate fills the EF Core model with fluent configuration. The
                // external-service callbacks below read that model when SqlSugar maps entities and
                // columns.
                func?.Invoke(modelBuilder);

                var connectionConfig = new ConnectionConfig()
                {
                    ConfigId = cacheKey,
                    ConnectionString = connectionString,
                    DbType = GetCurrentDbType(connectionString),
                    IsAutoCloseConnection = true,
                    ConfigureExternalServices = CreateExternalServices(modelBuilder.Model),
                };
                return (connectionConfig, modelBuilder.Model);
            });
            // A new client is created on every Initialize, even when the config came from the
            // manager for an existing key.
            SqlSugarClient = new SqlSugarClient(connectionConfig);

            ConfigureDbAop(SqlSugarClient);

            var entityTypes = DbContextHelper.GetEntityTypes(contextType);

            if (entityTypes != null && entityTypes.Any())
            {
                foreach (var entityType in entityTypes)
                {
                    // A table name configured in the EF model wins and is mapped from the class
                    // name. Otherwise SqlSugar builds its own mapping, which runs the
                    // EntityNameService and EntityService callbacks below.
                    var tableName = model?.FindEntityType(entityType)?.GetTableName();
                    if (!string.IsNullOrWhiteSpace(tableName))
                    {
                        SqlSugarClient.MappingTables.Add(entityType.Name, tableName);
                    }
                    else
                    {
                        SqlSugarClient.InitMappingInfo(entityType);
                    }
                }
            }

            // Kept so CreateDatabaseAsync can create a table for each of these types.
            EntityTypes = entityTypes;
        }

        private IEnumerable<Type>? EntityTypes { get; set; }

        private ConfigureExternalServices CreateExternalServices(IMutableModel model) => new ConfigureExternalServices()
        {
            SerializeService = SerializeService,
            EntityNameService = (type, entity) =>
            {
                EFModelToSqlSugarExtensions.ApplyConfigurationFromEFCoreToSqlSugar(model, entity, type);
            },
            EntityService = (propertyInfo, columnInfo) =>
            {

                #region 根据Nullable<>类型推断数据库是否可为null
                // Nullable annotations decide column nullability: a string? or int? property makes
                // the column nullable. This never sets IsNullable to false, so columns already
                // nullable stay so.
                NullabilityInfoContext nullabilityInfo = new NullabilityInfoContext();
                var writeInfo = nullabilityInfo.Create(propertyInfo);
                if (writeInfo.WriteState == NullabilityState.Nullable)
                    columnInfo.IsNullable = true;
                #endregion
                // The helper rewrites the column name first, so any column configuration from the
                // EF model applied next can still override it.
                columnInfo.DbColumnName = DbContextHelper.GetColumnName(columnInfo.DbColumnName, columnInfo.IsIgnore);
                EFModelToSqlSugarExtensions.ApplyConfigurationFromEFCoreToSqlSugar(model, propertyInfo, columnInfo);
            },
        };

        protected virtual DbType GetCurrentDbType(string connectionString)
        {
            // Blocks on the asynchronous check via Result. An unconnectable or unsupported
            // connection string ends in an ArgumentException.
            var checkResult = SqlSugarConnectionStringCheckerHelper.CheckAsync(LazyServiceProvider, connectionString).Result;

            if (!checkResult.Connected)
            {
                throw new ArgumentException("数据库连接字符串不正确或不支持的数据库类型");
            }

            return checkResult.DbType;
        }

        public virtual async Task<bool> BackupDataBaseAsync(string saveFilePath, string name)
        {
            try
            {
                // A null name makes Path.Combine return the directory itself as the target path.
                var fullFilePath = Path.Combine(saveFilePath, name ?? "");

                // Creating an existing directory is a no-op. Any exception here or in the backup
                // turns into a false result.
                Directory.CreateDirectory(saveFilePath);
                return SqlSugarClient.DbMaintenance.BackupDataBase(SqlSugarClient.Ado.Connection.Database, fullFilePath);
            }
            catch
            {
                return await Task.FromResult(false);
            }
        }

        public virtual async Task<bool> CreateDatabaseAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // A null name leaves SqlSugar to take the database from the connection string.
                // Tables are created only when creation reports success, and exceptions yield
                // false.
                bool result = SqlSugarClient.DbMaintenance.CreateDatabase(null);
                if (result)
                {
                    SqlSugarClient.CodeFirst.InitTables(EntityTypes?.ToArray());
                }
                return result;
            }
            catch
            {
                return await Task.FromResult(false);
            }
        }

        public virtual async Task BeginAsync(CancellationToken cancellationToken = default)
        {
            // A transaction already open on the client is reused, so nested BeginAsync calls share
            // one transaction.
            if (!SqlSugarClient.Ado.IsAnyTran())
            {
                await SqlSugarClient.Ado.BeginTranAsync();
            }
        }

        public virtual async Task BeginAsync(IsolationLevel level, CancellationToken cancellationToken = default)
        {
            if (!SqlSugarClient.Ado.IsAnyTran())
            {
                await SqlSugarClient.Ado.BeginTranAsync(level);
            }
        }

        /// <summary>
        /// Commits or rolls back whatever transaction the client holds, with no check that
        /// BeginAsync ran.
        /// </summary>
        public virtual async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            await SqlSugarClient.Ado.CommitTranAsync();
        }

        public virtual async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            await SqlSugarClient.Ado.RollbackTranAsync();
        }


        public virtual void Dispose()
        {
            // The ADO layer is disposed before the client itself.
            // The container disposes services that were never initialized too.
            SqlSugarClient?.Ado.Dispose();
            SqlSugarClient?.Dispose();
        }

        /// <summary>
        /// Returns a completed task without touching the client; there is no pending change set
        /// kept here to flush.
        /// </summary>
        public virtual Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }
    }
}

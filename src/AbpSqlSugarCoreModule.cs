/*
 * Sets up the SqlSugar data layer for ABP while services are being configured. It binds the
 * connection option section and copies its connection strings into ABP's own connection options.
 * It then puts a default tenant built from those strings at the front of the tenant store. Finally
 * it registers the SqlSugar database services and serializer. The tenant step runs inside the
 * option step because it needs the option object bound there.
 */
using Dalrafen.Abp.ORMCore;
using Dalrafen.Abp.SqlSugarCore;
using Dalrafen.Abp.ORMCore.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using Volo.Abp.Data;
using Volo.Abp.Domain;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.MultiTenancy.ConfigurationStore;
using Volo.Abp.Modularity;
using AbpMainModule = Volo.Abp.Domain.AbpDddDomainModule;

namespace Dalrafen.Abp.SqlSugarCore;

[DependsOn(typeof(AbpMainModule), typeof(AbpOrmAbstractionsModule))]
public class AbpSqlSugarCoreModule : AbpModule
{
    public override async Task ConfigureServicesAsync(ServiceConfigurationContext context)
    {
        var services = context.Services;
        var configuration = services.GetConfiguration();
        ConfigureDbOptions(services, configuration);
        ConfigureGuidGenerator(services);
        RegisterRepositories(services);
    }

    /// <summary>
    ///     加载数据库配置
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configuration"></param>
    private void ConfigureDbOptions(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection(DalrafenAbpORMCoreConsts.DbConnectionOptionKey);
        // This registers the section for later IOptions resolution only, so it is also bound by
        // hand into a local object whose values are needed during configuration.
        Configure<DbConnectionOption>(section);
        var dbConnOptions = new DbConnectionOption();
        section.Bind(dbConnOptions);
        Configure<AbpDbConnectionOptions>(options =>
        {
            // This replaces ABP's connection strings as a whole with those read from the section.
            options.ConnectionStrings = dbConnOptions.ConnectionStrings;
        });
        ConfigureDefaultTenant(services, dbConnOptions);
    }

    private void ConfigureGuidGenerator(IServiceCollection services)
    {
        Configure<AbpSequentialGuidGeneratorOptions>(options =>
        {
        });
    }

    private void RegisterRepositories(IServiceCollection services)
    {
        // The same SqlSugarDbServices type backs both interfaces as transient, so each resolution
        // gets a new instance.
        services.AddSingleton<SqlSugarDbContextDefaultApplicationLifecycles>();
        services.AddTransient<IDatabaseServices, SqlSugarDbServices>();
        services.AddTransient<ISqlSugarDbServices, SqlSugarDbServices>();
        services.AddSingleton<ISerializeService, SqlSugarNonPublicSerializer>();
    }

    private void ConfigureDefaultTenant(IServiceCollection services, DbConnectionOption dbConfig)
    {
        Configure<AbpDefaultTenantStoreOptions>(options =>
        {
            // The tenant objects are reused, so setting NormalizedName changes the configured
            // tenants themselves.
            var models = options.Tenants.ToList();
            foreach (var tenantConfiguration in models)
            {
                // Only the text before the last "@" is kept, so "shop@mysql" becomes "shop"; a
                // name without "@" is used unchanged.
                tenantConfiguration.NormalizedName = tenantConfiguration.Name.Contains("@") ? tenantConfiguration.Name.Substring(0, tenantConfiguration.Name.LastIndexOf("@")) : tenantConfiguration.Name;
            }
            // Inserting at index 0 makes the default tenant the first entry, ahead of every
            // configured one.
            models.Insert(0, new TenantConfiguration() { Id = DalrafenAbpORMCoreConsts.DefaultTenantId, Name = "Default", NormalizedName = "Default", ConnectionStrings = dbConfig.ConnectionStrings, IsActive = true });
            options.Tenants = models.ToArray();
        });
    }

    private SequentialGuidType GetSequentialGuidType(DbType? dbType)
    {
        // A null or unlisted database type falls through to SequentialAtEnd.
        return dbType switch
        {
            DbType.MySql or DbType.PostgreSQL => SequentialGuidType.SequentialAsString,
            DbType.SqlServer => SequentialGuidType.SequentialAtEnd,
            DbType.Oracle => SequentialGuidType.SequentialAsBinary,
            _ => SequentialGuidType.SequentialAtEnd,
        };
    }
}

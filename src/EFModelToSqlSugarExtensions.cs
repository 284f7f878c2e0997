/*
 * Copies EF Core model metadata onto SqlSugar's entity and column descriptors, editing the
 * passed-in EntityInfo and EntityColumnInfo in place. The entity entry point sets the table name
 * and indexes. The property entry point sets column name, key, type, nullability, identity,
 * length, precision, concurrency, default value, navigation and ignore flags, mostly through
 * private helpers. Both pick EF entity types by the same rule: owned types are skipped, and an EF
 * type matches when its CLR type or table name matches, or when it derives from the given type and
 * no EF entity uses that type itself.
 */
using Dalrafen.Abp.ORMCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Newtonsoft.Json;
using SqlSugar;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Volo.Abp.Domain.Entities;

namespace Dalrafen.Abp.SqlSugarCore;

public static class EFModelToSqlSugarExtensions
{
    /// <summary>
    /// Entity-level mapping; a null model or null entity-type list leaves the SqlSugar entity
    /// untouched.
    /// </summary>
    public static void ApplyConfigurationFromEFCoreToSqlSugar(this IMutableModel dbContextModel, EntityInfo entity, Type type)
    {
        if (dbContextModel == null)
            return;
        var entityTypes = dbContextModel.GetEntityTypes();
        if (entityTypes == null)
            return;
        foreach (var entityEf in entityTypes)
        {
            var tableName = entityEf.GetTableName();
            if (entityEf.IsOwned()) continue; //OwnsOne not currently supported  
            // A non-matching EF type is skipped if the requested type implements
            // IDbEntityConfiguration, is not a base of the EF type, or has its own EF entity.
            // Example: for abstract Animal with EF entities Cat and Dog only, both Cat and Dog
            // match.
            if (entityEf.ClrType != type && tableName != entity.DbTableName)
            {
                //不是实体配置上的初始
                if (typeof(IDbEntityConfiguration).IsAssignableFrom(type))
                {
                    continue;
                }
                if (!type.IsAssignableFrom(entityEf.ClrType) || entityTypes.Any(e => e.ClrType == type))
                {
                    continue;
                }
            }
            // The loop does not stop at the first match, so a later matching EF type overwrites
            // the table name and adds its indexes to the same list.
            entity.DbTableName = tableName;
            foreach (var index in entityEf.GetIndexes())
            {
                // Indexes without properties produce no SugarIndexAttribute.
                if (!index.Properties.Any()) continue;
                var indexName = DbContextHelper.GetIndexName(tableName, index);
                // The list is created only when the first usable index is found, so an entity with
                // no indexes keeps whatever Indexs already held.
                entity.Indexs ??= new List<SugarIndexAttribute>();
                // Per-column descending flags are used only when there is at least one flag per
                // index property. Example: an index on (Name, CreationTime) with flags [false,
                // true] becomes Asc, Desc; a null, empty or shorter flag list falls to the
                // all-ascending branch.
                if (index.IsDescending != null && index.IsDescending.Any() && index.IsDescending.Count >= index.Properties.Count)
                {
                    entity.Indexs.Add(new SugarIndexAttribute(indexName, index.Properties.Select(x => x.Name).ToArray(), index.IsDescending.Select(x => x == false ? OrderByType.Asc : OrderByType.Desc).ToArray(), index.IsUnique));
                }
                else
                {
                    // Every index column is ascending here, and uniqueness is copied from EF
                    // either way.
                    entity.Indexs.Add(new SugarIndexAttribute(indexName, index.Properties.Select(x => x.Name).ToArray(), index.Properties.Select(x => OrderByType.Asc).ToArray(), index.IsUnique));


                }
            }
        }


    }
    /// <summary>
    /// Column-level mapping, called per property; the helpers run in a fixed order because later
    /// steps read or overwrite what earlier ones set.
    /// </summary>
    public static void ApplyConfigurationFromEFCoreToSqlSugar(this IMutableModel dbContextModel, PropertyInfo propertyInfo, EntityColumnInfo columnInfo)
    {

        // This check runs before the model null check, so static properties are ignored even when
        // no EF model is supplied. No step in this method sets IsIgnore back to false.
        if (propertyInfo.GetGetMethod()?.IsStatic == true || propertyInfo.GetSetMethod()?.IsStatic == true)
        {
            columnInfo.IsIgnore = true;
        }
        if (dbContextModel == null)
            return;
        var entityTypes = dbContextModel.GetEntityTypes();
        if (entityTypes == null)
            return;
        foreach (var entityEf in entityTypes)
        {
            var tableName = entityEf.GetTableName();
            if (entityEf.IsOwned()) continue; //OwnsOne not currently supported  
            // Same matching rule as the entity overload, applied to the property's ReflectedType.
            if (entityEf.ClrType != propertyInfo.ReflectedType && tableName != columnInfo.DbTableName)
            {
                //不是实体配置上的初始
                if (typeof(IDbEntityConfiguration).IsAssignableFrom(propertyInfo.ReflectedType))
                {
                    continue;
                }
                if (!propertyInfo.ReflectedType.IsAssignableFrom(entityEf.ClrType) || entityTypes.Any(e => e.ClrType == propertyInfo.ReflectedType))
                {
                    continue;
                }
            }
            // Navigations are resolved before the ignored-member check, so an EF-ignored property
            // can still have a navigation set by this EF type.
            columnInfo.UpdateNavigations(propertyInfo, entityEf);
            var ignoredMembers = entityEf.GetIgnoredMembers();
            // A member ignored in EF is ignored in SqlSugar, and the rest of this EF type's
            // mapping is skipped; the outer loop still visits other matching EF types.
            if (ignoredMembers.Contains(propertyInfo.Name))
            {
                columnInfo.IsIgnore = true;
                continue;
            }
            // Runs before the EF property loop, whose key step only adds keys and never clears
            // this flag.
            columnInfo.UpdateIsPrimarykey(propertyInfo);
            // With no EF property only the ExtraProperties case applies. The DataType it sets is
            // overwritten by the column type below and restored by the second call.
            columnInfo.UpdateMaxLength(null, propertyInfo);
            // Only properties backed by a CLR member with the same name are used; shadow
            // properties have no PropertyInfo and are excluded.
            var propsEf = entityEf.GetProperties().Where(propEf => propEf.PropertyInfo != null && propEf.Name == propertyInfo.Name);
            if (propsEf != null && propsEf.Any())
            {
                foreach (var propEf in propsEf)
                {
                    // The EF column name, from ColumnAttribute or fluent config, goes through the
                    // helper together with the current ignore flag.
                    columnInfo.DbColumnName = DbContextHelper.GetColumnName(propEf.GetColumnName(), columnInfo.IsIgnore); //Use ColumnAttribute or IEntityTypeConfiguration<TEntity>  
                    if (!columnInfo.IsPrimarykey) columnInfo.IsPrimarykey = propEf.IsPrimaryKey(); //Use KeyAttribute or IEntityTypeConfiguration<TEntity>  
                    columnInfo.DataType = propEf.GetColumnType(); //Use ColumnAttribute or IEntityTypeConfiguration<TEntity>  
                    columnInfo.IsNullable = propEf.IsColumnNullable(); //Use KeyAttribute or IEntityTypeConfiguration<TEntity>  
                    columnInfo.UpdateIsIdentity(propEf);
                    // Runs after the EF column type is assigned, so a max length or the
                    // ExtraProperties settings take precedence over it.
                    columnInfo.UpdateMaxLength(propEf, propertyInfo);
                    // Runs after max length, so an EF precision replaces a Length taken from max
                    // length.
                    columnInfo.UpdatePrecisionAndScale(propEf);
                    if (propEf.IsConcurrencyToken)
                        columnInfo.IsEnableUpdateVersionValidation = true;
                    // Runs after the key and concurrency flags are set, because it skips keys and
                    // concurrency tokens.
                    columnInfo.UpdateDefaultValue(propEf);
                    // A property with no setter of any visibility, or marked NotMapped, is ignored
                    // even when EF maps it.
                    if (propertyInfo.GetSetMethod(true) == null || propertyInfo.GetCustomAttribute<NotMappedAttribute>() != null)
                    {
                        columnInfo.IsIgnore = true;
                    }

                }

            }
            else
            {
                // Without an EF property, a member is ignored if it has no setter, is NotMapped,
                // is an array (byte[] included), or is generic other than Nullable<T>, such as
                // List<T>.
                if (propertyInfo.GetSetMethod(true) == null || propertyInfo.GetCustomAttribute<NotMappedAttribute>() != null)
                {
                    columnInfo.IsIgnore = true;
                }
                else if (propertyInfo.PropertyType.IsArray)
                {
                    columnInfo.IsIgnore = true;
                }
                else if (propertyInfo.PropertyType.IsGenericType && propertyInfo.PropertyType.GetGenericTypeDefinition() != typeof(Nullable<>))
                {
                    columnInfo.IsIgnore = true;
                }
                else if (propertyInfo.PropertyType.IsClass && propertyInfo.PropertyType != typeof(string) && propertyInfo.PropertyType != typeof(Volo.Abp.Data.ExtraPropertyDictionary))
                {
                    columnInfo.IsIgnore = true;
                }
            }
        }


    }

    /// <summary>
    /// Sets Navigat from the EF navigation named like the property; each name list joins property
    /// names with commas, e.g. "TenantId,OrderId" for a composite key.
    /// </summary>
    private static void UpdateNavigations(this EntityColumnInfo columnInfo, PropertyInfo propertyInfo, IMutableEntityType entityEf)
    {
        var navigations = entityEf.GetNavigations();
        foreach (var propNavigation in navigations)
        {
            // Navigations whose foreign key is declared on an owned type are skipped.
            if (propNavigation.ForeignKey.DeclaringEntityType.IsOwned()) continue; //OwnsOne not currently supported  
            if (propertyInfo.Name != propNavigation.Name)
            {
                continue;
            }
            if (propNavigation.IsCollection)
            {
                if (propNavigation.Inverse != null)
                {
                    if (propNavigation.Inverse.IsCollection)
                    {
                        //ManyToMany
                        columnInfo.Navigat = new Navigate(NavigateType.ManyToMany, string.Join(",", propNavigation.Inverse.ForeignKey.Properties.Select(a => a.Name)), string.Join(",", propNavigation.ForeignKey.PrincipalKey.Properties.Select(a => a.Name)));

                    }
                    else
                    {
                        //OneToMany
                        columnInfo.Navigat = new Navigate(NavigateType.OneToMany, string.Join(",", propNavigation.Inverse.ForeignKey.Properties.Select(a => a.Name)), string.Join(",", propNavigation.ForeignKey.PrincipalKey.Properties.Select(a => a.Name)));
                    }
                }
                else
                {
                    // A collection with no inverse uses its own foreign key properties, which sit
                    // on the dependent side, paired with the principal key.
                    columnInfo.Navigat = new Navigate(NavigateType.OneToMany, string.Join(",", propNavigation.ForeignKey.Properties.Select(a => a.Name)), string.Join(",", propNavigation.ForeignKey.PrincipalKey.Properties.Select(a => a.Name)));
                }

            }
            else
            {
                if (propNavigation.Inverse != null)
                {
                    if (propNavigation.Inverse.IsCollection)
                    {
                        //ManyToOne
                        columnInfo.Navigat = new Navigate(NavigateType.ManyToOne, string.Join(",", propNavigation.ForeignKey.Properties.Select(a => a.Name)), string.Join(",", propNavigation.ForeignKey.PrincipalKey.Properties.Select(a => a.Name)));

                    }
                    else
                    {
                        // OneToOne: this entity's field first, so on the principal side its key
                        // comes before the dependent's foreign key.
                        var foreignKey = string.Join(",", propNavigation.ForeignKey.Properties.Select(a => a.Name));
                        var principalKey = string.Join(",", propNavigation.ForeignKey.PrincipalKey.Properties.Select(a => a.Name));
                        columnInfo.Navigat = propNavigation.IsOnDependent
                            ? new Navigate(NavigateType.OneToOne, foreignKey, principalKey)
                            : new Navigate(NavigateType.OneToOne, principalKey, foreignKey);
                    }
                }
                else
                {
                    // A reference without inverse is mapped only when the foreign key is declared
                    // on this entity; otherwise Navigat is left as it was.
                    if (propNavigation.ForeignKey.DeclaringEntityType.ClrType == entityEf.ClrType)
                    {
                        // OneToOne
                        columnInfo.Navigat = new Navigate(NavigateType.OneToOne, string.Join(",", propNavigation.ForeignKey.Properties.Select(a => a.Name)), string.Join(",", propNavigation.ForeignKey.PrincipalKey.Properties.Select(a => a.Name)));

                    }
                }
            }
        }
    }
    /// <summary>
    /// Marks a property named exactly "Id" as key on Entity&lt;TKey&gt; descendants; it never sets
    /// the flag to false.
    /// </summary>
    private static void UpdateIsPrimarykey(this EntityColumnInfo columnInfo, PropertyInfo propertyInfo)
    {
        // The helper walks base classes, so this is true only for types deriving from Entity<TKey>.
        if (propertyInfo.ReflectedType.IsSubclassOfGenericType(typeof(Entity<>)))
        {
            if (propertyInfo.Name == "Id")
            {
                columnInfo.IsPrimarykey = true;
            }
        }
    }

    /// <summary>
    /// Only ancestors are tested, never the type itself, and interfaces are not searched. The
    /// recursion ends at a type with no base, such as object, giving false.
    /// </summary>
    static bool IsSubclassOfGenericType(this Type type, Type genericBaseDefinition)
    {
        if (type.BaseType == null)
            return false;
        if (type.BaseType.IsGenericType)
        {
            // Closed bases like Entity<Guid> are reduced to Entity<> so they compare equal to the
            // open definition.
            var definition = type.BaseType.GetGenericTypeDefinition();
            if (definition == genericBaseDefinition)
                return true;
        }
        return type.BaseType.IsSubclassOfGenericType(genericBaseDefinition);
    }

    /// <summary>
    /// Example: HasPrecision(18, 2) gives Length 18 and DecimalDigits 2. Precision alone sets only
    /// Length. With neither, earlier values such as a max length remain.
    /// </summary>
    private static void UpdatePrecisionAndScale(this EntityColumnInfo columnInfo, IMutableProperty propEf)
    {
        var precision = propEf.GetPrecision();
        var scale = propEf.GetScale();
        if (precision.HasValue && scale.HasValue)
        {
            columnInfo.Length = precision.Value;
            columnInfo.DecimalDigits = scale.Value;
            return;
        }
        if (precision.HasValue)
        {
            columnInfo.Length = precision.Value;
            return;
        }
        if (scale.HasValue)
        {
            // When only a scale is configured, Length is fixed at 20; e.g. scale 4 gives Length 20
            // and DecimalDigits 4.
            columnInfo.Length = 20;
            columnInfo.DecimalDigits = scale.Value;
            return;
        }
    }

    /// <summary>
    /// Decides Length or a long-text DataType from EF max length; ExtraProperties on
    /// IHasExtraProperties types is handled first and stored as JSON.
    /// </summary>
    private static void UpdateMaxLength(this EntityColumnInfo columnInfo, IMutableProperty propEf, PropertyInfo propertyInfo)
    {
        if (typeof(Volo.Abp.Data.IHasExtraProperties).IsAssignableFrom(propertyInfo.ReflectedType))
        {
            if (propertyInfo.Name == "ExtraProperties")
            {
                columnInfo.DataType = "varcharmax,longtext,text,clob";
                columnInfo.IsJson = true;
                // Returning here skips any max length EF configured for ExtraProperties.
                return;
            }
        }
        // A null EF property, as in the early call, only permits the ExtraProperties case.
        if (propEf != null)
        {
            var length = propEf.GetMaxLength();
            if (length.HasValue)
            {
                // A max length of -1 or below selects the long-text type list instead of a length;
                // e.g. 256 gives Length 256. With no max length nothing changes.
                if (length <= -1)
                {
                    columnInfo.DataType = "varcharmax,longtext,text,clob";
                    return;
                }
                else
                {
                    columnInfo.Length = length.Value;
                    return;
                }
            }


        }
    }


    /// <summary>
    /// Copies an EF default into DefaultValue, preferring default SQL over a CLR default value.
    /// Keys, Guid columns and concurrency tokens get no default.
    /// </summary>
    private static void UpdateDefaultValue(this EntityColumnInfo columnInfo, IMutableProperty propEf)
    {
        if (columnInfo.IsPrimarykey || columnInfo.UnderType == typeof(Guid) || propEf.IsConcurrencyToken)
        {
            return;
        }
        if (propEf.ClrType == typeof(string) || propEf.ClrType == typeof(DateTime) || propEf.ClrType == typeof(decimal) || propEf.ClrType == typeof(float) || propEf.ClrType == typeof(double)
        || propEf.ClrType == typeof(Int16) || propEf.ClrType == typeof(UInt16) || propEf.ClrType == typeof(Int32) || propEf.ClrType == typeof(UInt32)
        || propEf.ClrType == typeof(Int64) || propEf.ClrType == typeof(UInt64)
        || propEf.ClrType == typeof(DateTimeOffset) || propEf.ClrType == typeof(DateOnly))
        {

            // For these non-nullable types the result can be null when EF has neither a default
            // SQL nor a default value, which clears any earlier DefaultValue.
            columnInfo.DefaultValue = propEf.GetDefaultValueSql() ?? propEf.GetDefaultValue()?.ToString();
        }
        else if (propEf.ClrType.IsEnum())
        {
            // Enum defaults are stored as numbers. Example: with enum Status { Active = 1 } and
            // default Status.Active, the text "Active" is parsed case-insensitively and stored as
            // "1". Numeric text parses too.
            string defaultValueText = propEf.GetDefaultValueSql() ?? propEf.GetDefaultValue()?.ToString();
            if (defaultValueText != null)
            {
                try
                {
                    Type enumUnderType = Enum.GetUnderlyingType(propEf.ClrType);
                    if (enumUnderType == typeof(int))
                    {
                        columnInfo.DefaultValue = ((int)Enum.Parse(propEf.ClrType, defaultValueText, true)).ToString();
                    }
                    else if (enumUnderType == typeof(long))
                    {
                        columnInfo.DefaultValue = ((long)Enum.Parse(propEf.ClrType, defaultValueText, true)).ToString();
                    }
                    else if (enumUnderType == typeof(short))
                    {
                        columnInfo.DefaultValue = ((short)Enum.Parse(propEf.ClrType, defaultValueText, true)).ToString();
                    }
                    else if (enumUnderType == typeof(UInt32))
                    {
                        columnInfo.DefaultValue = ((UInt32)Enum.Parse(propEf.ClrType, defaultValueText, true)).ToString();
                    }
                    else if (enumUnderType == typeof(UInt64))
                    {
                        columnInfo.DefaultValue = ((UInt64)Enum.Parse(propEf.ClrType, defaultValueText, true)).ToString();
                    }
                    else if (enumUnderType == typeof(UInt16))
                    {
                        columnInfo.DefaultValue = ((UInt16)Enum.Parse(propEf.ClrType, defaultValueText, true)).ToString();
                    }
                    else
                    {
                        // Enum underlying types not listed above, such as byte, keep the raw text.
                        columnInfo.DefaultValue = defaultValueText;
                    }
                }
                catch
                {

                }
            }
        }
        else
        {
            // Other types get a default only when they are one of the listed nullable
            // counterparts; e.g. a bool or a Guid? default is not copied.
            var value = propEf.GetDefaultValueSql() ?? propEf.GetDefaultValue()?.ToString();
            if (value != null)
            {
                if (propEf.ClrType == typeof(string) || propEf.ClrType == typeof(DateTime?) || propEf.ClrType == typeof(decimal?) || propEf.ClrType == typeof(float?) || propEf.ClrType == typeof(double?)
                       || propEf.ClrType == typeof(Int16?) || propEf.ClrType == typeof(UInt16?) || propEf.ClrType == typeof(Int32?) || propEf.ClrType == typeof(UInt32?)
                       || propEf.ClrType == typeof(Int64?) || propEf.ClrType == typeof(UInt64?)
                       || propEf.ClrType == typeof(DateTimeOffset?) || propEf.ClrType == typeof(DateOnly?))
                {
                    columnInfo.DefaultValue = value;
                }
            }

        }
    }

    /// <summary>
    /// Sets IsIdentity and, for date and time columns, SqlSugar's insert and update server-time
    /// flags from EF's ValueGenerated setting.
    /// </summary>
    private static void UpdateIsIdentity(this EntityColumnInfo columnInfo, IMutableProperty propEf)
    {
        // Only int or long keys generated on add become SqlSugar identity columns; other generated
        // date and time values map to server-time flags below.
        var sugarIsIdentity = (propEf.ValueGenerated == ValueGenerated.OnAdd)
             && propEf.IsKey() && (propEf.ClrType == typeof(int) || propEf.ClrType == typeof(long));
        if (sugarIsIdentity)
        {

            columnInfo.IsIdentity = sugarIsIdentity;
            // Returning here leaves the server-time flags untouched for identity columns.
            return;
        }

        columnInfo.IsIdentity = sugarIsIdentity;
        // Defaults, row versions and other keys keep their own values rather than the server time.
        var clrType = Nullable.GetUnderlyingType(propEf.ClrType) ?? propEf.ClrType;
        // Nullable types are unwrapped first, so DateTime? and DateTimeOffset? count as date
        // columns. Any other type has both flags cleared.
        if (clrType != typeof(DateTime) && clrType != typeof(DateTimeOffset))
        {
            columnInfo.UpdateServerTime = false;
            columnInfo.InsertServerTime = false;
        }
        else if (propEf.ValueGenerated == ValueGenerated.OnAdd)
        {
            columnInfo.InsertServerTime = true;
            columnInfo.UpdateServerTime = false;
        }
        else if (propEf.ValueGenerated == ValueGenerated.OnUpdate)
        {
            columnInfo.UpdateServerTime = true;
            columnInfo.InsertServerTime = false;
        }
        else if (propEf.ValueGenerated == ValueGenerated.OnAddOrUpdate)
        {
            // Example: a DateTime? configured with ValueGeneratedOnAddOrUpdate gets both insert
            // and update server time.
            columnInfo.UpdateServerTime = true;
            columnInfo.InsertServerTime = true;
        }
        else if (propEf.ValueGenerated == ValueGenerated.OnUpdateSometimes)
        {
            columnInfo.UpdateServerTime = true;
            columnInfo.InsertServerTime = false;
        }
        else
        {
            // ValueGenerated.Never leaves both server-time flags off.
            columnInfo.UpdateServerTime = false;
            columnInfo.InsertServerTime = false;
        }


    }
}

/*
 * Checks how ApplyConfigurationFromEFCoreToSqlSugar copies EF Core model metadata onto SqlSugar's
 * EntityInfo and EntityColumnInfo. Each test builds an EF model through Model. The Entity and
 * Column helpers then create SqlSugar info objects preset from the CLR type or property, run the
 * extension on them and return them, so the assertions see what the extension changed or kept. The
 * nested types are shaped to reach particular cases: inheritance between mapped and unmapped
 * types, a type implementing IDbEntityConfiguration, a type with no configured key, properties of
 * many kinds, and each kind of navigation.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Dalrafen.Abp.ORMCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SqlSugar;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;

namespace Dalrafen.Abp.SqlSugarCore.Tests;

/// <summary>EFModelToSqlSugarExtensions on EF models built here, filling SqlSugar's entity and column info.</summary>
public class MappingTests
{
    /// <summary>
    /// Base type that is never added to the model; only its derived Circle is mapped.
    /// </summary>
    public class Shape : Entity<int>
    {
        public string Name { get; set; } = "";
    }

    public class Circle : Shape
    {
        public double Radius { get; set; }
    }

    /// <summary>
    /// Implements IDbEntityConfiguration, and only its derived type is mapped to a table.
    /// </summary>
    public class Marked : Entity<int>, IDbEntityConfiguration
    {
    }

    public class MarkedChild : Marked
    {
    }

    /// <summary>
    /// Has an Id property but no Entity base and no configured key.
    /// </summary>
    public class Loose
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Explicit values, so a default of High can be checked as the stored number 2.
    /// </summary>
    public enum Tone
    {
        Low = 1,
        High = 2
    }

    /// <summary>
    /// Plain class, used as a reference-typed property that the mapping must ignore.
    /// </summary>
    public class Child
    {
    }

    /// <summary>
    /// Holds one property per case the column tests check: lengths, precision, generated values,
    /// defaults, a concurrency token, ignored shapes and JSON extra properties.
    /// </summary>
    public class Item : Entity<int>, IHasExtraProperties
    {
        public string Code { get; set; } = "";
        public string Body { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal Rate { get; set; }
        public decimal Ratio { get; set; }
        public DateTime Created { get; set; }
        public DateTime Changed { get; set; }
        public DateTime Touched { get; set; }
        public int Level { get; set; }
        public Tone Tone { get; set; }
        public string Stamp { get; set; } = "";
        public string Hidden { get; set; } = "";
        [NotMapped] public string Skipped { get; set; } = "";
        public string Computed => "";
        /// <summary>
        /// The array, list and class-typed properties are expected to be ignored, while the
        /// nullable int below stays mapped.
        /// </summary>
        public int[] Codes { get; set; } = [];
        public List<int> Tags { get; set; } = new();
        public Child? Child { get; set; }
        public int? Maybe { get; set; }
        public ExtraPropertyDictionary ExtraProperties { get; set; } = new();
    }

    /// <summary>
    /// Has one navigation of each kind: two one-to-many lists, a one-to-one reference and a
    /// reference whose foreign key sits on this side.
    /// </summary>
    public class Order : Entity<int>
    {
        public List<Line> Lines { get; set; } = new();
        /// <summary>
        /// A second list of Line with no inverse navigation, tied by LooseOrderId.
        /// </summary>
        public List<Line> Loose { get; set; } = new();
        public Invoice? Invoice { get; set; }
        public int CustomerId { get; set; }
        public Customer? Customer { get; set; }
    }

    public class Line : Entity<int>
    {
        public int OrderId { get; set; }
        public int LooseOrderId { get; set; }
        public Order? Order { get; set; }
    }

    public class Invoice : Entity<int>
    {
        public int OrderId { get; set; }
        public Order? Order { get; set; }
    }

    public class Customer : Entity<int>
    {
    }

    /// <summary>
    /// Returns the mutable model straight after the caller's configuration, so the tests read the
    /// model as configured.
    /// </summary>
    private static IMutableModel Model(Action<ModelBuilder> build)
    {
        var builder = new ModelBuilder();
        build(builder);
        return builder.Model;
    }

    /// <summary>
    /// Presets the table name to the CLR name, so a test can tell whether the extension replaced
    /// it.
    /// </summary>
    private static EntityInfo Entity<T>(IMutableModel model)
    {
        var info = new EntityInfo { Type = typeof(T), DbTableName = typeof(T).Name };
        model.ApplyConfigurationFromEFCoreToSqlSugar(info, typeof(T));
        return info;
    }

    /// <summary>
    /// Builds the column the way the tests expect SqlSugar to before the EF pass: the property name
    /// as column name, the given table or the CLR name, and the underlying type with Nullable
    /// unwrapped, e.g. int for int?.
    /// </summary>
    private static EntityColumnInfo Column<T>(IMutableModel model, string name, string? table = null)
    {
        var property = typeof(T).GetProperty(name)!;
        var column = new EntityColumnInfo
        {
            PropertyInfo = property, DbColumnName = name, DbTableName = table ?? typeof(T).Name,
            UnderType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType,
        };
        model.ApplyConfigurationFromEFCoreToSqlSugar(property, column);
        return column;
    }

    [Fact]
    public void Table_names_indexes_and_borrowing_by_a_base_type()
    {
        var model = Model(b =>
        {
            b.Entity<Circle>(e =>
            {
                e.ToTable("Circles");
                // A composite unique index with the second column descending; the expected name is
                // IX_ followed by the table and column names.
                e.HasIndex(x => new { x.Radius, x.Name }).IsDescending(false, true).IsUnique();
                e.HasIndex(x => x.Name);
            });
            b.Entity<MarkedChild>().ToTable("MarkedChildren");
        });
        var circle = Entity<Circle>(model);
        Assert.Equal("Circles", circle.DbTableName);
        var indexes = circle.Indexs!.ToDictionary(i => i.IndexName);
        // IsDescending(false, true) becomes Asc then Desc, one entry per column in declaration
        // order.
        Assert.Equal(new[] { OrderByType.Asc, OrderByType.Desc }, indexes["IX_Circles_Radius_Name"].OrderByTypes);
        Assert.Equal(new[] { OrderByType.Asc }, indexes["IX_Circles_Name"].OrderByTypes);
        Assert.Equal((true, false), (indexes["IX_Circles_Radius_Name"].IsUnique, indexes["IX_Circles_Name"].IsUnique));
        // Shape is not in the model, but it is expected to take the table name of its mapped
        // subtype Circle.
        Assert.Equal("Circles", Entity<Shape>(model).DbTableName);
        // Marked keeps its CLR name and gets no indexes, even though MarkedChild maps to
        // MarkedChildren.
        Assert.Equal("Marked", Entity<Marked>(model).DbTableName);
        Assert.Null(Entity<Marked>(model).Indexs);
    }

    [Fact]
    public void Column_types_lengths_flags_and_defaults()
    {
        var model = Model(b => b.Entity<Item>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedOnAdd();
            // Renamed with max length 12; the string is not required, so it stays nullable.
            e.Property(x => x.Code).HasColumnName("code").HasMaxLength(12);
            // Length -1 together with IsRequired is expected to become SqlSugar's list of
            // max-length text types and not nullable.
            e.Property(x => x.Body).HasMaxLength(-1).IsRequired();
            // Precision 18,2 gives Length 18 and 2 digits. Precision 9 alone leaves 0 digits.
            // Scale 4 alone gets Length 20.
            e.Property(x => x.Amount).HasPrecision(18, 2);
            e.Property(x => x.Rate).HasPrecision(9);
            e.Property(x => x.Ratio).Metadata.SetScale(4);
            // Generated on add with a SQL default: set as server time on insert only, not
            // identity, and the SQL text kept as DefaultValue.
            e.Property(x => x.Created).ValueGeneratedOnAdd().HasDefaultValueSql("now()");
            e.Property(x => x.Changed).ValueGeneratedOnUpdate();
            e.Property(x => x.Touched).ValueGeneratedOnAddOrUpdate();
            // An int with a literal default and on-add generation is expected to get the text "5"
            // and no server-time flag.
            e.Property(x => x.Level).HasDefaultValue(5).ValueGeneratedOnAdd();
            // An enum default is stored as its number, "2".
            e.Property(x => x.Tone).HasDefaultValue(Tone.High);
            // The concurrency token turns on update-version validation, and its literal default
            // "x" is not copied.
            e.Property(x => x.Stamp).IsConcurrencyToken().HasDefaultValue("x");
        }));
        var id = Column<Item>(model, "Id");
        // The configured key with on-add generation is read as primary key and identity, not as an
        // insert timestamp.
        Assert.Equal((true, true, false), (id.IsPrimarykey, id.IsIdentity, id.InsertServerTime));
        var code = Column<Item>(model, "Code");
        Assert.Equal(("code", 12, true), (code.DbColumnName, code.Length, code.IsNullable));
        Assert.Equal(("varcharmax,longtext,text,clob", false), (Column<Item>(model, "Body").DataType, Column<Item>(model, "Body").IsNullable));
        Assert.Equal((18, 2), (Column<Item>(model, "Amount").Length, Column<Item>(model, "Amount").DecimalDigits));
        Assert.Equal((9, 0), (Column<Item>(model, "Rate").Length, Column<Item>(model, "Rate").DecimalDigits));
        Assert.Equal((20, 4), (Column<Item>(model, "Ratio").Length, Column<Item>(model, "Ratio").DecimalDigits));
        var created = Column<Item>(model, "Created");
        Assert.Equal((false, true, false, "now()"), (created.IsIdentity, created.InsertServerTime, created.UpdateServerTime, created.DefaultValue));
        Assert.Equal((false, true), (Column<Item>(model, "Changed").InsertServerTime, Column<Item>(model, "Changed").UpdateServerTime));
        Assert.Equal((true, true), (Column<Item>(model, "Touched").InsertServerTime, Column<Item>(model, "Touched").UpdateServerTime));
        var level = Column<Item>(model, "Level");
        Assert.Equal(("5", "2", false, false), (level.DefaultValue, Column<Item>(model, "Tone").DefaultValue, level.InsertServerTime, level.UpdateServerTime));
        var stamp = Column<Item>(model, "Stamp");
        Assert.Equal((true, null), (stamp.IsEnableUpdateVersionValidation, stamp.DefaultValue));
        // ExtraProperties comes from IHasExtraProperties and is not configured in the model, yet
        // it is expected as a JSON column with the max-length text type.
        var extra = Column<Item>(model, "ExtraProperties");
        Assert.Equal((true, false, "varcharmax,longtext,text,clob"), (extra.IsJson, extra.IsIgnore, extra.DataType));
    }

    [Fact]
    public void Ignore_rules_and_keys()
    {
        var model = Model(b =>
        {
            // Only Hidden is ignored explicitly; the others in the list below are expected to be
            // ignored by attribute, getter-only shape or type.
            b.Entity<Item>(e => e.Ignore(x => x.Hidden));
            b.Entity<Loose>();
        });
        Assert.All(new[] { "Hidden", "Skipped", "Computed", "Codes", "Tags", "Child" }, name => Assert.True(Column<Item>(model, name).IsIgnore, name));
        // A string, a nullable int and an enum stay mapped.
        Assert.All(new[] { "Code", "Maybe", "Tone" }, name => Assert.False(Column<Item>(model, name).IsIgnore, name));
        Assert.True(Column<Item>(model, "Id").IsPrimarykey);
        // Loose has no key in this model, so Id is not set as a primary key.
        Assert.False(Column<Loose>(model, "Id").IsPrimarykey);
    }

    [Fact]
    public void Navigations_of_each_kind()
    {
        var model = Model(b =>
        {
            b.Entity<Order>(e =>
            {
                e.HasKey(x => x.Id);
                e.HasMany(x => x.Lines).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
                e.HasMany(x => x.Loose).WithOne().HasForeignKey(x => x.LooseOrderId);
                e.HasOne(x => x.Invoice).WithOne(x => x.Order).HasForeignKey<Invoice>(x => x.OrderId);
                e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId);
            });
            b.Entity<Line>().HasKey(x => x.Id);
            b.Entity<Invoice>().HasKey(x => x.Id);
            b.Entity<Customer>().HasKey(x => x.Id);
        });
        (NavigateType, string, string) Navigation<T>(string name)
        {
            // Reads the navigation info that the extension filled in; Name and Name2 are compared
            // as the two column names.
            var navigate = Column<T>(model, name).Navigat!;
            return (navigate.NavigatType, navigate.Name, navigate.Name2);
        }
        // For one-to-many, the first name is the foreign key on Line and the second is Order's
        // key, with or without an inverse navigation on Line.
        Assert.Equal((NavigateType.OneToMany, "OrderId", "Id"), Navigation<Order>("Lines"));
        Assert.Equal((NavigateType.OneToMany, "LooseOrderId", "Id"), Navigation<Order>("Loose"));
        Assert.Equal((NavigateType.ManyToOne, "OrderId", "Id"), Navigation<Line>("Order"));
        // One-to-one is read from each side: Order gives Id then OrderId, and Invoice gives the
        // reverse.
        Assert.Equal((NavigateType.OneToOne, "Id", "OrderId"), Navigation<Order>("Invoice"));
        Assert.Equal((NavigateType.OneToOne, "OrderId", "Id"), Navigation<Invoice>("Order"));
        // A reference whose other side is WithMany() is still expected as OneToOne, from
        // CustomerId on Order to Id on Customer.
        Assert.Equal((NavigateType.OneToOne, "CustomerId", "Id"), Navigation<Order>("Customer"));
    }
}

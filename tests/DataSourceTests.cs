/*
 * The jobs on SQLite in memory, with requests in JSON.
 */
namespace Talrenia.AspNetCore.DataSource.Tests;

using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Talrenia.AspNetCore.DataSource.EntityFrameworkCore;
using Xunit;

public sealed record Product(int Id, string Name, double Price);

public sealed class ShopDb(DbContextOptions options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
}

public class DataSourceTests
{
    /// <summary>
    /// Only "name" and "price" can be requested; any other name, Id included, throws.
    /// </summary>
    private static readonly DataSourceFieldMap<Product> Map = new DataSourceFieldMap<Product>().Add("name", p => p.Name).Add("price", p => p.Price);

    /// <summary>
    /// Prices 1 to 5 sorted descending give E D C B A, so page 2 of size 2 is C, B; the price sum
    /// over all rows is 15.
    /// </summary>
    private static readonly DataSourceRequest PageTwo = Request("""{"page":2,"pageSize":2,"sort":[{"field":"price","dir":"desc"},{"field":"name"}],"aggregates":[{"field":"price","aggregate":"sum"}]}""");

    /// <summary>
    /// The web defaults bind camelCase names such as "pageSize" to PageSize.
    /// </summary>
    private static DataSourceRequest Request(string json) => JsonSerializer.Deserialize<DataSourceRequest>(json, JsonSerializerOptions.Web)!;

    /// <summary>
    /// Five products, A to E, whose Id and Price both run from 1 to 5.
    /// </summary>
    private static IQueryable<Product> Products() => "ABCDE".Select((c, i) => new Product(i + 1, $"{c}", i + 1)).AsQueryable();

    private static ShopDb Db()
    {
        var db = new ShopDb(new DbContextOptionsBuilder().UseSqlite("Data Source=:memory:").Options);
        // An in-memory SQLite database lives only while its connection is open, so opening it
        // first keeps the schema and rows for the context's lifetime.
        db.Database.OpenConnection();
        db.Database.EnsureCreated();
        db.Products.AddRange(Products());
        db.SaveChanges();
        return db;
    }

    [Fact]
    public async Task DbSetShortcut()
    {
        using var db = Db();
        // The executor comes from the options here, not from the executor argument.
        var result = await db.Products.ToDataSourceResultAsync(PageTwo, Map, new DataSourceOptions().UseEntityFramework());
        Assert.Equal("CB", string.Concat(result.Data.Select(p => p.Name)));
        Assert.Equal(5, result.Total);
        Assert.Equal(15, result.Aggregates["price.sum"]);
    }

    [Fact]
    public async Task ProjectedAndHttpShortcuts()
    {
        using var db = Db();
        var rows = (await db.Products.ToDataSourceResultAsync(PageTwo, Map, p => p.Name)).Data;
        Assert.Equal(["C", "B"], rows);
        // The HTTP overload must yield Ok<DataSourceResult<string>> with the same rows as the
        // direct call.
        Assert.Equal(rows, Assert.IsType<Ok<DataSourceResult<string>>>(await db.Products.ToDataSourceHttpResultAsync(PageTwo, Map, p => p.Name)).Value!.Data);
    }

    [Fact]
    public async Task ExecutorFallsBackOnAPlainList()
    {
        // The source is a plain in-memory list, yet the expected page and sum match those from the
        // database.
        var result = await Products().ToDataSourceResultAsync(PageTwo, Map, executor: EntityFrameworkDataSourceExecutor.Instance);
        Assert.Equal("CB", string.Concat(result.Data.Select(p => p.Name)));
        Assert.Equal(15, result.Aggregates["price.sum"]);
    }

    [Theory]
    [InlineData("""{"sort":[{"field":"colour"}]}""", "field 'colour'")]
    [InlineData("""{"aggregates":[{"field":"price","aggregate":"median"}]}""", "aggregate 'median'")]
    public async Task UnknownNamesThrow(string json, string name)
    {
        // Each case needs an ArgumentException naming the bad value: the field map rejects
        // 'colour', and the aggregate switch rejects 'median'.
        Assert.Contains(name, (await Assert.ThrowsAsync<ArgumentException>(() => Products().ToDataSourceResultAsync(Request(json), Map))).Message);
    }
}

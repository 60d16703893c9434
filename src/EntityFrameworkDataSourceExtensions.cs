/*
 * Plugs the Entity Framework executor into DataSourceOptions and adds DbSet shortcuts that forward
 * to the general queryable overloads of ToDataSourceResultAsync and ToDataSourceHttpResultAsync.
 * Each shortcut null-checks the set through Query, then picks its executor through Executor before
 * the shared overload runs.
 */
namespace Talrenia.AspNetCore.DataSource.EntityFrameworkCore;

using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public static class EntityFrameworkDataSourceExtensions
{
    /// <summary>
    /// Replaces any executor already set and returns the same options, so calls can be chained.
    /// </summary>
    public static DataSourceOptions UseEntityFramework(this DataSourceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Executor = EntityFrameworkDataSourceExecutor.Instance;
        return options;
    }

    public static Task<DataSourceResult<T>> ToDataSourceResultAsync<T>(
        this DbSet<T> set,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        DataSourceOptions? options = null,
        CancellationToken cancellationToken = default)
        where T : class => Query(set).ToDataSourceResultAsync(request, map, options, Executor(options), cancellationToken);

    public static Task<DataSourceResult<TRow>> ToDataSourceResultAsync<T, TRow>(
        this DbSet<T> set,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        Expression<Func<T, TRow>> projection,
        DataSourceOptions? options = null,
        CancellationToken cancellationToken = default)
        where T : class => Query(set).ToDataSourceResultAsync(request, map, projection, options, Executor(options), cancellationToken);

    /// <summary>
    /// Works like the projected overload but hands back a ready HTTP response rather than the
    /// result object.
    /// </summary>
    public static Task<IResult> ToDataSourceHttpResultAsync<T, TRow>(
        this DbSet<T> set,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        Expression<Func<T, TRow>> projection,
        DataSourceOptions? options = null,
        CancellationToken cancellationToken = default)
        where T : class => Query(set).ToDataSourceHttpResultAsync(request, map, projection, options, Executor(options), cancellationToken);

    private static IQueryable<T> Query<T>(DbSet<T> set)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(set);
        // Typing the set as IQueryable makes the call site bind to the general overloads, which
        // take the executor as an argument.
        return set;
    }

    /// <summary>
    /// An executor set on options always wins. With null options, or options whose Executor is
    /// null, the Entity Framework instance is used, so calls that pass no options still run async
    /// queries.
    /// </summary>
    private static IDataSourceQueryExecutor Executor(DataSourceOptions? options) => options?.Executor ?? EntityFrameworkDataSourceExecutor.Instance;
}

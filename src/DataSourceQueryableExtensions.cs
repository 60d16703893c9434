/*
 * Overloads on IQueryable<T>: Total and aggregates over every row, then one sorted page.
 */
namespace Talrenia.AspNetCore.DataSource;

using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;

public static class DataSourceQueryableExtensions
{
    public static Task<DataSourceResult<T>> ToDataSourceResultAsync<T>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default) => query.ToDataSourceResultAsync(request, map, row => row, options, executor, cancellationToken);

    public static async Task<DataSourceResult<TRow>> ToDataSourceResultAsync<T, TRow>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        Expression<Func<T, TRow>> projection,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default)
    {
        // Precedence is the explicit argument, then options.Executor, then the synchronous
        // default.
        executor ??= options?.Executor ?? DataSourceQueryExecutor.Default;
        // Counted before sorting and paging, so Total is every row: 5 in the tests, although the
        // page holds 2.
        var total = await executor.CountAsync(query, cancellationToken);
        Dictionary<string, double?> aggregates = [];
        foreach (var aggregate in request.Aggregates)
        {
            // An unknown field name throws ArgumentException here, before any aggregate or page is
            // read.
            var field = map[aggregate.Field];
            // Converting the field's body to double? lets int, double or decimal members share the
            // nullable Sum, Average, Min and Max overloads, which give null instead of throwing
            // when there are no rows.
            var value = Expression.Lambda<Func<T, double?>>(Expression.Convert(field.Body, typeof(double?)), field.Parameters);
            Expression<Func<IQueryable<T>, double?>> scalar = aggregate.Aggregate switch
            {
                "sum" => rows => rows.Sum(value),
                "average" => rows => rows.Average(value),
                "min" => rows => rows.Min(value),
                "max" => rows => rows.Max(value),
                _ => throw new ArgumentException($"Unknown aggregate '{aggregate.Aggregate}'."),
            };
            // Keys are "field.aggregate", such as "price.sum"; a repeated pair runs again and
            // overwrites the earlier value.
            aggregates[$"{aggregate.Field}.{aggregate.Aggregate}"] = await executor.ScalarAsync(query, scalar, cancellationToken);
        }

        var rows = query;
        foreach (var sort in request.Sort)
        {
            var field = map[sort.Field];
            // Only the first sort sees rows still equal to query, so it becomes OrderBy and later
            // ones become ThenBy; "desc" adds Descending, and any other Dir, null included, sorts
            // ascending.
            var method = (rows == query ? "OrderBy" : "ThenBy") + (sort.Dir == "desc" ? "Descending" : "");
            // Builds Queryable.<method><T, field type> and quotes the lambda so it stays an
            // expression tree the provider can translate.
            rows = rows.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), field.ReturnType], rows.Expression, Expression.Quote(field)));
        }

        // A PageSize of zero or less returns every sorted row.
        if (request.PageSize > 0)
        {
            // Page counts from 1: page 2 of size 2 skips 2 rows and takes 2.
            rows = rows.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize);
        }

        // The projection runs after paging, so sort and aggregate fields always refer to members
        // of T, not of TRow.
        return new(await executor.ToListAsync(rows.Select(projection), cancellationToken), total, aggregates);
    }

    public static async Task<IResult> ToDataSourceHttpResultAsync<T, TRow>(
        this IQueryable<T> query,
        DataSourceRequest request,
        DataSourceFieldMap<T> map,
        Expression<Func<T, TRow>> projection,
        DataSourceOptions? options = null,
        IDataSourceQueryExecutor? executor = null,
        CancellationToken cancellationToken = default) => Results.Ok(await query.ToDataSourceResultAsync(request, map, projection, options, executor, cancellationToken));
}

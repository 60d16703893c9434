/*
 * Executors of counts, rows and aggregates; Default runs them synchronously, for in-memory queries.
 */
namespace Talrenia.AspNetCore.DataSource;

using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

/// <summary>
/// The three calls through which ToDataSourceResultAsync reads data: one count, one scalar per
/// requested aggregate, and one list for the page.
/// </summary>
public interface IDataSourceQueryExecutor
{
    Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken cancellationToken);

    Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken);

    /// <summary>
    /// The aggregate takes the whole query and returns one value, as in rows =&gt; rows.Sum(value),
    /// so it can run as a single query.
    /// </summary>
    Task<TResult> ScalarAsync<TSource, TResult>(IQueryable<TSource> query, Expression<Func<IQueryable<TSource>, TResult>> aggregate, CancellationToken cancellationToken);
}

public sealed class DataSourceQueryExecutor : IDataSourceQueryExecutor
{
    public static DataSourceQueryExecutor Default { get; } = new();

    /// <summary>
    /// Runs at once on the calling thread and wraps the count in a finished task; the token is not
    /// observed.
    /// </summary>
    public Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) => Task.FromResult(query.Count());

    public Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) => Task.FromResult(query.ToList());

    /// <summary>
    /// Compiles the aggregate lambda and invokes it on the query, so the Queryable call inside it
    /// still goes through the query's provider.
    /// </summary>
    public Task<TResult> ScalarAsync<TSource, TResult>(IQueryable<TSource> query, Expression<Func<IQueryable<TSource>, TResult>> aggregate, CancellationToken cancellationToken) => Task.FromResult(aggregate.Compile()(query));

    /// <summary>
    /// Puts the query's expression tree in place of the aggregate's parameter, giving one
    /// expression such as Queryable.Sum(query.Expression, value).
    /// </summary>
    public static Expression Bind<TSource, TResult>(IQueryable<TSource> query, Expression<Func<IQueryable<TSource>, TResult>> aggregate) => ReplacingExpressionVisitor.Replace(aggregate.Parameters[0], query.Expression, aggregate.Body);
}

public sealed class DataSourceOptions
{
    /// <summary>
    /// Read only when no executor argument is given; null here falls through to
    /// DataSourceQueryExecutor.Default.
    /// </summary>
    public IDataSourceQueryExecutor? Executor { get; set; }
}

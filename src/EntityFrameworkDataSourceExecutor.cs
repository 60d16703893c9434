/*
 * Runs counts, row lists and aggregates through Entity Framework Core's async operators when the
 * query's provider supports async execution, and otherwise hands the same call to
 * DataSourceQueryExecutor.Default. Each method checks the provider on every call, so one instance
 * serves both database queries and plain in-memory ones.
 */
namespace Talrenia.AspNetCore.DataSource.EntityFrameworkCore;

using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

public sealed class EntityFrameworkDataSourceExecutor : IDataSourceQueryExecutor
{
    /// <summary>
    /// The class holds no fields, so this one shared instance can serve every request.
    /// </summary>
    public static EntityFrameworkDataSourceExecutor Instance { get; } = new();

    public Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // An in-memory list turned into a queryable has no async provider, and Entity Framework
        // Core's CountAsync throws on such a source, so it takes the default path.
        return query.Provider is not IAsyncQueryProvider ? DataSourceQueryExecutor.Default.CountAsync(query, cancellationToken) : query.CountAsync(cancellationToken);
    }

    public Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return query.Provider is not IAsyncQueryProvider ? DataSourceQueryExecutor.Default.ToListAsync(query, cancellationToken) : query.ToListAsync(cancellationToken);
    }

    public Task<TResult> ScalarAsync<TSource, TResult>(IQueryable<TSource> query, Expression<Func<IQueryable<TSource>, TResult>> aggregate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(aggregate);
        // The aggregate is bound to the query and run by the provider, which returns the awaited
        // Task of the result.
        return query.Provider is not IAsyncQueryProvider provider ? DataSourceQueryExecutor.Default.ScalarAsync(query, aggregate, cancellationToken) : provider.ExecuteAsync<Task<TResult>>(DataSourceQueryExecutor.Bind(query, aggregate), cancellationToken);
    }
}

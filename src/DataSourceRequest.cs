/*
 * A data grid's request, bound from JSON, and its answer; aggregates are keyed "field.aggregate".
 */
namespace Talrenia.AspNetCore.DataSource;

public sealed class DataSourceRequest
{
    public int Page { get; set; } = 1;

    public int PageSize { get; set; }

    public List<DataSourceSort> Sort { get; set; } = [];

    public List<DataSourceAggregate> Aggregates { get; set; } = [];
}

public sealed record DataSourceSort(string Field, string? Dir);

public sealed record DataSourceAggregate(string Field, string Aggregate);

public sealed record DataSourceResult<T>(List<T> Data, int Total, Dictionary<string, double?> Aggregates);

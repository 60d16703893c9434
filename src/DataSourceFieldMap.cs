/*
 * The field names that a request may use, each mapped to a member of T.
 */
namespace Talrenia.AspNetCore.DataSource;

using System.Linq.Expressions;

public sealed class DataSourceFieldMap<T>
{
    private readonly Dictionary<string, LambdaExpression> fields = [];

    public DataSourceFieldMap<T> Add<TValue>(string name, Expression<Func<T, TValue>> field)
    {
        fields[name] = field;
        return this;
    }

    internal LambdaExpression this[string name] => fields.TryGetValue(name, out var field) ? field : throw new ArgumentException($"Unknown field '{name}'.");
}

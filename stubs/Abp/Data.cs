// Stand-in for Volo.Abp.Data (not served here): the connection string name and a data filter
// that can be switched off for the current async flow.
using System.Collections.Immutable;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Data;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class ConnectionStringNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

public interface IDataFilter
{
    IDisposable Disable<TFilter>() where TFilter : class;

    bool IsEnabled<TFilter>() where TFilter : class;
}

public class DataFilter : IDataFilter, ISingletonDependency
{
    private readonly AsyncLocal<ImmutableHashSet<Type>> _disabled = new();

    public IDisposable Disable<TFilter>() where TFilter : class
    {
        var before = _disabled.Value ?? [];
        _disabled.Value = before.Add(typeof(TFilter));
        return new DisposeAction(() => _disabled.Value = before);
    }

    public bool IsEnabled<TFilter>() where TFilter : class => _disabled.Value?.Contains(typeof(TFilter)) != true;
}

// Stand-in for Winton.Extensions.Configuration.Consul (not served here). AddConsul reads one key
// through the Consul client: a JSON settings document whose keys override the sources added
// before it. ReloadOnChange is taken but not acted on: the key is read once, not watched.
using Consul;
using Microsoft.Extensions.Configuration;

namespace Winton.Extensions.Configuration.Consul;

public class ConsulLoadExceptionContext(Exception exception)
{
    public Exception Exception { get; } = exception;
}

public class ConsulConfigurationSource(string key) : ConfigurationProvider, IConfigurationSource
{
    public Action<ConsulClientConfiguration> ConsulConfigurationOptions { get; set; }

    public bool Optional { get; set; }

    public bool ReloadOnChange { get; set; }

    public Action<ConsulLoadExceptionContext> OnLoadException { get; set; }

    public IConfigurationProvider Build(IConfigurationBuilder builder) => this;

    public override void Load()
    {
        try
        {
            using var client = new ConsulClient(ConsulConfigurationOptions);
            var value = client.KV.Get(key).GetAwaiter().GetResult().Response?.Value ?? throw new KeyNotFoundException($"Consul has no key '{key}'.");
            Data = new ConfigurationBuilder().AddJsonStream(new MemoryStream(value)).Build().AsEnumerable()
                .Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            OnLoadException?.Invoke(new ConsulLoadExceptionContext(exception));
            if (!Optional)
            {
                throw;
            }
        }
    }
}

public static class ConsulConfigurationExtensions
{
    public static IConfigurationBuilder AddConsul(this IConfigurationBuilder builder, string key, Action<ConsulConfigurationSource> options)
    {
        var source = new ConsulConfigurationSource(key);
        options(source);
        return builder.Add(source);
    }
}

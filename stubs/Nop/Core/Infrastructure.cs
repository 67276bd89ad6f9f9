// Stand-in for nopCommerce (not its source): service locator and file provider (Nop.Core.Infrastructure).
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Resolves services.</summary>
public interface IEngine
{
    /// <summary>The service from the current request's scope, else from the root provider.</summary>
    T Resolve<T>() where T : class;
}

/// <summary>Engine over the host's service provider.</summary>
public class NopEngine : IEngine
{
    /// <summary>The root service provider (set by the host when the app is built).</summary>
    public IServiceProvider ServiceProvider { get; set; }

    public T Resolve<T>() where T : class
    {
        if (ServiceProvider == null)
            throw new InvalidOperationException("The engine has no service provider; the host sets EngineContext.Current.ServiceProvider at start.");

        var requestServices = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
        return (requestServices ?? ServiceProvider).GetRequiredService<T>();
    }
}

/// <summary>Access to the one engine.</summary>
public static class EngineContext
{
    private static readonly NopEngine _engine = new();

    public static NopEngine Current => _engine;
}

/// <summary>File access relative to the application root.</summary>
public interface INopFileProvider
{
    /// <summary>True when the file exists.</summary>
    bool FileExists(string filePath);

    /// <summary>The physical path of a virtual path ("~/…" or "/…", relative to the root).</summary>
    string MapPath(string path);
}

/// <summary>File provider over a root folder the host gives.</summary>
public class NopFileProvider : INopFileProvider
{
    private readonly string _root;

    public NopFileProvider(string rootPath)
    {
        _root = Path.GetFullPath(rootPath);
    }

    public bool FileExists(string filePath) => File.Exists(filePath);

    public string MapPath(string path)
    {
        path = (path ?? string.Empty).Replace('\\', '/');
        if (path.StartsWith("~"))
            path = path[1..];

        path = path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(_root, path);
    }
}

/// <summary>A plugin's start-up: services to register and middleware to add.</summary>
public interface INopStartup
{
    /// <summary>Registers services.</summary>
    void ConfigureServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration);

    /// <summary>Adds middleware.</summary>
    void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder application);

    /// <summary>Order of the start-ups (lower first).</summary>
    int Order { get; }
}

// Stand-in for nopCommerce (not its source): route providers and the URL helper (Nop.Web.Framework.Mvc.Routing).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

/// <summary>Registers a plugin's routes.</summary>
public interface IRouteProvider
{
    /// <summary>Maps the routes.</summary>
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

    /// <summary>Order of registration (higher first).</summary>
    int Priority { get; }
}

/// <summary>Base of route providers.</summary>
public abstract class BaseRouteProvider
{
    /// <summary>The language part of route templates: none here (no language in URLs).</summary>
    protected string GetLanguageRoutePattern()
    {
        return string.Empty;
    }
}

/// <summary>URLs of store pages.</summary>
public interface INopUrlHelper
{
    /// <summary>The URL of the topic page with the system name.</summary>
    Task<string> RouteTopicUrlAsync(string systemName);
}

/// <summary>Builds topic URLs as "/t/{systemName}" under the request's base path.</summary>
public class NopUrlHelper : INopUrlHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public NopUrlHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Task<string> RouteTopicUrlAsync(string systemName)
    {
        ArgumentException.ThrowIfNullOrEmpty(systemName);

        var pathBase = _httpContextAccessor.HttpContext?.Request.PathBase ?? PathString.Empty;
        return Task.FromResult(pathBase.Add("/t/" + Uri.EscapeDataString(systemName)).ToString());
    }
}

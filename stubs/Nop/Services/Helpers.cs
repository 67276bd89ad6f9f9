// Stand-in for nopCommerce (not its source): web helper (Nop.Services.Helpers.IWebHelper) over the current request.
using Microsoft.AspNetCore.Http;
using Nop.Core;

namespace Nop.Services.Helpers;

/// <summary>Facts about the current request.</summary>
public interface IWebHelper
{
    /// <summary>The store's base address with a trailing slash, e.g. "https://shop.example/".</summary>
    string GetStoreLocation(bool? useSsl = null);

    /// <summary>"https" or "http".</summary>
    string GetCurrentRequestProtocol();

    /// <summary>The client's IP address; empty without a request.</summary>
    string GetCurrentIpAddress();
}

/// <summary><see cref="IWebHelper"/> from the HTTP context, falling back to the current store's URL outside a request.</summary>
public class WebHelper : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IStoreContext _storeContext;

    public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
    {
        _httpContextAccessor = httpContextAccessor;
        _storeContext = storeContext;
    }

    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request != null && request.Host.HasValue)
        {
            var scheme = (useSsl ?? request.IsHttps) ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            return $"{scheme}://{request.Host}{request.PathBase}".TrimEnd('/') + "/";
        }

        // the in-memory store context completes at once
        var url = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? string.Empty;
        if (url.Length == 0)
            return url;

        return url.TrimEnd('/') + "/";
    }

    public string GetCurrentRequestProtocol()
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request != null)
            return request.IsHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

        return GetStoreLocation().StartsWith(Uri.UriSchemeHttps + "://", StringComparison.OrdinalIgnoreCase)
            ? Uri.UriSchemeHttps
            : Uri.UriSchemeHttp;
    }

    public string GetCurrentIpAddress()
    {
        var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
        if (address == null)
            return string.Empty;

        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        return address.ToString();
    }
}

using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Events;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Infrastructure.Cache;

/// <summary>
/// Model cache event consumer (used for caching of presentation layer models)
/// </summary>
public class ModelCacheEventConsumer
{
    /// <summary>
    /// Key for caching
    /// </summary>
    public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

    public static CacheKey THEMES_PATH_CacheKey => new CacheKey(THEMES_PATH);
}

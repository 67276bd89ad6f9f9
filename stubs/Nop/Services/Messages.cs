// Stand-in for nopCommerce (not its source): admin notifications (Nop.Services.Messages), kept for the next page render.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Nop.Services.Messages;

/// <summary>Kind of a notification.</summary>
public enum NotifyType
{
    Success,
    Error,
    Warning
}

/// <summary>One notification.</summary>
public class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    /// <summary>Milliseconds the message stays on screen; 0 = until closed.</summary>
    public int Timeout { get; set; }
}

/// <summary>Messages for the user shown on the next page render.</summary>
public interface INotificationService
{
    void SuccessNotification(string message, bool persistForTheNextRequest = true, int timeout = 0);

    void ErrorNotification(string message, bool persistForTheNextRequest = true, int timeout = 0);

    void WarningNotification(string message, bool persistForTheNextRequest = true, int timeout = 0);

    /// <summary>The pending notifications (of this request and those kept for it), removed once taken.</summary>
    IList<NotifyData> TakeNotifications();
}

/// <summary><see cref="INotificationService"/>: notifications kept for the next request go to the session, the others to the request's items.</summary>
public class NotificationService : INotificationService
{
    private const string Key = "nop.notifications";

    private readonly IHttpContextAccessor _httpContextAccessor;

    public NotificationService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public void SuccessNotification(string message, bool persistForTheNextRequest = true, int timeout = 0)
        => Add(NotifyType.Success, message, persistForTheNextRequest, timeout);

    public void ErrorNotification(string message, bool persistForTheNextRequest = true, int timeout = 0)
        => Add(NotifyType.Error, message, persistForTheNextRequest, timeout);

    public void WarningNotification(string message, bool persistForTheNextRequest = true, int timeout = 0)
        => Add(NotifyType.Warning, message, persistForTheNextRequest, timeout);

    public IList<NotifyData> TakeNotifications()
    {
        var context = _httpContextAccessor.HttpContext;
        if (context == null)
            return new List<NotifyData>();

        var result = new List<NotifyData>();
        var session = GetSession(context);
        if (session?.GetString(Key) is string json)
        {
            result.AddRange(JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? new List<NotifyData>());
            session.Remove(Key);
        }

        if (context.Items[Key] is List<NotifyData> current)
        {
            result.AddRange(current);
            context.Items.Remove(Key);
        }

        return result;
    }

    private void Add(NotifyType type, string message, bool persistForTheNextRequest, int timeout)
    {
        var context = _httpContextAccessor.HttpContext
            ?? throw new InvalidOperationException("Notifications need an HTTP request.");

        var data = new NotifyData { Type = type, Message = message ?? string.Empty, Timeout = timeout };
        var session = persistForTheNextRequest ? GetSession(context) : null;
        if (session != null)
        {
            var list = session.GetString(Key) is string json
                ? JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? new List<NotifyData>()
                : new List<NotifyData>();
            list.Add(data);
            session.SetString(Key, JsonConvert.SerializeObject(list));
            return;
        }

        if (context.Items[Key] is not List<NotifyData> items)
            context.Items[Key] = items = new List<NotifyData>();

        items.Add(data);
    }

    private static ISession GetSession(HttpContext context)
    {
        // no session middleware: the request's items are used instead
        return context.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;
    }
}

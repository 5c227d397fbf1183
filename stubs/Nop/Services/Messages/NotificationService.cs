// Stand-in for nopCommerce (the host program): messages shown to the admin on the next page. Written from the plug-in's callers.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// Whether the page must HTML-encode the message.
    /// </summary>
    public bool Encode { get; set; }
}

public interface INotificationService
{
    void SuccessNotification(string message);

    void WarningNotification(string message);

    void ErrorNotification(string message);

    /// <summary>
    /// Shows the exception's message, and logs the exception.
    /// </summary>
    Task ErrorNotificationAsync(Exception exception);
}

/// <summary>
/// Keeps the messages of the request as a JSON list of NotifyData in TempData[NotificationListKey] until a page shows them.
/// </summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor,
    ITempDataDictionaryFactory tempDataDictionaryFactory,
    ILogger logger) : INotificationService
{
    public const string NotificationListKey = "nop.notifications";

    protected virtual void PrepareTempData(NotifyType type, string message, bool encode)
    {
        if (httpContextAccessor.HttpContext is not { } context)
            return;

        var tempData = tempDataDictionaryFactory.GetTempData(context);
        var messages = tempData.Peek(NotificationListKey) is string json
            ? JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? []
            : [];
        messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[NotificationListKey] = JsonConvert.SerializeObject(messages);
    }

    public virtual void SuccessNotification(string message) => PrepareTempData(NotifyType.Success, message, true);

    public virtual void WarningNotification(string message) => PrepareTempData(NotifyType.Warning, message, true);

    public virtual void ErrorNotification(string message) => PrepareTempData(NotifyType.Error, message, true);

    public virtual async Task ErrorNotificationAsync(Exception exception)
    {
        if (exception is null)
            return;

        await logger.ErrorAsync(exception.Message, exception);

        ErrorNotification(exception.Message);
    }
}

using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Agent;

/// <summary>Shows service-centre messages to the signed-in user.</summary>
public interface IServiceCenterMessageNotifier
{
    void Notify(IReadOnlyList<ServiceCenterMessage> messages);
}

/// <summary>Raised before messages are shown.</summary>
public sealed class ServiceCenterMessagePromptingEventArgs(IReadOnlyList<ServiceCenterMessage> messages) : EventArgs
{
    public IReadOnlyList<ServiceCenterMessage> Messages { get; } = messages;
}

/// <summary>
/// Polls the signed "messages" feed and prompts once for each unread message whose display
/// policy asks for it, remembering what was shown in the notification state store.
/// </summary>
public sealed class ServiceCenterMessageMonitor : IDisposable
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(30);
    private readonly ElnoRaPaths _paths;
    private readonly IServiceCenterMessageNotifier _notifier;
    private readonly ServiceCenterMessageStateStore _readState;
    private readonly ServiceCenterMessageNotificationStateStore _notificationState;
    private ServiceCenterContentService? _content;
    private readonly bool _ownsContent;

    public ServiceCenterMessageMonitor(
        ElnoRaPaths paths,
        IServiceCenterMessageNotifier notifier,
        ServiceCenterContentService? content)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        _readState = new ServiceCenterMessageStateStore(paths);
        _notificationState = new ServiceCenterMessageNotificationStateStore(paths);
        _content = content;
        // The service is disposed only when this monitor creates it itself. A caller-supplied
        // service stays the caller's to dispose.
        _ownsContent = content is null;
    }

    public event EventHandler<ServiceCenterMessagePromptingEventArgs>? Prompting;

    /// <summary>Refreshes the feed and prompts for the messages <see cref="SelectPrompts"/> picks.</summary>
    public async Task<IReadOnlyList<ServiceCenterMessage>> CheckAsync(CancellationToken cancellationToken)
    {
        // When no service was supplied, it is created on the first check and reused after that.
        _content ??= new ServiceCenterContentService(_paths);
        var feed = await _content.LoadAsync("messages", cancellationToken).ConfigureAwait(false);
        // Without claims, nothing is prompted and the notification state is left untouched.
        if (feed.Claims is null)
        {
            return [];
        }
        var messages = ServiceCenterContentProjector.Messages(
            feed.Claims.Items ?? [], DateTimeOffset.UtcNow, _content.TrustedHost);
        var ids = messages.Select(item => item.Id).ToArray();
        // The same id list is passed to Save below, so state is kept for the messages currently in
        // the feed.
        var notified = _notificationState.Load(ids);
        var prompts = SelectPrompts(messages, _readState.Load(ids), notified, feed.Claims.ContentVersion);
        if (prompts.Count == 0)
        {
            return prompts;
        }
        // Prompting fires before the notifier. State is saved only after Notify returns, so if
        // Notify throws, the messages are prompted again on the next check.
        Prompting?.Invoke(this, new ServiceCenterMessagePromptingEventArgs(prompts));
        _notifier.Notify(prompts);
        _notificationState.Save(
            notified with
            {
                FeedContentVersion = feed.Claims.ContentVersion,
                NotifiedIds = [.. notified.NotifiedIds.Concat(prompts.Select(item => item.Id)).Distinct(StringComparer.Ordinal)]
            },
            ids);
        return prompts;
    }

    /// <summary>
    /// Unread, undismissed messages that ask to be shown: "once-per-message" ones not yet
    /// notified, "once-per-version" ones not yet notified for this feed version.
    /// "message-center" messages only appear in the message centre.
    /// </summary>
    public static IReadOnlyList<ServiceCenterMessage> SelectPrompts(
        IReadOnlyList<ServiceCenterMessage> messages,
        ServiceCenterMessageState readState,
        ServiceCenterMessageNotificationState notificationState,
        string feedContentVersion)
    {
        // A changed feed version makes every unread "once-per-version" message eligible again,
        // even if it was already notified.
        var sameVersion = string.Equals(notificationState.FeedContentVersion, feedContentVersion, StringComparison.Ordinal);
        return messages
            .Where(item => !readState.ReadIds.Contains(item.Id, StringComparer.Ordinal)
                && !readState.DismissedIds.Contains(item.Id, StringComparer.Ordinal))
            .Where(item => item.DisplayPolicy switch
            {
                "once-per-message" => !notificationState.NotifiedIds.Contains(item.Id, StringComparer.Ordinal),
                "once-per-version" => !sameVersion || !notificationState.NotifiedIds.Contains(item.Id, StringComparer.Ordinal),
                _ => false
            })
            .ToArray();
    }

    public void Dispose()
    {
        // This disposes only a service this monitor created; a caller-supplied one is left alone.
        if (_ownsContent)
        {
            _content?.Dispose();
        }
    }
}

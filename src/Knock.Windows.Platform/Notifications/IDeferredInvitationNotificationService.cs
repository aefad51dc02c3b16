/*
 * Declares showing deferred invitation notifications, removing one by invitation id, and raising
 * Activated when one is acted on; implementations are disposable.
 */
namespace Knock.Windows.Platform.Notifications;

public interface IDeferredInvitationNotificationService : IDisposable
{
    event EventHandler<InvitationNotificationActivatedEventArgs>? Activated;

    void Register();

    void Show(DeferredInvitationNotification invitation);

    ValueTask RemoveAsync(string invitationId, CancellationToken cancellationToken = default);
}

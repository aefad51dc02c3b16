/*
 * Drives an invitation window through a set of visual states and exposes every text, icon and
 * visibility its views bind to. Load puts an invitation in the Ready state; BeginAcceptNote and
 * BeginDecline open a note composer; AcceptAsync and SubmitNoteAsync both go through SubmitAsync,
 * which calls the runtime and maps its result to Unavailable, back to Ready or the composer with
 * an error, AcceptedTaskNeedsRetry, or a CloseRequested event. RetryAcceptedTaskAsync repeats the
 * task-opening step from AcceptedTaskNeedsRetry. Most display properties are computed from State,
 * _submittingDecision and _noteDecision, so each setter must raise change notifications for the
 * properties that depend on it.
 */
using Knock.Windows.App.Presentation;
using Knock.Windows.App.Runtime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Knock.Windows.App.ViewModels;

public sealed class InvitationViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the two calls that reach outside this class: responding to the invitation and
    /// retrying the accepted task.
    /// </summary>
    private readonly IWindowsAppRuntime _runtime;
    private InvitationPresentation? _invitation;
    private InvitationVisualState _state;
    /// <summary>
    /// Which decision the note composer is collecting; set only by BeginNote and read by
    /// IsDeclineNote, the note labels and SubmitNoteAsync.
    /// </summary>
    private InvitationDecision _noteDecision;
    /// <summary>
    /// Decision of the current or latest submission: in Submitting, Accept selects the running view
    /// and Decline keeps the request visible with the sending label.
    /// </summary>
    private InvitationDecision _submittingDecision;
    private string _note;
    private string? _errorMessage;
    /// <summary>
    /// True from the start of a submission until it is cancelled, fails, goes stale or needs a
    /// retry; it stays true after a success that raises CloseRequested, and Load resets it.
    /// </summary>
    private bool _ownsResolutionOutcome;
    private ImageSource? _avatarImageSource;

    public InvitationViewModel(IWindowsAppRuntime runtime)
    {
        _runtime = runtime;
        _note = string.Empty;
    }

    public event EventHandler? StateChanged;
    public event EventHandler? CloseRequested;

    public InvitationPresentation? Invitation
    {
        get => _invitation;
        private set
        {
            // SetProperty returns false when the default equality comparer finds the values equal,
            // so setting the same invitation again skips rebuilding the avatar and all
            // notifications below.
            if (!SetProperty(ref _invitation, value))
            {
                return;
            }

            // Written to the field directly, so AvatarImageSource has to be announced by hand
            // below; a null or non-https URL gives null.
            _avatarImageSource = CreateAvatarImageSource(value?.AvatarUrl);
            // These properties have no backing fields of their own, so bindings only refresh them
            // through these explicit notifications.
            OnPropertyChanged(nameof(InviterDisplayName));
            OnPropertyChanged(nameof(InviterRelationship));
            OnPropertyChanged(nameof(Goal));
            OnPropertyChanged(nameof(RequestNote));
            OnPropertyChanged(nameof(RequestNoteVisibility));
            OnPropertyChanged(nameof(AvatarInitials));
            OnPropertyChanged(nameof(AvatarImageSource));
            OnPropertyChanged(nameof(AvatarAutomationName));
            OnPropertyChanged(nameof(InvitationAutomationName));
            OnPropertyChanged(nameof(RunningTitle));
            OnPropertyChanged(nameof(RunningAutomationName));
        }
    }

    public InvitationVisualState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value))
            {
                return;
            }

            NotifyVisualStateProperties();
            // Raised after the derived properties are announced, and only when the state actually
            // changes.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string Note
    {
        get => _note;
        set
        {
            // For decline notes CanSubmitNote depends on the text, so it is recomputed on every
            // edit.
            if (SetProperty(ref _note, value))
            {
                OnPropertyChanged(nameof(CanSubmitNote));
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // The message is rewritten before comparison, so the stored and compared value is the
            // rewritten one; null passes through as null.
            value = ChatGptFacingCopy(value);
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(IsErrorOpen));
            }
        }
    }

    public string InviterDisplayName => Invitation?.InviterDisplayName ?? "Invitation Knock";
    public string InviterRelationship => "would like to hand you this task";
    public string Goal => Invitation?.Goal ?? string.Empty;
    public string? RequestNote => Invitation?.RequestNote;
    /// <summary>
    /// A note made only of whitespace counts as absent and collapses the note area.
    /// </summary>
    public Visibility RequestNoteVisibility => string.IsNullOrWhiteSpace(RequestNote)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public string AvatarInitials => InitialsFor(Invitation?.InviterDisplayName);
    public ImageSource? AvatarImageSource => _avatarImageSource;
    public string AvatarAutomationName => $"{InviterDisplayName} avatar";
    public string InvitationAutomationName => Invitation is null
        ? "Knock request"
        : $"Knock request from {Invitation.InviterDisplayName}: {Invitation.Goal}";
    public Visibility LoadingVisibility =>
        State == InvitationVisualState.Loading ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only accept submissions switch to the running view; a decline submission stays in the
    /// standard shell.
    /// </summary>
    public bool IsRunningRequest => State == InvitationVisualState.Submitting
        && _submittingDecision == InvitationDecision.Accept;
    public Visibility StandardShellVisibility => IsRunningRequest
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility RunningVisibility => IsRunningRequest
        ? Visibility.Visible
        : Visibility.Collapsed;
    public Visibility RequestVisibility => State switch
    {
        InvitationVisualState.Ready or InvitationVisualState.EditingNote => Visibility.Visible,
        InvitationVisualState.Submitting when _submittingDecision == InvitationDecision.Decline => Visibility.Visible,
        _ => Visibility.Collapsed
    };
    public Visibility ActionsVisibility =>
        State == InvitationVisualState.Ready ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoteComposerVisibility =>
        State == InvitationVisualState.EditingNote ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SubmittingVisibility =>
        State == InvitationVisualState.Submitting && _submittingDecision == InvitationDecision.Decline
            ? Visibility.Visible
            : Visibility.Collapsed;
    public Visibility ResultVisibility => State is InvitationVisualState.Accepted
        or InvitationVisualState.Declined
        or InvitationVisualState.AcceptedTaskNeedsRetry
        or InvitationVisualState.Unavailable
        ? Visibility.Visible
        : Visibility.Collapsed;
    public bool IsErrorOpen => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool IsDeclineNote => _noteDecision == InvitationDecision.Decline;
    public bool OwnsResolutionOutcome => _ownsResolutionOutcome;
    public string NoteTitle => IsDeclineNote ? "Why are you declining?" : "Add a note";
    public string NotePlaceholder => IsDeclineNote ? "Briefly explain why you are declining" : "Optional context to share";
    public string NoteAutomationName => IsDeclineNote ? "Decline reason, required" : "Acceptance note, optional";
    public string NoteSubmitLabel => IsDeclineNote ? "Send decline" : "Accept and send";
    /// <summary>
    /// Accept notes may be empty; a decline note needs non-whitespace text, so a decline note of "
    /// " gives false.
    /// </summary>
    public bool CanSubmitNote => !IsDeclineNote || !string.IsNullOrWhiteSpace(Note);

    public string SubmittingLabel => _submittingDecision switch
    {
        InvitationDecision.Decline => "Sending decline…",
        _ => "Running in ChatGPT…"
    };

    public string RunningTitle => $"Request from {InviterDisplayName}";
    public string RunningStatus => "Running in ChatGPT…";
    public string RunningAutomationName => Invitation is null
        ? "Running request in ChatGPT"
        : $"Running request from {Invitation.InviterDisplayName} in ChatGPT";

    /// <summary>
    /// Icon glyph code for each result state; the default arm covers Unavailable and any state not
    /// listed.
    /// </summary>
    public string ResultGlyph => State switch
    {
        InvitationVisualState.Accepted => "\uE73E",
        InvitationVisualState.Declined => "\uE711",
        InvitationVisualState.AcceptedTaskNeedsRetry => "\uE895",
        _ => "\uE783"
    };

    public string ResultTitle => State switch
    {
        InvitationVisualState.Accepted => "Request accepted",
        InvitationVisualState.Declined => "Request declined",
        InvitationVisualState.AcceptedTaskNeedsRetry => "Request accepted",
        _ => "This request is no longer available"
    };

    /// <summary>
    /// For retry and unavailable results a non-null ErrorMessage replaces the default description.
    /// </summary>
    public string ResultDescription => State switch
    {
        InvitationVisualState.Accepted => "Your response was sent. The work continues in ChatGPT.",
        InvitationVisualState.Declined => "Your response was sent to the person who invited you.",
        InvitationVisualState.AcceptedTaskNeedsRetry => ErrorMessage ?? "Your response is saved, but ChatGPT has not opened the task yet.",
        _ => ErrorMessage ?? "It may have already been answered or expired."
    };

    public Visibility RetryTaskVisibility => State == InvitationVisualState.AcceptedTaskNeedsRetry
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Ownership, error and note are cleared before State changes, so StateChanged handlers already
    /// see the reset values.
    /// </summary>
    public void Load(InvitationPresentation invitation)
    {
        _ownsResolutionOutcome = false;
        Invitation = invitation;
        ErrorMessage = null;
        Note = string.Empty;
        State = InvitationVisualState.Ready;
    }

    public void ShowLoading()
    {
        ErrorMessage = null;
        State = InvitationVisualState.Loading;
    }

    /// <summary>
    /// With a null message the result description falls back to its default text.
    /// </summary>
    public void ShowUnavailable(string? message = null)
    {
        ErrorMessage = message;
        State = InvitationVisualState.Unavailable;
    }

    /// <summary>
    /// Sets a result state directly without calling the runtime.
    /// </summary>
    public void ShowSuccessForDesign(bool accepted)
    {
        ErrorMessage = null;
        State = accepted ? InvitationVisualState.Accepted : InvitationVisualState.Declined;
    }

    /// <summary>
    /// Shows the running view without starting a submission or taking ownership.
    /// </summary>
    public void ShowRunningForDesign()
    {
        ErrorMessage = null;
        _submittingDecision = InvitationDecision.Accept;
        State = InvitationVisualState.Submitting;
    }

    public void ShowAcceptedTaskNeedsRetry(string message)
    {
        // Blank or null text is rejected because this message becomes the retry state's
        // description.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        _ownsResolutionOutcome = false;
        ErrorMessage = message;
        State = InvitationVisualState.AcceptedTaskNeedsRetry;
    }

    public void BeginAcceptNote() => BeginNote(InvitationDecision.Accept);

    public void BeginDecline() => BeginNote(InvitationDecision.Decline);

    /// <summary>
    /// Discards the typed note but keeps _noteDecision.
    /// </summary>
    public void CancelNote()
    {
        Note = string.Empty;
        ErrorMessage = null;
        State = InvitationVisualState.Ready;
    }

    private static string InitialsFor(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return "K";
        }

        // Splits on spaces only; examples: "Ada Lovelace" gives "AL", "Mary Ann Smith" gives "MS",
        // "ada" gives "AD" and "x" gives "X".
        var words = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length switch
        {
            0 => "K",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => $"{words[0][0]}{words[^1][0]}".ToUpperInvariant()
        };
    }

    private void BeginNote(InvitationDecision decision)
    {
        // The decision and note labels are updated before State changes, so the composer already
        // shows the right titles and submit state when it appears.
        _noteDecision = decision;
        Note = string.Empty;
        ErrorMessage = null;
        OnPropertyChanged(nameof(IsDeclineNote));
        OnPropertyChanged(nameof(NoteTitle));
        OnPropertyChanged(nameof(NotePlaceholder));
        OnPropertyChanged(nameof(NoteAutomationName));
        OnPropertyChanged(nameof(NoteSubmitLabel));
        OnPropertyChanged(nameof(CanSubmitNote));
        State = InvitationVisualState.EditingNote;
    }

    private async Task SubmitAsync(InvitationDecision decision, string? note, CancellationToken cancellationToken)
    {
        // Without an invitation, or while a submission is running, the call does nothing, which
        // blocks double submission.
        if (Invitation is null || State == InvitationVisualState.Submitting)
        {
            return;
        }

        _ownsResolutionOutcome = true;
        // The decision and SubmittingLabel are set before State becomes Submitting, so the views
        // pick the right panel and label when they react to the state change.
        _submittingDecision = decision;
        OnPropertyChanged(nameof(SubmittingLabel));
        ErrorMessage = null;
        State = InvitationVisualState.Submitting;
        RuntimeActionResult result;
        try
        {
            // Blank notes are sent as null rather than as empty text.
            result = await _runtime.RespondToInvitationAsync(Invitation, decision, string.IsNullOrWhiteSpace(note) ? null : note, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation releases ownership and returns without setting an error or raising
            // CloseRequested.
            _ownsResolutionOutcome = false;
            return;
        }
        catch (Exception ex)
        {
            // Any other exception is turned into a failure result carrying its message and follows
            // the failure path below.
            result = RuntimeActionResult.Failure(ex.Message);
        }

        // Staleness is checked before success, so a stale result always ends in Unavailable.
        if (result.IsStale)
        {
            _ownsResolutionOutcome = false;
            ShowUnavailable(result.ErrorMessage);
            return;
        }

        if (!result.Succeeded)
        {
            _ownsResolutionOutcome = false;
            ErrorMessage = result.ErrorMessage ?? "Knock could not save your response.";
            // A failed decline returns to the composer with the typed reason kept; a failed accept
            // returns to Ready.
            State = decision == InvitationDecision.Decline ? InvitationVisualState.EditingNote : InvitationVisualState.Ready;
            return;
        }

        // The response was saved but the task did not open; ErrorMessage was cleared above, so the
        // default retry description is shown.
        if (decision == InvitationDecision.Accept && result.AcceptedTaskNeedsRetry)
        {
            _ownsResolutionOutcome = false;
            State = InvitationVisualState.AcceptedTaskNeedsRetry;
            return;
        }

        // Full success closes the window and leaves ownership true.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unlike SubmitAsync, this path has no stale check and no guard against a running submission;
    /// any failure returns to AcceptedTaskNeedsRetry.
    /// </summary>
    public async Task RetryAcceptedTaskAsync(CancellationToken cancellationToken = default)
    {
        if (Invitation is null)
        {
            return;
        }

        ErrorMessage = null;
        _ownsResolutionOutcome = true;
        _submittingDecision = InvitationDecision.Accept;
        State = InvitationVisualState.Submitting;
        RuntimeActionResult result;
        try
        {
            result = await _runtime.RetryAcceptedTaskAsync(Invitation, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _ownsResolutionOutcome = false;
            return;
        }
        catch (Exception ex)
        {
            result = RuntimeActionResult.Failure(ex.Message);
        }

        if (result.Succeeded)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        _ownsResolutionOutcome = false;
        // The runtime's message, or a default one, becomes the retry description.
        ErrorMessage = result.ErrorMessage ?? "ChatGPT could not open the task.";
        State = InvitationVisualState.AcceptedTaskNeedsRetry;
    }

    public Task AcceptAsync(CancellationToken cancellationToken = default) =>
        SubmitAsync(InvitationDecision.Accept, null, cancellationToken);

    public Task SubmitNoteAsync(CancellationToken cancellationToken = default)
    {
        // An invalid decline note only shows an error; the state stays EditingNote and no runtime
        // call is made.
        if (!CanSubmitNote)
        {
            ErrorMessage = "Add a reason before sending the decline.";
            return Task.CompletedTask;
        }

        // Surrounding whitespace is trimmed before sending.
        return SubmitAsync(_noteDecision, Note.Trim(), cancellationToken);
    }

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Lists every property derived from State or _submittingDecision; a new one of that kind has
    /// to be added here, or its bindings will not refresh.
    /// </summary>
    private void NotifyVisualStateProperties()
    {
        OnPropertyChanged(nameof(LoadingVisibility));
        OnPropertyChanged(nameof(IsRunningRequest));
        OnPropertyChanged(nameof(StandardShellVisibility));
        OnPropertyChanged(nameof(RunningVisibility));
        OnPropertyChanged(nameof(RequestVisibility));
        OnPropertyChanged(nameof(ActionsVisibility));
        OnPropertyChanged(nameof(NoteComposerVisibility));
        OnPropertyChanged(nameof(SubmittingVisibility));
        OnPropertyChanged(nameof(ResultVisibility));
        OnPropertyChanged(nameof(ResultGlyph));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(ResultDescription));
        OnPropertyChanged(nameof(RetryTaskVisibility));
    }

    /// <summary>
    /// Replaces one product name with another, ignoring case, in every message stored in
    /// ErrorMessage.
    /// </summary>
    private static string? ChatGptFacingCopy(string? message)
        => message?.Replace("Codex", "ChatGPT", StringComparison.OrdinalIgnoreCase);

    private static ImageSource? CreateAvatarImageSource(string? rawUrl)
    {
        // Only absolute https URLs produce an image; null, relative or other-scheme URLs give
        // none.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new BitmapImage(uri);
    }
}

/*
 * Hosts an invitation view model in a companion window, resizing and moving it with the view
 * model's state and sending button and key input to it. Present loads the invitation, or a named
 * design state on the first call, then shows the window and places and focuses it. Placement and
 * focus run again from the dispatcher queue, which is also where an optional PNG capture is
 * written. Close requests are cancelled unless ClosePermanently set _allowClose. A cancelled
 * request is ignored, hides the window or shuts the app down, depending on the constructor flags.
 */
using Knock.Windows.App.Infrastructure;
using Knock.Windows.App.Runtime;
using Knock.Windows.App.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Windows.System;

namespace Knock.Windows.App.Views;

public sealed partial class InvitationWindow : Window
{
    /// <summary>
    /// Sizes passed to WindowChrome placement. The expanded height is used while a note is edited
    /// or the error bar is open, and the running pair sizes the small top-center strip.
    /// </summary>
    private const double CompanionWidth = 920;
    private const double CompactHeight = 414;
    private const double ExpandedHeight = 466;
    private const double RunningWidth = 144;
    private const double RunningHeight = 40;

    /// <summary>
    /// When non-blank, the first Present applies this named state instead of a normal load, and
    /// FocusPrimaryActionIfRequested never moves focus to the accept button.
    /// </summary>
    private readonly string? _initialDesignState;
    private readonly bool _exitWhenDismissed;
    private readonly bool _ignoreExternalCloseRequests;
    private readonly string? _qaOutputPath;
    /// <summary>
    /// Set on the first Activated event. Until then, state changes do not reposition the window,
    /// though Present still places it directly.
    /// </summary>
    private bool _placementReady;
    private bool _hasPresented;
    /// <summary>
    /// Holds the activateWindow flag from the latest Present and gates the programmatic focus of
    /// the accept button.
    /// </summary>
    private bool _activateOnPresent;
    /// <summary>
    /// Only ClosePermanently sets this; without it AppWindow_Closing cancels every close.
    /// </summary>
    private bool _allowClose;

    public InvitationWindow(
        IWindowsAppRuntime runtime,
        string? designState = null,
        bool exitWhenDismissed = false,
        bool ignoreExternalCloseRequests = false,
        string? qaOutputPath = null)
    {
        InitializeComponent();
        ViewModel = new InvitationViewModel(runtime);
        RootLayout.DataContext = ViewModel;
        WindowChrome.ApplyAcrylicTitleBar(this, TitleBarDragRegion);
        WindowChrome.ConfigureCompanionPresenter(this);
        AppWindow.Closing += AppWindow_Closing;
        Activated += InvitationWindow_Activated;
        ViewModel.StateChanged += ViewModel_StateChanged;
        // Closes requested by the view model take the same hide-or-shutdown path as a cancelled
        // external close.
        ViewModel.CloseRequested += (_, _) => DismissCompanion();
        _initialDesignState = designState;
        _exitWhenDismissed = exitWhenDismissed;
        _ignoreExternalCloseRequests = ignoreExternalCloseRequests;
        // Resolved to a full path once, against the working directory at construction.
        _qaOutputPath = string.IsNullOrWhiteSpace(qaOutputPath)
            ? null
            : Path.GetFullPath(qaOutputPath);

        if (!string.IsNullOrWhiteSpace(_initialDesignState))
        {
            // In design states the accept button draws no system focus visuals.
            AcceptButton.UseSystemFocusVisuals = false;
        }
    }

    public InvitationViewModel ViewModel { get; }
    public bool IsResolvingLocally => ViewModel.OwnsResolutionOutcome;

    public void Present(Presentation.InvitationPresentation invitation, bool activateWindow)
    {
        invitation = Presentation.InvitationPreview.UsePreviewWhenApplicable(invitation);
        // Re-presenting the same invitation Id after this window has taken ownership of its
        // outcome keeps the view model's current state instead of reloading it over a local accept
        // or decline.
        var preserveLocalResolution = _hasPresented
            && ViewModel.OwnsResolutionOutcome
            && string.Equals(ViewModel.Invitation?.Id, invitation.Id, StringComparison.Ordinal);
        // A design state is applied only on the very first Present; later calls load normally.
        if (!preserveLocalResolution && !_hasPresented && !string.IsNullOrWhiteSpace(_initialDesignState))
            ApplyDesignState(invitation, _initialDesignState);
        else if (!preserveLocalResolution)
            LoadInvitation(invitation);
        _hasPresented = true;
        _activateOnPresent = activateWindow;
        AppWindow.Show(activateWindow);
        if (activateWindow) Activate();
        // Placement and focus run now and again once the dispatcher gets to the queued work, after
        // the Show and Activate calls have been processed. The QA capture follows that second
        // pass.
        PlaceForCurrentState();
        FocusPrimaryActionIfRequested();
        DispatcherQueue.TryEnqueue(async () =>
        {
            PlaceForCurrentState();
            FocusPrimaryActionIfRequested();
            if (_qaOutputPath is not null)
                await CaptureQaFrameAsync(_qaOutputPath);
        });
    }

    /// <summary>
    /// Both shutdown and resolution close the same way, bypassing the Closing cancellation.
    /// </summary>
    public void CloseForShutdown() => ClosePermanently();
    public void CloseForResolution() => ClosePermanently();

    private void ClosePermanently()
    {
        _allowClose = true;
        Close();
    }

    private void ApplyDesignState(Presentation.InvitationPresentation invitation, string designState)
    {
        ViewModel.Load(invitation);

        // Matching ignores case and surrounding spaces, so " Note " selects "note". An unknown
        // name leaves just the plain Load.
        switch (designState.Trim().ToLowerInvariant())
        {
            case "loading":
                ViewModel.ShowLoading();
                break;
            case "note":
                ViewModel.BeginAcceptNote();
                break;
            case "decline":
                ViewModel.BeginDecline();
                break;
            case "error":
                ViewModel.ShowUnavailable("The request expired before it received a response.");
                break;
            case "success":
                ViewModel.ShowSuccessForDesign(accepted: true);
                break;
            case "running":
                ViewModel.ShowRunningForDesign();
                break;
        }
    }

    private void LoadInvitation(Presentation.InvitationPresentation invitation)
    {
        ViewModel.Load(invitation);
        // A recovery error on the incoming invitation switches the view straight to its retry
        // state.
        if (!string.IsNullOrWhiteSpace(invitation.TaskRecoveryError))
            ViewModel.ShowAcceptedTaskNeedsRetry(invitation.TaskRecoveryError);
    }

    private void InvitationWindow_Activated(
        object sender,
        WindowActivatedEventArgs args)
    {
        // The frame is turned off again on every activation while a request is running.
        if (ViewModel.IsRunningRequest)
            WindowChrome.SetCompanionSystemFrame(this, false);
        // Only the first activation places and focuses; later activations return here.
        if (_placementReady) return;
        _placementReady = true;
        PlaceForCurrentState();
        FocusPrimaryActionIfRequested();
    }

    private void ViewModel_StateChanged(object? sender, EventArgs e)
    {
        // Running requests use a frameless window with their own drag region, and other states get
        // the system frame back.
        WindowChrome.SetCompanionSystemFrame(this, !ViewModel.IsRunningRequest);
        SetTitleBar(ViewModel.IsRunningRequest
            ? RunningTitleBarDragRegion
            : TitleBarDragRegion);
        if (_placementReady) PlaceForCurrentState();
        if (ViewModel.State == InvitationVisualState.EditingNote)
        {
            // Focus is queued rather than set immediately, and the return skips the accept-button
            // focus below.
            DispatcherQueue.TryEnqueue(() => NoteBox.Focus(FocusState.Programmatic));
            return;
        }
        if (ViewModel.State == InvitationVisualState.Ready) FocusPrimaryActionIfRequested();
    }

    private void PlaceForCurrentState()
    {
        if (ViewModel.IsRunningRequest)
        {
            WindowChrome.PlaceTopCenterCompanion(this, RunningWidth, RunningHeight);
            WindowChrome.SetCompanionSystemFrame(this, false);
            return;
        }
        // Editing a note or showing the error bar needs the taller height. For example, the Ready
        // state gets 920 by 414 and EditingNote gets 920 by 466.
        var expanded = ViewModel.State == InvitationVisualState.EditingNote || ViewModel.IsErrorOpen;
        WindowChrome.PlaceTaskbarCompanion(
            this,
            CompanionWidth,
            expanded ? ExpandedHeight : CompactHeight);
    }

    private void FocusPrimaryAction()
    {
        DispatcherQueue.TryEnqueue(() => AcceptButton.Focus(FocusState.Programmatic));
    }

    private void FocusPrimaryActionIfRequested()
    {
        // Focus moves only when the latest Present activated the window and no design state is in
        // use.
        if (_activateOnPresent && string.IsNullOrWhiteSpace(_initialDesignState))
            FocusPrimaryAction();
    }

    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_allowClose) return;
        // The window stays open. It then either ignores the request or runs DismissCompanion.
        args.Cancel = true;
        if (_ignoreExternalCloseRequests) return;
        DismissCompanion();
    }

    private void DismissCompanion()
    {
        if (_exitWhenDismissed)
        {
            // The shutdown task is not awaited; this returns at once.
            _ = App.Current.ShutdownAsync();
            return;
        }

        HideCompanion();
    }

    private void HideCompanion()
    {
        AppWindow.Hide();
    }

    private async Task CaptureQaFrameAsync(string outputPath)
    {

        // Let the compositor present the fully laid-out runtime before sampling pixels.
        // A zero delay can capture the renderer before chrome and text are stable.
        await Task.Delay(TimeSpan.FromMilliseconds(300));
        RootLayout.UpdateLayout();

        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        // At RasterizationScale 1.5 the non-running render asks for Math.Round(1134/1.5) = 756 by
        // Math.Round(510/1.5) = 340, sized so the pixel output comes out near 1134 by 510. The
        // running strip renders at its natural size.
        var scale = RootLayout.XamlRoot?.RasterizationScale ?? 1;
        if (ViewModel.IsRunningRequest)
            await bitmap.RenderAsync(RootLayout);
        else
            await bitmap.RenderAsync(
                RootLayout,
                (int)Math.Round(1134d / scale),
                (int)Math.Round(510d / scale));
        var pixels = await bitmap.GetPixelsAsync();
        // The buffer holds the rendered pixels that are encoded below with the bitmap's pixel
        // dimensions.
        var bytes = new byte[(int)pixels.Length];
        using (var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(pixels))
            reader.ReadBytes(bytes);

        using var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        // Premultiplied BGRA8 at 96 DPI. Width and height come from the rendered bitmap, not the
        // requested size.
        encoder.SetPixelData(
            global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight,
            96, 96,
            bytes);
        await encoder.FlushAsync();
        // The encoder leaves the stream positioned after the data, so it is rewound before being
        // copied out.
        stream.Seek(0);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // The PNG is written beside the target and moved into place with overwrite, so the final
        // path is replaced only after the copy completes.
        var temporaryPath = outputPath + ".tmp";
        await using (var output = new FileStream(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 65536,
            useAsync: true))
        {
            await using var input = stream.AsStreamForRead();
            await input.CopyToAsync(output);
        }
        File.Move(temporaryPath, outputPath, overwrite: true);
    }

    private async void AcceptButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel.AcceptAsync();

    private void DeclineButton_Click(object sender, RoutedEventArgs e)
        => ViewModel.BeginDecline();

    private void AddNoteButton_Click(object sender, RoutedEventArgs e)
        => ViewModel.BeginAcceptNote();

    private async void SubmitNoteButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel.SubmitNoteAsync();

    private void CancelNoteButton_Click(object sender, RoutedEventArgs e)
        => ViewModel.CancelNote();

    private async void NoteBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape cancels the note here and is marked handled in the note box's own key handler.
        if (e.Key == VirtualKey.Escape)
        {
            ViewModel.CancelNote();
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Enter)
        {
            await ViewModel.SubmitNoteAsync();
            e.Handled = true;
        }
    }

    private async void RetryTaskButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel.RetryAcceptedTaskAsync();

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => ViewModel.RequestClose();

    /// <summary>
    /// A closed error bar has no effect in the Unavailable state.
    /// </summary>
    private void ErrorInfoBar_Closed(
        Microsoft.UI.Xaml.Controls.InfoBar sender,
        Microsoft.UI.Xaml.Controls.InfoBarClosedEventArgs args)
    {
        // Escape/silent dismissal abandons the recoverable request. An explicit close
        // button instead closes the entire companion for a terminal empty state.
        if (ViewModel.State != InvitationVisualState.Unavailable)
        {
            // Cancelling the note leaves the expanded state, so the window is re-placed at its new
            // height.
            ViewModel.CancelNote();
            PlaceForCurrentState();
        }
    }

    private async void RootLayout_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            // Escape first leaves note editing. Only outside that state does it request a close.
            if (ViewModel.State == InvitationVisualState.EditingNote) ViewModel.CancelNote();
            else ViewModel.RequestClose();
            e.Handled = true;
            return;
        }

        // Enter is ignored while a submission is in progress.
        if (e.Key != VirtualKey.Enter || ViewModel.State == InvitationVisualState.Submitting) return;
        // When a button has focus, Enter is left to that button instead of triggering accept or
        // submit here.
        if (FocusManager.GetFocusedElement(RootLayout.XamlRoot) is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase) return;
        if (ViewModel.State == InvitationVisualState.EditingNote)
        {
            await ViewModel.SubmitNoteAsync();
            e.Handled = true;
        }
        else if (ViewModel.State == InvitationVisualState.Ready)
        {
            await ViewModel.AcceptAsync();
            e.Handled = true;
        }
    }
}

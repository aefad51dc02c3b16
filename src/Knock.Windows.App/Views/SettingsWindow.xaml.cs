/*
 * Code-behind for the WinUI settings window: it builds a SettingsViewModel over the injected
 * runtime, binds it to RootLayout and forwards button, toggle, key and navigation events to
 * view-model methods. Runtime gateway changes are queued on the window's DispatcherQueue and
 * reapplied while _syncingLaunchToggle mutes the launch-at-login handler. A close request normally
 * becomes a dismiss, which hides the window or, when built with exitWhenDismissed, shuts the app
 * down. Only CloseForShutdown lets a real close through. The navigation tag picks which of three
 * scroll viewers is shown as the current page.
 */
using Knock.Windows.App.Infrastructure;
using Knock.Windows.App.Presentation;
using Knock.Windows.App.Runtime;
using Knock.Windows.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.System;

namespace Knock.Windows.App.Views;

public sealed partial class SettingsWindow : Window
{
    private readonly IWindowsAppRuntime _runtime;
    /// <summary>
    /// When true, dismissing with the close button or Escape shuts the whole app down instead of
    /// hiding the window.
    /// </summary>
    private readonly bool _exitWhenDismissed;
    /// <summary>
    /// Set on first activation so the Activated handler centers the window only once; ShowSettings
    /// re-centers on its own each time.
    /// </summary>
    private bool _placementReady;
    /// <summary>
    /// While false, every close request is cancelled and turned into DismissSettings.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True only while a gateway update is pushed into the view model, so a Toggled event raised by
    /// that programmatic IsOn change is not written back as a user choice.
    /// </summary>
    private bool _syncingLaunchToggle;

    public SettingsWindow(
        IWindowsAppRuntime runtime,
        bool forceOnboarding = false,
        bool exitWhenDismissed = false)
    {
        InitializeComponent();
        _runtime = runtime;
        _exitWhenDismissed = exitWhenDismissed;
        ViewModel = new SettingsViewModel(runtime);
        RootLayout.DataContext = ViewModel;

        // The onboarding scenario is applied only with the design-time runtime; with any other
        // runtime forceOnboarding has no effect.
        if (forceOnboarding && runtime is DesignTimeWindowsAppRuntime designTimeRuntime)
        {
            designTimeRuntime.UseOnboardingScenario();
            ViewModel.ApplyGateway(designTimeRuntime.CurrentGateway);
        }

        WindowChrome.ApplySolidTitleBar(this, TitleBarDragRegion);
        WindowChrome.ConfigureSettingsPresenter(this);
        AppWindow.Closing += AppWindow_Closing;
        Activated += SettingsWindow_Activated;
        _runtime.GatewayStateChanged += Runtime_GatewayStateChanged;
    }

    public SettingsViewModel ViewModel { get; }
    public event EventHandler? QuitRequested;

    public void ShowSettings()
    {
        // Reapplies the current gateway so the view model matches the runtime at the moment the
        // window is shown.
        ViewModel.ApplyGateway(_runtime.CurrentGateway);
        AppWindow.Show();
        Activate();
        // Deferred so it runs after Show and Activate return; 720 and 580 are the size passed to
        // CenterSettings.
        DispatcherQueue.TryEnqueue(() =>
        {
            WindowChrome.CenterSettings(this, 720, 580);
            ScrollSelectedPageToTop();
        });
    }

    public void CloseForShutdown()
    {
        // Must be set before Close, otherwise AppWindow_Closing would cancel this close too.
        _allowClose = true;
        // Stops further gateway notifications from reaching a window that is being closed.
        _runtime.GatewayStateChanged -= Runtime_GatewayStateChanged;
        Close();
    }

    private void SettingsWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (_placementReady)
        {
            return;
        }

        _placementReady = true;
        WindowChrome.CenterSettings(this, 720, 580);
    }

    private void Runtime_GatewayStateChanged(object? sender, GatewayStateChangedEventArgs e)
    {
        // Enqueuing moves the view-model update onto this window's dispatcher thread, whatever
        // thread raised the event.
        DispatcherQueue.TryEnqueue(() =>
        {
            // The flag brackets ApplyGateway synchronously, so it is set only while Toggled events
            // caused by that call run.
            _syncingLaunchToggle = true;
            ViewModel.ApplyGateway(e.Gateway);
            _syncingLaunchToggle = false;
        });
    }

    private void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        if (_allowClose)
        {
            return;
        }

        // Cancelling keeps the window alive for later ShowSettings calls; DismissSettings then
        // hides it or shuts the app down.
        args.Cancel = true;
        DismissSettings();
    }

    private async void SetupActionButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RetrySetupAsync();
    }

    private async void LaunchAtLoginToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncingLaunchToggle)
        {
            return;
        }

        await ViewModel.UpdateLaunchAtLoginAsync(LaunchAtLoginToggle.IsOn);
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RepairAsync();
    }

    private async void CopyDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CopyDiagnosticsAsync();
    }

    private void CopyUsernameButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied, and no message shown, when there is no username.
        if (!ViewModel.HasKnockUsername)
        {
            return;
        }

        try
        {
            var dataPackage = new global::Windows.ApplicationModel.DataTransfer.DataPackage
            {
                RequestedOperation = global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
            };

            dataPackage.SetText(ViewModel.KnockUsernameValue);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
            // Flush keeps the copied text on the clipboard after the app exits.
            global::Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            ViewModel.ShowMessage("Knock username copied to the clipboard.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            ViewModel.ShowMessage($"Knock could not copy the username. {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private void ChangeUsernameButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.BeginUsernameEdit();
        // Queued so focus and select-all run after this handler returns and the edit state has
        // been applied.
        DispatcherQueue.TryEnqueue(() =>
        {
            UsernameTextBox.Focus(FocusState.Programmatic);
            UsernameTextBox.SelectAll();
        });
    }

    private void CancelUsernameButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelUsernameEdit();
    }

    private async void SaveUsernameButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SaveUsernameAsync();
    }

    private async void UsernameTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter saves only when CanSaveUsername allows it, otherwise it stays unhandled; Escape is
        // marked handled so it does not also reach RootLayout_KeyDown and dismiss the window.
        if (e.Key == VirtualKey.Enter && ViewModel.CanSaveUsername)
        {
            await ViewModel.SaveUsernameAsync();
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Escape)
        {
            ViewModel.CancelUsernameEdit();
            e.Handled = true;
        }
    }

    private async void ChooseAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                ViewMode = global::Windows.Storage.Pickers.PickerViewMode.Thumbnail
            };
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".webp");
            // A desktop WinUI picker needs its owner window handle before it can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

            var file = await picker.PickSingleFileAsync();
            // Null means the user cancelled the picker.
            if (file is null)
            {
                return;
            }

            var properties = await file.GetBasicPropertiesAsync();
            // 5L * 1024 * 1024 is 5,242,880 bytes, so a 6,000,000-byte file is rejected before any
            // content is read.
            if (properties.Size > 5L * 1024 * 1024)
            {
                ViewModel.ShowMessage("Choose an image smaller than 5 MB.", InfoBarSeverity.Error);
                return;
            }

            // Copies the file buffer into a managed array for the upload call.
            var buffer = await FileIO.ReadBufferAsync(file);
            var bytes = new byte[buffer.Length];
            using (var reader = DataReader.FromBuffer(buffer))
            {
                reader.ReadBytes(bytes);
            }

            // Falls back to the extension when the file reports no type, e.g. an empty ContentType
            // with FileType ".PNG" gives "image/png".
            var contentType = string.IsNullOrWhiteSpace(file.ContentType)
                ? ContentTypeFor(file.FileType)
                : file.ContentType;
            await ViewModel.UploadAvatarAsync(bytes, contentType);
        }
        catch (Exception ex)
        {
            // Failures from the picker, the file reads or the upload all end here and are shown as
            // an error message.
            ViewModel.ShowMessage($"Knock could not open the image picker. {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private async void ResetAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ResetAvatarAsync();
    }

    private void SettingsNavigation_SelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        // A missing container or Tag gives null, which selects the general page just like
        // "general".
        var tag = (args.SelectedItemContainer as NavigationViewItem)?.Tag?.ToString();
        GeneralScrollViewer.Visibility = tag is null or "general"
            ? Visibility.Visible
            : Visibility.Collapsed;
        ProfileScrollViewer.Visibility = tag == "profile"
            ? Visibility.Visible
            : Visibility.Collapsed;
        AdvancedScrollViewer.Visibility = tag == "advanced"
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Each page switch starts the newly shown page at its top.
        ScrollSelectedPageToTop();
    }

    private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The action runs only when the user picks the primary button in the confirmation dialog.
        if (await ConfirmAsync(
            "Disconnect this device?",
            "Knock will stop receiving invitations here until the local ChatGPT account is connected again.",
            "Disconnect"))
        {
            await ViewModel.DisconnectAsync();
        }
    }

    private async void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync(
            "Reset local Knock configuration?",
            "This removes the local sign-in, preferences, and collaboration mappings on this PC. You will start setup again.",
            "Reset"))
        {
            await ViewModel.ResetAsync();
        }
    }

    private void QuitButton_Click(object sender, RoutedEventArgs e)
    {
        // The window does not quit by itself; whatever subscribes decides how to shut down.
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RootLayout_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape)
        {
            return;
        }

        DismissSettings();
        e.Handled = true;
    }

    private void DismissSettings()
    {
        if (_exitWhenDismissed)
        {
            // Shuts the app down instead of hiding; the return skips the hide below.
            App.Current.ShutdownAsync();
            return;
        }

        AppWindow.Hide();
    }

    private async Task<bool> ConfirmAsync(string title, string message, string primaryButtonText)
    {
        // XamlRoot ties the dialog to this window. With DefaultButton set to Close, Enter picks
        // Cancel. Only the primary button yields true, so Cancel and Escape both return false.
        var result = await new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = title,
            Content = message,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    private static string ContentTypeFor(string extension)
    {
        // Anything other than .png or .webp, including .jpg and .jpeg, maps to image/jpeg; the
        // extension is lower-cased first.
        return extension.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        };
    }

    private void ScrollSelectedPageToTop()
    {
        // Checks pages in order; if neither General nor Profile is visible, Advanced is scrolled
        // even if it is collapsed too.
        if (GeneralScrollViewer.Visibility == Visibility.Visible)
        {
            // Null horizontal offset and zoom leave those unchanged, so only the vertical offset
            // goes to 0, with no animation.
            GeneralScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
        }
        else if (ProfileScrollViewer.Visibility == Visibility.Visible)
        {
            ProfileScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
        }
        else
        {
            AdvancedScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
        }
    }
}

using Knock.Windows.Platform.Placement;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Knock.Windows.App.Infrastructure;

/// <summary>Title bars, presenters and placement of Knock's two windows, through Windows App SDK windowing.</summary>
internal static class WindowChrome
{
    /// <summary>
    /// Gap from the work-area edge in view pixels, multiplied by the raster scale: 12 at scale 1.5
    /// gives 18 physical pixels.
    /// </summary>
    private const double CompanionMargin = 12;

    public static void ApplyAcrylicTitleBar(Window window, UIElement dragRegion)
    {
        // Acrylic shares the solid title-bar setup and only adds the backdrop.
        ApplySolidTitleBar(window, dragRegion);
        window.SystemBackdrop = new DesktopAcrylicBackdrop();
    }

    public static void ApplySolidTitleBar(Window window, UIElement dragRegion)
    {
        window.ExtendsContentIntoTitleBar = true;
        window.SetTitleBar(dragRegion);
        window.AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
    }

    public static void ConfigureCompanionPresenter(Window window)
    {
        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsAlwaysOnTop = true;
        window.AppWindow.SetPresenter(presenter);
        // Keeps the companion out of the task switchers, along with the always-on-top, fixed-size
        // presenter above.
        window.AppWindow.IsShownInSwitchers = false;
    }

    public static void ConfigureSettingsPresenter(Window window)
    {
        var presenter = OverlappedPresenter.Create();
        presenter.IsMaximizable = false;
        window.AppWindow.SetPresenter(presenter);
    }

    public static void SetCompanionSystemFrame(Window window, bool visible)
    {
        // Only an overlapped presenter has a frame to toggle; with any other presenter this does
        // nothing.
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(visible, visible);
        }
    }

    public static void CenterSettings(Window window, double width, double height)
    {
        // The work area excludes the taskbar; sizes come in view pixels and are scaled to the
        // physical pixels MoveAndResize takes.
        var (workArea, _, scale) = Display(window);
        var size = Scale(width, height, scale);
        window.AppWindow.MoveAndResize(new RectInt32(
            workArea.X + (workArea.Width - size.Width) / 2,
            workArea.Y + (workArea.Height - size.Height) / 2,
            size.Width,
            size.Height));
    }

    public static void PlaceTopCenterCompanion(Window window, double width, double height)
    {
        var (workArea, _, scale) = Display(window);
        var size = Scale(width, height, scale);
        window.AppWindow.MoveAndResize(new RectInt32(
            workArea.X + (workArea.Width - size.Width) / 2,
            workArea.Y + (int)(CompanionMargin * scale),
            size.Width,
            size.Height));
    }

    /// <summary>Places the window in the work-area corner beside the taskbar, at the trailing end of its edge.</summary>
    public static void PlaceTaskbarCompanion(Window window, double width, double height)
    {
        var (workArea, edge, scale) = Display(window);
        var size = Scale(width, height, scale);
        var margin = (int)(CompanionMargin * scale);
        // A left taskbar puts the window at the left edge; any other edge, Unknown included, puts
        // it at the right.
        var x = edge == TaskbarEdge.Left ? workArea.X + margin : workArea.X + workArea.Width - size.Width - margin;
        // A top taskbar puts it at the top, otherwise the bottom. Work area 0,0 1920x1040 at scale
        // 1, a 320x200 window and a bottom taskbar give x 1588, y 828.
        var y = edge == TaskbarEdge.Top ? workArea.Y + margin : workArea.Y + workArea.Height - size.Height - margin;
        window.AppWindow.MoveAndResize(new RectInt32(x, y, size.Width, size.Height));
    }

    /// <summary>
    /// The first side where the work area is inset from the outer bounds wins, checked top, left,
    /// right, bottom; no inset gives Unknown.
    /// </summary>
    internal static TaskbarEdge TaskbarEdgeOf(RectInt32 outer, RectInt32 work) =>
        work.Y > outer.Y ? TaskbarEdge.Top
        : work.X > outer.X ? TaskbarEdge.Left
        : work.X + work.Width < outer.X + outer.Width ? TaskbarEdge.Right
        : work.Y + work.Height < outer.Y + outer.Height ? TaskbarEdge.Bottom
        : TaskbarEdge.Unknown;

    private static (RectInt32 WorkArea, TaskbarEdge Edge, double Scale) Display(Window window)
    {
        // A window not yet on any display is measured against the primary one.
        var display = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary);
        // Before the content has a XamlRoot the scale is 1.0, so early placement uses unscaled
        // sizes.
        var scale = window.Content?.XamlRoot?.RasterizationScale ?? 1.0;
        return (display.WorkArea, TaskbarEdgeOf(display.OuterBounds, display.WorkArea), scale);
    }

    /// <summary>
    /// Rounds to nearest: 300 at scale 1.25 gives 375, 301 gives 376.
    /// </summary>
    private static SizeInt32 Scale(double width, double height, double scale) =>
        new((int)Math.Round(width * scale), (int)Math.Round(height * scale));
}

/*
 * Unit tests for the pure rules: hex colour normalisation, group-name trimming, accent palette
 * derivation, theme resolution, backdrop opacity, dock placement across monitors and clamping to
 * the working area. A few infrastructure pieces are tested too: resolving shortcut targets, and
 * single-instance detection with its pipe notification. The expected values are fixed numbers, so
 * each one records what the formula yields for its input.
 */
using QuickDock.Core.Enums;
using QuickDock.Core.Layout;
using QuickDock.Core.Models;
using QuickDock.Core.Theming;
using QuickDock.Core.Validation;
using QuickDock.Infrastructure.Services;

namespace QuickDock.Tests;

public class RulesTests
{
    /// <summary>
    /// `Normalize` accepts 3, 6 or 8 hex digits, with or without '#' and with surrounding spaces
    /// trimmed. Three digits are doubled one by one ("abc" gives "#AABBCC"), and the output is
    /// always uppercase with a leading '#'. Five digits, non-hex characters, blank input and null
    /// all give null.
    /// </summary>
    [Theory]
    [InlineData("#e5a93d", "#E5A93D")]
    [InlineData("4cb782", "#4CB782")]
    [InlineData(" #abc ", "#AABBCC")]
    [InlineData("#80ff6b81", "#80FF6B81")]
    [InlineData("#12345", null)]
    [InlineData("#GGGGGG", null)]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void HexColorNormalizesOrRejects(string? input, string? expected)
        => Assert.Equal(expected, HexColor.Normalize(input));

    [Fact]
    public void GroupNamesAreTrimmedAndBlankIsNull()
    {
        Assert.Equal("Jogos", GroupRules.NormalizeName("  Jogos \t"));
        Assert.Null(GroupRules.NormalizeName(" \t "));
        Assert.Null(GroupRules.NormalizeName(null));
    }

    [Fact]
    public void AccentPaletteStepsTowardTheThemeAndPicksReadableText()
    {
        // The dark-theme steps match moving about 15% and 30% of the way to white. For example,
        // 0x00 goes to 0x26 and 0x4C, and 0xD4 goes to 0xDA and 0xE1. Subtle and Selection put
        // alpha 0x33 and 0x66 in front of the accent. White text is chosen on this blue.
        var dark = AccentPalette.Derive("0078d4", isLight: false)!;
        Assert.Equal(("#0078D4", "#268CDA", "#4CA0E1"), (dark.Accent, dark.Hover, dark.Pressed));
        Assert.Equal(("#330078D4", "#660078D4", "#FFFFFF"), (dark.Subtle, dark.Selection, dark.TextOnAccent));

        // In the light theme the steps go toward black instead. For example, 0x78 × 0.85 = 0x66
        // and 0x78 × 0.70 = 0x54. The light orange at 210 gets black text. Null input and "azul"
        // give a null palette.
        var light = AccentPalette.Derive("#0078D4", isLight: true)!;
        Assert.Equal(("#0066B4", "#005494"), (light.Hover, light.Pressed));

        Assert.Equal("#000000", AccentPalette.Derive("#E5A93D", isLight: true)!.TextOnAccent);
        Assert.Null(AccentPalette.Derive(null, isLight: true));
        Assert.Null(AccentPalette.Derive("azul", isLight: false));
    }

    /// <summary>
    /// Only WindowsDefault uses the system flag. Light and Dark give their own answer whatever the
    /// system reports.
    /// </summary>
    [Theory]
    [InlineData(DockTheme.Light, false, true)]
    [InlineData(DockTheme.Dark, true, false)]
    [InlineData(DockTheme.WindowsDefault, true, true)]
    [InlineData(DockTheme.WindowsDefault, false, false)]
    public void ThemeResolverFollowsTheSystemOnlyForWindowsDefault(DockTheme theme, bool systemIsLight, bool expected)
        => Assert.Equal(expected, ThemeResolver.IsLight(theme, systemIsLight));

    [Fact]
    public void BackdropSolidMatchesTheDefaultLookAndTheOthersAreMoreSeeThrough()
    {
        // Solid keeps the requested opacity as its fill, so 0.90 and 0.45 pass through unchanged.
        // Transparent has no fill at all. Acrylic and Mica at 0.90 come out strictly lighter than
        // Solid, and an opacity of 3 is clamped to 1.
        Assert.Equal(new BackdropLook(0.90, 1, 0.60), BackdropEmulation.Compute(BackgroundStyle.Solid, 0.90));
        Assert.Equal(0.45, BackdropEmulation.Compute(BackgroundStyle.Solid, 0.45).FillOpacity);
        Assert.Equal(0, BackdropEmulation.Compute(BackgroundStyle.Transparent, 1).FillOpacity);
        Assert.InRange(BackdropEmulation.Compute(BackgroundStyle.AcrylicBlur, 0.90).FillOpacity, 0.01, 0.89);
        Assert.InRange(BackdropEmulation.Compute(BackgroundStyle.Mica, 0.90).FillOpacity, 0.01, 0.89);
        Assert.Equal(1, BackdropEmulation.Compute(BackgroundStyle.Solid, 3).FillOpacity);
    }

    /// <summary>
    /// Builds a monitor whose height is 1080 × scale. Its working area is 40 × scale shorter at the
    /// bottom.
    /// </summary>
    private static MonitorTarget Monitor(string name, double x, double width, bool primary = false, double scale = 1)
        => new()
        {
            DeviceName = name,
            IsPrimary = primary,
            DpiScale = scale,
            Bounds = new MonitorBounds(x, 0, width, 1080 * scale),
            WorkingArea = new MonitorBounds(x, 0, width, (1080 - 40) * scale),
        };

    [Fact]
    public void GeometryPlacesThePillOnTheChosenEdgeOfTheBarsMonitor()
    {
        // The bar at x 2100 lies inside B (1920 to 3840), so B is chosen even though A is primary.
        // The pill is centred on the bar vertically: 500 + 54/2 − 72/2 = 491. The bar itself is
        // kept as the restore bounds.
        var monitors = new[] { Monitor("A", 0, 1920, primary: true), Monitor("B", 1920, 1920) };
        var bar = new MonitorBounds(2100, 500, 560, 54);

        var right = DockGeometryCalculator.Plan(monitors, bar, 1.0, "Right");
        Assert.Equal("B", right.Monitor!.DeviceName);
        Assert.Equal(new MonitorBounds(3840 - DockGeometryCalculator.PillWidth, 491, 22, 72), right.Pill);
        Assert.Equal(bar, right.Restore);
        Assert.False(right.MovedToPrimary);

        // The edge name is matched without regard to case, and "left" puts the pill at B's left
        // edge, 1920.
        Assert.Equal(1920, DockGeometryCalculator.Plan(monitors, bar, 1.0, "left").Pill.X);
    }

    [Fact]
    public void GeometryMovesABarOffEveryMonitorToThePrimary()
    {
        // A bar at −5000 touches no monitor, so the primary monitor is chosen even though it is
        // listed second. Restore then becomes A's origin with the minimum expanded width and
        // height.
        var monitors = new[] { Monitor("B", 1920, 1920), Monitor("A", 0, 1920, primary: true) };

        var plan = DockGeometryCalculator.Plan(monitors, new MonitorBounds(-5000, -5000, 40, 20), 1.0, "Right");

        Assert.True(plan.MovedToPrimary);
        Assert.Equal("A", plan.Monitor!.DeviceName);
        Assert.Equal(new MonitorBounds(0, 0, DockGeometryCalculator.MinExpandedWidth, DockGeometryCalculator.MinExpandedHeight), plan.Restore);
    }

    [Fact]
    public void GeometryConvertsTheBarToTheTargetMonitorsDpi()
    {
        // Monitor a 150%: a barra medida a 100% ocupa 1.5x mais pixels físicos.
        var monitors = new[] { Monitor("HiDpi", 0, 3840, primary: true, scale: 1.5) };

        // The bar is divided by the 1.5 scale, giving 300 → 200 and 600 → 400. Its height of 60 →
        // 40 is then raised to MinExpandedHeight. The pill X is 3840 / 1.5 = 2560 minus the pill
        // width, in the same scaled units.
        var plan = DockGeometryCalculator.Plan(monitors, new MonitorBounds(300, 300, 600, 60), 1.0, "Right");

        Assert.Equal(1.5, plan.DpiScale);
        Assert.Equal(new MonitorBounds(200, 200, 400, DockGeometryCalculator.MinExpandedHeight), plan.Restore);
        Assert.Equal(3840 / 1.5 - DockGeometryCalculator.PillWidth, plan.Pill.X);
    }

    [Fact]
    public void ClampToWorkingAreaShrinksAndShiftsIntoView()
    {
        var monitor = Monitor("A", 0, 1920);
        var service = new MonitorService();

        // A window at x 1900 with width 100 would pass 1920, so it moves to 1820. At y 1000 with
        // height 50 it would pass the working-area bottom of 1040, so it moves to 990. An
        // oversized 4000 × 4000 window shrinks to 1920 × 1040 at the origin.
        Assert.Equal(new MonitorBounds(1820, 990, 100, 50), service.ClampToWorkingArea(monitor, 1900, 1000, 100, 50));
        Assert.Equal(new MonitorBounds(0, 0, 1920, 1040), service.ClampToWorkingArea(monitor, -10, -10, 4000, 4000));
    }

    [Fact]
    public void ShortcutResolverReadsUrlFilesFoldersAndPlainPaths()
    {
        using var temp = new TempFolder();
        // For a .url file, TargetPath comes from its URL= line. A quoted directory path loses its
        // quotes, is marked as a directory and is its own working directory. The file app.exe does
        // not exist, yet it resolves to itself with its parent folder as the working directory.
        File.WriteAllLines(temp.File("site.url"), new[] { "[InternetShortcut]", "URL=https://example.org/" });
        var resolver = new WindowsShortcutResolver();

        Assert.Equal("https://example.org/", resolver.Resolve(temp.File("site.url")).TargetPath);
        var folder = resolver.Resolve($"\"{temp.Path}\"");
        Assert.True(folder.IsDirectory);
        Assert.Equal(temp.Path, folder.WorkingDirectory);
        var plain = resolver.Resolve(temp.File("app.exe"));
        Assert.Equal((temp.File("app.exe"), temp.Path, false), (plain.TargetPath, plain.WorkingDirectory, plain.IsDirectory));
    }

    [Fact]
    public async Task SecondInstanceIsNotFirstAndItsNotifyReachesTheFirst()
    {
        // Random names keep separate test runs from sharing a mutex or pipe.
        // RunContinuationsAsynchronously keeps the server's callback from running the test's
        // continuation inline on the server thread.
        var names = ("QuickDockTest_" + Guid.NewGuid().ToString("N"), "QuickDockTestPipe_" + Guid.NewGuid().ToString("N"));
        using var first = new SingleInstanceService(names.Item1, names.Item2);
        using var second = new SingleInstanceService(names.Item1, names.Item2);
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        Assert.True(first.CheckIsFirstInstance());
        Assert.False(second.CheckIsFirstInstance());
        first.StartIpcServer(() => shown.TrySetResult());

        // O servidor abre o pipe em segundo plano: tenta de novo até ele atender (no máximo 5 s).
        for (var i = 0; i < 20 && !shown.Task.IsCompleted; i++)
        {
            await second.NotifyFirstInstanceToShowAsync();
            await Task.WhenAny(shown.Task, Task.Delay(250));
        }

        Assert.True(shown.Task.IsCompleted);
    }
}

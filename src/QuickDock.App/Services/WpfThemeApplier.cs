using System.Windows;
using System.Windows.Media;
using QuickDock.Core.Theming;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.App.Services;

/// <summary>
/// Troca o dicionário de cores em <c>Application.Resources.MergedDictionaries</c>
/// (Dark ou Light) e aplica a cor de destaque. Opera na thread da UI — chamadas
/// fora dela são enviadas ao dispatcher.
/// </summary>
public sealed class WpfThemeApplier : IThemeApplier
{
    private const string DarkUri = "pack://application:,,,/QuickDock.App;component/Styles/Colors.Dark.xaml";
    private const string LightUri = "pack://application:,,,/QuickDock.App;component/Styles/Colors.Light.xaml";

    // Chaves de cor e de pincel do destaque, na mesma ordem.
    private static readonly string[] AccentColorKeys =
    {
        "QD.Color.Accent", "QD.Color.AccentHover", "QD.Color.AccentPressed",
        "QD.Color.AccentSubtle", "QD.Color.Selection", "QD.Color.FocusRing",
        "QD.Color.TextOnAccent"
    };
    /// <summary>
    /// Must match AccentColorKeys index for index, because ApplyAccent writes hexes[i] to both the
    /// color key and the brush key at the same position.
    /// </summary>
    private static readonly string[] AccentBrushKeys =
    {
        "QD.Brush.Accent", "QD.Brush.AccentHover", "QD.Brush.AccentPressed",
        "QD.Brush.AccentSubtle", "QD.Brush.Selection", "QD.Brush.FocusRing",
        "QD.Brush.TextOnAccent"
    };

    /// <summary>
    /// Static because the class-level Loaded handler reads it, and that handler is registered once
    /// for the whole process, not per instance.
    /// </summary>
    private static bool s_isLight;
    // Janelas carregadas depois da troca ganham a barra da cor vigente.
    private static bool s_titleBarHandlerRegistered;
    // Pedido mais recente; um enviado ao dispatcher que ficou para trás não é aplicado.
    private int _version;

    public void Apply(bool isLight, AccentColors? accent)
    {
        var app = Application.Current;
        if (app is null)
            return;

        // Every call takes a new version, including calls made on the UI thread, so a queued apply
        // from another thread is dropped once any newer request exists.
        var version = Interlocked.Increment(ref _version);
        if (app.Dispatcher.CheckAccess())
            ApplyCore(app, isLight, accent);
        else
            app.Dispatcher.InvokeAsync(() =>
            {
                if (version == Volatile.Read(ref _version))
                    ApplyCore(app, isLight, accent);
            });
    }

    private static void ApplyCore(Application app, bool isLight, AccentColors? accent)
    {
        var merged = app.Resources.MergedDictionaries;
        var newDict = new ResourceDictionary
        {
            Source = new Uri(isLight ? LightUri : DarkUri, UriKind.Absolute)
        };

        // Substitui o primeiro dicionário de cores mesclado; se não houver, insere no topo.
        var styleIndex = -1;
        for (var i = 0; i < merged.Count; i++)
        {
            var source = merged[i].Source?.OriginalString;
            // Any merged dictionary whose Source contains "Colors." (case-insensitive) counts as
            // the color dictionary, and only the first match is replaced.
            if (source is not null && source.Contains("Colors.", StringComparison.OrdinalIgnoreCase))
            {
                styleIndex = i;
                break;
            }
        }

        // Replacing in place keeps the dictionary's position, so dictionaries merged after it
        // still override its keys.
        if (styleIndex >= 0)
            merged[styleIndex] = newDict;
        else
            merged.Insert(0, newDict);

        // Accent overrides live directly in Application.Resources, which take precedence over
        // merged dictionaries, so they survive the swap of the color dictionary above.
        ApplyAccent(app, accent);
        ApplyTitleBars(app, isLight);
    }

    /// <summary>
    /// Espelha o tema na barra de título nativa de todas as janelas abertas e das
    /// que forem carregadas depois.
    /// </summary>
    private static void ApplyTitleBars(Application app, bool isLight)
    {
        s_isLight = isLight;

        if (!s_titleBarHandlerRegistered)
        {
            // A class handler cannot be unregistered, so the flag keeps it to a single
            // registration. It reads s_isLight when each window loads, so it always uses the
            // latest theme.
            EventManager.RegisterClassHandler(
                typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => ApplyTitleBar(sender as Window)));
            s_titleBarHandlerRegistered = true;
        }

        foreach (Window window in app.Windows)
            ApplyTitleBar(window);
    }

    private static void ApplyTitleBar(Window? window)
    {
        // Windows with WindowStyle.None draw no native title bar, so there is nothing to theme.
        if (window is null || window.WindowStyle == WindowStyle.None)
            return;

        // Windows that are not yet visible are marked without a redraw; they are painted when they
        // first appear.
        TitleBarTheme.Apply(new System.Windows.Interop.WindowInteropHelper(window).Handle,
            dark: !s_isLight, redraw: window.IsVisible);
    }

    private static void ApplyAccent(Application app, AccentColors? accent)
    {
        var resources = app.Resources;

        // With no custom accent, removing the keys lets the accent values from the Dark or Light
        // dictionary show through again.
        if (accent is null)
        {
            // Sai do modo personalizado: removidas as sobreposições, valem as cores do tema.
            foreach (var key in AccentColorKeys.Concat(AccentBrushKeys))
                resources.Remove(key);
            return;
        }

        // Modo personalizado: passa a valer a cor escolhida.
        string[] hexes = { accent.Accent, accent.Hover, accent.Pressed, accent.Subtle,
            accent.Selection, accent.Accent, accent.TextOnAccent };

        // Index 5 (FocusRing) reuses accent.Accent, so the focus ring always matches the main
        // accent color.
        for (var i = 0; i < AccentColorKeys.Length; i++)
        {
            // An unparsable hex string throws here, and the keys written before that index stay
            // overridden.
            var color = (Color)ColorConverter.ConvertFromString(hexes[i])!;
            resources[AccentColorKeys[i]] = color;
            resources[AccentBrushKeys[i]] = new SolidColorBrush(color);
        }
    }
}

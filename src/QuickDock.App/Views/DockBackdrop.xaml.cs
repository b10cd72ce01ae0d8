using System.Windows;
using System.Windows.Controls;

namespace QuickDock.App.Views;

/// <summary>
/// Backdrop compartilhado do Dock: um preenchimento (<c>Fill</c>), um brilho
/// superior (<c>Sheen</c>) e um contorno (<c>Stroke</c>), na ordem com que devem
/// ser desenhados — o brilho entre o preenchimento e o contorno.
///
/// Todas as opacidades sao Dependency Properties para que possam ser ligadas
/// via binding.
/// </summary>
public partial class DockBackdrop : UserControl
{
    /// <summary>
    /// Raio dos cantos. Default 12.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius),
            typeof(DockBackdrop), new PropertyMetadata(new CornerRadius(12)));

    /// <summary>
    /// Opacidade do preenchimento (0,90 por padrao).
    /// </summary>
    public static readonly DependencyProperty FillOpacityProperty =
        DependencyProperty.Register(nameof(FillOpacity), typeof(double),
            typeof(DockBackdrop), new PropertyMetadata(0.90d));

    /// <summary>
    /// Opacidade do brilho superior (1 por padrao).
    /// </summary>
    public static readonly DependencyProperty SheenOpacityProperty =
        DependencyProperty.Register(nameof(SheenOpacity), typeof(double),
            typeof(DockBackdrop), new PropertyMetadata(1.0d));

    /// <summary>
    /// Opacidade do contorno (0,60 por padrao).
    /// </summary>
    public static readonly DependencyProperty BorderOpacityProperty =
        DependencyProperty.Register(nameof(BorderOpacity), typeof(double),
            typeof(DockBackdrop), new PropertyMetadata(0.60d));

    /// <summary>
    /// InitializeComponent loads the XAML layers, so any constructor code that uses them must come
    /// after this call.
    /// </summary>
    public DockBackdrop() => InitializeComponent();

    /// <summary>
    /// XAML, styles and bindings set the value through SetValue directly and skip this wrapper, so
    /// these accessors must stay plain GetValue/SetValue calls with no extra logic.
    /// </summary>
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public double FillOpacity
    {
        // No validation or coercion is registered, so values outside 0 to 1 are stored as given.
        // The cast holds because the default is a double literal.
        get => (double)GetValue(FillOpacityProperty);
        set => SetValue(FillOpacityProperty, value);
    }

    public double SheenOpacity
    {
        get => (double)GetValue(SheenOpacityProperty);
        set => SetValue(SheenOpacityProperty, value);
    }

    public double BorderOpacity
    {
        get => (double)GetValue(BorderOpacityProperty);
        set => SetValue(BorderOpacityProperty, value);
    }
}

using System.Windows;
using System.Windows.Controls;
using QuickDock.App.ViewModels;

namespace QuickDock.App.Views;

/// <summary>
/// Entrega o template de cada entrada de DockEntries conforme seu tipo concreto.
/// <see cref="ShortcutGroupViewModel"/> deriva de <see cref="ShortcutItemViewModel"/>,
/// por isso o grupo e tratado primeiro: senao ele receberia o template de atalho.
/// </summary>
public sealed class DockEntryTemplateSelector : DataTemplateSelector
{
    public DataTemplate? ShortcutTemplate { get; set; }
    public DataTemplate? GroupTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Each concrete view model gets its own template; any other object falls back to the base
        // selector.
        return item switch
        {
            ShortcutGroupViewModel => GroupTemplate,
            ShortcutItemViewModel => ShortcutTemplate,
            _ => base.SelectTemplate(item, container),
        };
    }
}

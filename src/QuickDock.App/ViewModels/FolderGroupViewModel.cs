using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using QuickDock.Core.Models;

namespace QuickDock.App.ViewModels;

/// <summary>
/// ViewModel de agrupamento de pastas favoritas: expõe um FolderGroup do modelo
/// como uma seção na lista de pastas com cor e ordem próprias.
/// </summary>
public partial class FolderGroupViewModel : ObservableObject
{
    public FolderGroupViewModel(FolderGroup model)
    {
        ArgumentNullException.ThrowIfNull(model);
        Id = model.Id;
        // Fields are assigned directly, so no PropertyChanged events or generated On...Changed
        // hooks run while the view model is being built.
        _name = model.Name;
        _colorHex = model.ColorHex;
        _order = model.Order;
        _isExpanded = model.IsExpanded;
    }

    public Guid Id { get; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _colorHex;

    [ObservableProperty]
    private int _order;

    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// Starts empty; the constructor copies no items from the model.
    /// </summary>
    public ObservableCollection<FavoriteFolderItemViewModel> Items { get; } =
        new ObservableCollection<FavoriteFolderItemViewModel>();
}

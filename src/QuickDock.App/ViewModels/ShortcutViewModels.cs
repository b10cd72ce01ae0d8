/*
 * View models for the dock's shortcut groups and items, exposed as observable properties. A group
 * copies its identity and display state from a ShortcutGroup. An item copies every ShortcutItem
 * field, keeps the original record, and rebuilds it with ToModel, so record fields it does not
 * mirror are carried over. Item icons load from IconPath when that file exists, otherwise through
 * the optional extractor in the background. The launch commands pass the rebuilt model to the
 * optional launcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Core.Enums;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace QuickDock.App.ViewModels;

public partial class ShortcutGroupViewModel : ObservableObject, IDockEntry
{
    public ShortcutGroupViewModel(ShortcutGroup model)
    {
        ArgumentNullException.ThrowIfNull(model);

        Id = model.Id;
        _name = model.Title;
        _colorHex = model.ColorHex;
        _order = model.Order;
        _isExpanded = model.IsExpanded;
    }

    /// <summary>
    /// Starts empty; the constructor does not fill it from the model.
    /// </summary>
    public ObservableCollection<ShortcutItemViewModel> Items { get; } = new();

    public Guid Id { get; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty] private string? _colorHex;
    [ObservableProperty] private int _order;
    [ObservableProperty] private bool _isExpanded;
}

public partial class ShortcutItemViewModel : ObservableObject, IDockEntry
{
    private readonly IShortcutLauncher? _launcher;
    private readonly IIconExtractionService? _iconExtractor;
    /// <summary>
    /// Base for the with-expression in ToModel, so record properties not mirrored here keep their
    /// original values.
    /// </summary>
    private readonly ShortcutItem _source;

    public ShortcutItemViewModel(ShortcutItem item, IShortcutLauncher? launcher = null, IIconExtractionService? iconExtractor = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        _source = item;
        _launcher = launcher;
        _iconExtractor = iconExtractor;
        _id = item.Id;
        _title = item.Title;
        _targetPath = item.TargetPath;
        _arguments = item.Arguments;
        _workingDirectory = item.WorkingDirectory;
        _type = item.Type;
        _runAsAdmin = item.RunAsAdmin;
        _order = item.Order;
        _iconPath = item.IconPath;
        _isValid = item.IsValid;
        _colorHex = item.ColorHex;
        _groupId = item.GroupId;

        // Runs last because it reads IconPath and TargetPath, which must already be copied from
        // the item.
        LoadIcon();
    }

    [ObservableProperty] private Guid _id;
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _targetPath = string.Empty;

    [ObservableProperty]
    private string _arguments = string.Empty;

    [ObservableProperty]
    private string _workingDirectory = string.Empty;
    [ObservableProperty] private ShortcutType _type;
    [ObservableProperty] private bool _runAsAdmin;
    [ObservableProperty] private int _order;
    [ObservableProperty] private string? _iconPath;
    [ObservableProperty] private ImageSource? _iconSource;
    /// <summary>
    /// The constructor always overwrites this default with item.IsValid.
    /// </summary>
    [ObservableProperty] private bool _isValid = true;
    /// <summary>
    /// IsHovered and IsLoading are view-only state and are left out of ToModel.
    /// </summary>
    [ObservableProperty] private bool _isHovered;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _colorHex;
    [ObservableProperty] private Guid? _groupId;

    public ShortcutItem ToModel() => _source with
    {
        Id = Id,
        Title = Title,
        TargetPath = TargetPath,
        Arguments = Arguments,
        WorkingDirectory = WorkingDirectory,
        Type = Type,
        RunAsAdmin = RunAsAdmin,
        Order = Order,
        IconPath = IconPath,
        IsValid = IsValid,
        ColorHex = ColorHex,
        GroupId = GroupId
    };

    public void LoadIcon()
    {
        if (!string.IsNullOrWhiteSpace(IconPath) && File.Exists(IconPath))
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(IconPath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open; Freeze
                // makes the bitmap usable from any thread.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                IconSource = bitmap;
                return;
            }
            catch
            {
                // Fall through to regeneration
            }
        }

        if (_iconExtractor != null && !string.IsNullOrWhiteSpace(TargetPath))
        {
            // Fire-and-forget call; LoadIconAsync catches its own exceptions and clears IsLoading
            // itself.
            _ = LoadIconAsync();
        }
    }

    private async Task LoadIconAsync()
    {
        if (_iconExtractor == null || string.IsNullOrWhiteSpace(TargetPath)) return;

        try
        {
            IsLoading = true;
            var extractedPath = await _iconExtractor.ExtractIconPathAsync(TargetPath);

            if (!string.IsNullOrWhiteSpace(extractedPath) && File.Exists(extractedPath))
            {
                // Set before the bitmap is built, so ToModel reports the extracted path even if
                // loading the bitmap then throws.
                IconPath = extractedPath;

                // Prepare the bitmap on the calling thread
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(extractedPath, UriKind.Absolute);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                // Marshal the final assignment to the UI thread
                if (System.Windows.Application.Current?.Dispatcher != null &&
                    !System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { IconSource = bitmap; });
                }
                else
                {
                    IconSource = bitmap;
                }
            }
        }
        catch
        {
            // Silently fail for non-critical icon loading
        }
        finally
        {
            // Runs on success, on failure and when no file was produced, so the loading flag never
            // stays set.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The attribute generates a LaunchCommand for binding; without a launcher the command does
    /// nothing.
    /// </summary>
    [RelayCommand]
    public void Launch()
    {
        _launcher?.Launch(ToModel());
    }

    [RelayCommand]
    public void LaunchAsAdmin()
    {
        // Forces elevation on a copy only; this view model's own RunAsAdmin stays unchanged.
        var model = ToModel() with { RunAsAdmin = true };
        _launcher?.Launch(model);
    }
}

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;

namespace QuickDock.App.ViewModels;

/// <summary>
/// ViewModel para uma pasta favorita exibida na lista.
/// Encapsula o FavoriteFolderItem do modelo.
/// </summary>
public partial class FavoriteFolderItemViewModel : ObservableObject
{
    /// <summary>
    /// Both services are optional. Without the folder service, subfolder loading does nothing and
    /// every rename fails with a message. Without the dialog service, open errors are not shown.
    /// </summary>
    private readonly IFolderMenuService? _folderService;
    private readonly IDialogService? _dialogService;
    /// <summary>
    /// Kept so ToModel can copy fields this ViewModel does not mirror, such as SubFolders, through
    /// a record `with`.
    /// </summary>
    private readonly FavoriteFolderItem _source;

    [ObservableProperty]
    private Guid _id;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _path = string.Empty;

    [ObservableProperty]
    private string _colorHex;

    [ObservableProperty]
    private Guid? _groupId;

    [ObservableProperty]
    private int _order;

    [ObservableProperty]
    private bool _isDefault;

    [ObservableProperty]
    private bool _exists;

    [ObservableProperty]
    private ObservableCollection<FavoriteFolderItemViewModel> _subFolders = new();

    [ObservableProperty]
    private bool _isLoadingSubFolders;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string? _renameError;

    public FavoriteFolderItemViewModel(
        FavoriteFolderItem item,
        IFolderMenuService? folderService = null,
        IDialogService? dialogService = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        _folderService = folderService;
        _dialogService = dialogService;
        _source = item;

        _id = item.Id;
        // A blank stored name is shown as the last path segment. ToModel writes Name back, so the
        // derived name is persisted once the model is saved.
        _name = string.IsNullOrWhiteSpace(item.Name) ? DeriveDefaultName(item.Path) : item.Name;
        _path = item.Path;
        _order = item.Order;
        _isDefault = item.IsDefault;
        _colorHex = item.ColorHex;
        _groupId = item.GroupId;
        // This is a snapshot taken at construction and is never refreshed, so Open checks the disk
        // again.
        _exists = Directory.Exists(item.Path);

        if (item.SubFolders is { Count: > 0 })
        {
            foreach (var child in item.SubFolders)
            {
                // Builds the whole child tree recursively, sharing the same services.
                SubFolders.Add(new FavoriteFolderItemViewModel(child, folderService, dialogService));
            }
        }
    }

    /// <summary>
    /// Abre a pasta no File Explorer.
    /// </summary>
    [RelayCommand]
    public void Open()
    {
        try
        {
            if (Directory.Exists(Path))
            {
                // UseShellExecute makes the shell open the folder path. Without it, Process.Start
                // treats the path as an executable and fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path,
                    UseShellExecute = true
                });
            }
            else
            {
                _dialogService?.ShowError(
                    "Pasta não encontrada",
                    $"A pasta não existe mais no disco:\n{Path}");
            }
        }
        catch (Exception ex)
        {
            _dialogService?.ShowError(
                "Erro ao abrir pasta",
                $"Não foi possível abrir a pasta.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Copia o caminho da pasta para a área de transferência.
    /// </summary>
    [RelayCommand]
    public void CopyPath()
    {
        try
        {
            // The clipboard can be held by another process. A failure here is ignored silently.
            System.Windows.Clipboard.SetText(Path);
        }
        catch
        {
            // Ignorar erros de clipboard
        }
    }

    /// <summary>
    /// Carrega as subpastas (nível 1) sob demanda e as expõe em SubFolders.
    /// </summary>
    [RelayCommand]
    public async Task LoadSubFoldersAsync()
    {
        // The flag is set before the first await, so a second call arriving during a load returns
        // early.
        if (_folderService is null || !Directory.Exists(Path) || IsLoadingSubFolders)
        {
            return;
        }

        try
        {
            IsLoadingSubFolders = true;
            var children = await _folderService.LoadSubFoldersAsync(Path, maxDepth: 1);

            // Cleared only after the new list arrives. Old children stay visible meanwhile and are
            // kept if the load throws.
            SubFolders.Clear();
            foreach (var child in children)
            {
                SubFolders.Add(new FavoriteFolderItemViewModel(child, _folderService, _dialogService));
            }
        }
        catch
        {
            // Falhas de leitura não devem quebrar a UI
        }
        finally
        {
            IsLoadingSubFolders = false;
        }
    }

    /// <summary>
    /// Entra no modo de edição inline, copiando o nome atual para EditName.
    /// </summary>
    [RelayCommand]
    public void BeginRename()
    {
        EditName = Name;
        RenameError = null;
        IsEditing = true;
    }

    /// <summary>
    /// Confirma a edição inline: aplica o rename (se o nome for válido) e sai do modo de edição.
    /// </summary>
    [RelayCommand]
    public async Task CommitRenameAsync()
    {
        if (!IsEditing)
        {
            return;
        }

        try
        {
            await RenameAsync(EditName);
        }
        finally
        {
            // Edit mode ends even when the rename fails. RenameError is left set so the UI can
            // show it.
            IsEditing = false;
        }
    }

    /// <summary>
    /// Cancela a edição inline, restaurando o nome e descartando o erro pendente.
    /// </summary>
    [RelayCommand]
    public void CancelRename()
    {
        EditName = Name;
        RenameError = null;
        IsEditing = false;
    }

    /// <summary>
    /// Deriva o nome padrão exibido quando o campo de nome está vazio.
    /// Usa o último segmento da pasta e o limita a 80 caracteres.
    /// </summary>
    public static string DeriveDefaultName(string path)
    {
        // Trailing separators are trimmed because GetFileName returns empty for "C:\Data\Docs\".
        // After trimming it gives "Docs". For "C:\" the segment is empty, so "C:" is used. A null
        // path becomes empty.
        var trimmed = (path ?? string.Empty).TrimEnd('\\', '/');
        var last = System.IO.Path.GetFileName(trimmed);
        if (string.IsNullOrWhiteSpace(last))
        {
            last = trimmed;
        }

        // Caps the name at 80 characters, the same limit the rename error message states. A
        // 100-character segment keeps its first 80.
        return last.Length <= 80 ? last : last[..80];
    }

    /// <summary>
    /// Atualiza o nome da entrada favorita e persiste a alteração.
    /// </summary>
    /// <param name="newName">Novo nome.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>True se o rename foi aplicado; false caso contrário.</returns>
    public async Task<bool> RenameAsync(string? newName, CancellationToken cancellationToken = default)
    {
        RenameError = null;

        if (_folderService is null)
        {
            RenameError = "Serviço de pastas indisponível.";
            return false;
        }

        // Null becomes empty. Whether the name is valid is decided by the service, which returns
        // false or throws.
        var trimmed = newName?.Trim() ?? string.Empty;

        try
        {
            var renamed = await _folderService.RenameFavoriteFolderAsync(Id, trimmed, cancellationToken);
            if (!renamed)
            {
                RenameError = "Não foi possível renomear a pasta. Informe um nome válido.";
                return false;
            }

            // Name changes only after the service accepts it, so the UI never shows an unsaved
            // name.
            Name = trimmed;
            return true;
        }
        catch (ArgumentException)
        {
            // Any ArgumentException from the service is reported as the length limit.
            RenameError = "O nome deve ter no máximo 80 caracteres.";
            return false;
        }
        catch (Exception ex)
        {
            RenameError = $"Falha ao renomear a pasta: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Converte para o modelo do Core (preserva o item original).
    /// </summary>
    public FavoriteFolderItem ToModel()
    {
        // Only the listed fields are overwritten. SubFolders comes from the original model, not
        // from the SubFolders collection here.
        return _source with
        {
            Id = Id,
            Name = Name,
            Path = Path,
            Order = Order,
            IsDefault = IsDefault,
            ColorHex = ColorHex,
            GroupId = GroupId
        };
    }
}

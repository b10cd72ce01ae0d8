/*
 * Registers one system-wide hotkey with RegisterHotKey under the fixed id HotkeyId and routes
 * WM_HOTKEY to a callback and the HotkeyPressed event. Both Register overloads parse the settings
 * with HotkeyParser and bind a message source: either a hidden HWND_MESSAGE window created and
 * owned here, or an existing window that is only hooked. They then call RegisterCore, which drops
 * any earlier registration first. _source, _ownsSource and _hwnd change together, and IsRegistered
 * gates both unregistering and message dispatch.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.Infrastructure.Services;

/// <summary>
/// Tecla de atalho global: registra um único HotKey com RegisterHotKey, recebendo
/// WM_HOTKEY numa janela de mensagens própria ou na janela principal informada.
/// </summary>
public sealed class HotkeyService : IHotkeyService, IDisposable
{
    /// <summary>Identificador do HotKey global.</summary>
    public const int HotkeyId = 20804;

    /// <summary>
    /// Source carrying the WndProc hook; when _ownsSource is false it belongs to the caller's
    /// window and is never disposed here.
    /// </summary>
    private HwndSource _source;
    private bool _ownsSource;
    private IntPtr _hwnd = IntPtr.Zero;
    /// <summary>
    /// Set only after RegisterHotKey succeeds; cleared by a failed registration, Unregister and
    /// Dispose.
    /// </summary>
    private Action _callback;
    private bool _disposed;

    /// <summary>True quando uma hotkey está ativa com sucesso.</summary>
    public bool IsRegistered { get; private set; }

    /// <summary>Erro do último Register/parse (nulo quando tudo OK).</summary>
    public string LastError { get; private set; }

    /// <summary>Disparado quando o atalho é acionado.</summary>
    public event EventHandler HotkeyPressed;

    /// <summary>
    /// Registra usando uma janela escondida própria (HWND_MESSAGE). Para receber o atalho
    /// na janela principal, use o overload com o HWND dela.
    /// </summary>
    public bool Register(HotkeySettings settings, Action onHotkeyPressed)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(onHotkeyPressed);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!HotkeyParser.TryParse(settings, out var modifiers, out var vk, out var parseError))
        {
            // A parse failure also removes any hotkey registered earlier, so a bad edit leaves no
            // hotkey active rather than the old one.
            Unregister();
            LastError = parseError;
            return false;
        }

        // Cria sink novo se necessário
        if (_source == null || !_ownsSource)
        {
            // An owned sink is reused as is; a borrowed window source is unhooked and
            // unregistered, but not disposed, before a new hidden window is built.
            ReleaseSource();
            var parameters = new HwndSourceParameters("QuickDockHotkeySink")
            {
                ParentWindow = NativeMethods.HWND_MESSAGE,
                WindowStyle = 0,
                Width = 0,
                Height = 0
            };
            // The HWND_MESSAGE parent makes an invisible message-only window that still receives
            // WM_HOTKEY.
            _source = new HwndSource(parameters);
            _source.AddHook(WndProc);
            _ownsSource = true;
            _hwnd = _source.Handle;
        }

        return RegisterCore(settings, modifiers, vk, onHotkeyPressed);
    }

    /// <summary>
    /// Registra usando o HWND da janela principal — recebe WM_HOTKEY direto no WndProc dela.
    /// </summary>
    public bool Register(IntPtr windowHandle, HotkeySettings settings, Action onHotkeyPressed)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(onHotkeyPressed);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (windowHandle == IntPtr.Zero)
        {
            // A zero handle falls back to the hidden message window.
            return Register(settings, onHotkeyPressed);
        }

        if (!HotkeyParser.TryParse(settings, out var modifiers, out var vk, out var parseError))
        {
            Unregister();
            LastError = parseError;
            return false;
        }

        // Rebinds when nothing is bound, when the hidden sink is in use, or when a different
        // window is passed; the same window keeps its hook, so WndProc is not added twice.
        if (_source == null || _ownsSource || _hwnd != windowHandle)
        {
            ReleaseSource();
            var source = HwndSource.FromHwnd(windowHandle);
            // The ReleaseSource above has already cleared the binding and registration, so this
            // failure leaves the service unbound.
            if (source == null)
            {
                LastError = "Janela inválida para registrar a tecla de atalho global.";
                return false;
            }
            _source = source;
            _source.AddHook(WndProc);
            _ownsSource = false;
            _hwnd = windowHandle;
        }

        return RegisterCore(settings, modifiers, vk, onHotkeyPressed);
    }

    private bool RegisterCore(HotkeySettings settings, uint modifiers, uint vk, Action callback)
    {
        // Drops the previous registration first, so at most one combination is active under
        // HotkeyId and a failure below leaves none.
        UnregisterNative();

        if (!NativeMethods.RegisterHotKey(_hwnd, HotkeyId, modifiers, vk))
        {
            // Read right after the call; ERROR_HOTKEY_ALREADY_REGISTERED gets its own message
            // naming the combination, e.g. "Win + Shift + D".
            var win32 = Marshal.GetLastWin32Error();
            var description = HotkeyParser.Describe(settings);
            LastError = win32 == NativeMethods.ERROR_HOTKEY_ALREADY_REGISTERED
                ? $"A combinação {description} já está em uso por outro aplicativo."
                : $"Não foi possível registrar a tecla de atalho {description} (erro Win32 {win32}).";
            _callback = null;
            return false;
        }

        _callback = callback;
        IsRegistered = true;
        LastError = null;
        return true;
    }

    public bool Unregister()
    {
        // Reports whether a hotkey was active before the call; a second call returns false.
        var wasRegistered = IsRegistered;
        UnregisterNative();
        _callback = null;
        return wasRegistered;
    }

    private void UnregisterNative()
    {
        // Skips the native call when nothing is registered or no window is bound, but always
        // resets the flag.
        if (IsRegistered && _hwnd != IntPtr.Zero)
        {
            NativeMethods.UnregisterHotKey(_hwnd, HotkeyId);
        }
        IsRegistered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // wParam carries the hotkey id; other ids and messages pass through unhandled.
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId && IsRegistered)
        {
            handled = true;
            try
            {
                // Exceptions stay inside the message loop; a throwing callback also keeps
                // HotkeyPressed from firing.
                _callback?.Invoke();
                HotkeyPressed?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Nunca quebramos o Window Message Loop do sistema.
            }
        }

        return IntPtr.Zero;
    }

    private void ReleaseSource()
    {
        // Unregisters while _hwnd still names the bound window, because it is zeroed below.
        UnregisterNative();
        if (_source != null)
        {
            _source.RemoveHook(WndProc);
            // Only the hidden sink created here is disposed; a main window's source just loses the
            // hook.
            if (_ownsSource)
            {
                _source.Dispose();
            }
        }
        _source = null;
        _ownsSource = false;
        _hwnd = IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _callback = null;
        ReleaseSource();
    }
}

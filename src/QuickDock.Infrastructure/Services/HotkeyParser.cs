using System.Windows.Input;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.Infrastructure.Services;

/// <summary>
/// Converte as teclas de atalho salvas em configuração (modificadores como Ctrl/Alt/Shift/Win
/// e uma tecla principal) em códigos Win32 para RegisterHotKey.
/// </summary>
public static class HotkeyParser
{
    /// <summary>
    /// Tenta converter as configurações de hotkey em flags de modificador Win32
    /// (MOD_CONTROL/MOD_ALT/MOD_SHIFT/MOD_WIN, sempre com MOD_NOREPEAT) e um código Virtual Key.
    /// Retorna falso — com uma mensagem de erro legível em <paramref name="error"/> —
    /// quando as partes são desconhecidas ou quando nenhum modificador foi configurado
    /// (um HotKey global sem modificador não é permitido).
    /// </summary>
    public static bool TryParse(
        HotkeySettings settings,
        out uint modifiers,
        out uint virtualKey,
        out string error)
    {
        modifiers = 0u;
        virtualKey = 0u;
        error = null;

        if (settings is null)
        {
            error = "Configuração de tecla de atalho ausente.";
            return false;
        }

        // A null list counts as empty and then fails the modifier check below.
        foreach (var rawModifier in settings.Modifiers ?? new List<string>())
        {
            var flag = ParseModifier(rawModifier);
            if (flag == 0u)
            {
                error = $"Modificador desconhecido: '{rawModifier}'.";
                return false;
            }
            // Repeated modifiers OR into the same bit, so "Ctrl, Ctrl" is harmless.
            modifiers |= flag;
        }

        if (modifiers == 0u)
        {
            error = "A tecla de atalho global exige ao menos um modificador (Ctrl, Alt, Shift ou Win).";
            return false;
        }

        if (!TryParseKey(settings.Key, out var key))
        {
            error = $"Tecla desconhecida: '{settings.Key}'.";
            return false;
        }

        var vk = KeyInterop.VirtualKeyFromKey(key);
        // VirtualKeyFromKey gives 0 for keys with no virtual-key code.
        if (vk == 0)
        {
            error = $"A tecla '{settings.Key}' não possui código virtual válido.";
            return false;
        }

        // Added only after the zero check, so MOD_NOREPEAT never counts as the required modifier;
        // adding it earlier would let a hotkey with no modifiers pass.
        modifiers |= NativeMethods.MOD_NOREPEAT;
        virtualKey = (uint)vk;
        return true;
    }

    /// <summary>Texto para UI/log de diagnóstico: "Win + Shift + D".</summary>
    public static string Describe(HotkeySettings settings)
    {
        if (settings is null) return string.Empty;

        var parts = new List<string>();
        foreach (var rawModifier in settings.Modifiers ?? new List<string>())
        {
            // Unknown modifiers are shown as written, so Describe never fails.
            parts.Add(ParseModifier(rawModifier) switch
            {
                NativeMethods.MOD_CONTROL => "Ctrl",
                NativeMethods.MOD_ALT => "Alt",
                NativeMethods.MOD_SHIFT => "Shift",
                NativeMethods.MOD_WIN => "Win",
                _ => rawModifier
            });
        }
        if (!string.IsNullOrWhiteSpace(settings.Key))
            parts.Add(settings.Key.Trim());

        return string.Join(" + ", parts);
    }

    /// <summary>
    /// 0 means unknown or null; matching trims and ignores case.
    /// </summary>
    private static uint ParseModifier(string raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "CONTROL" or "CTRL" => NativeMethods.MOD_CONTROL,
        "ALT" => NativeMethods.MOD_ALT,
        "SHIFT" => NativeMethods.MOD_SHIFT,
        "WINDOWS" or "LWIN" or "RWIN" or "WIN" => NativeMethods.MOD_WIN,
        _ => 0u
    };

    /// <summary>
    /// Aceita os nomes do enum System.Windows.Input.Key ("Space", "D", "F1") e também
    /// um dígito isolado de "0" a "9" para facilitar edição manual do JSON. Nomes
    /// desconhecidos, números e teclas modificadoras retornam falso.
    /// </summary>
    private static bool TryParseKey(string raw, out Key key)
    {
        key = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var normalized = raw.Trim();
        // Lets "5" resolve to Key.D5 instead of being rejected as a number.
        if (normalized.Length == 1 && char.IsAsciiDigit(normalized[0]))
            normalized = "D" + normalized;

        // Enum.TryParse also accepts numeric strings such as "65" and would yield that raw value,
        // so pure numbers are refused here; a single digit has already become "D5" and passes.
        if (int.TryParse(normalized, out _)) return false;

        // Enum.TryParse ORs comma-separated names into one value; Enum.IsDefined rejects any
        // result that is not a single named member.
        if (!Enum.TryParse<Key>(normalized, ignoreCase: true, out key) || !Enum.IsDefined(key))
            return false;

        // Rejeita teclas que não fazem sentido como alvo global (nenhuma tecla e as próprias
        // teclas modificadoras).
        return key switch
        {
            Key.None or Key.LWin or Key.RWin or Key.System
                or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift => false,
            _ => true
        };
    }
}

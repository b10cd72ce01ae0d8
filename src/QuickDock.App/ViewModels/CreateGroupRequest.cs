using System;

namespace QuickDock.App.ViewModels;

/// <summary>
/// Parâmetros para criar um grupo novo no dock.
/// </summary>
public sealed record CreateGroupRequest(
    string Name,
    string? ColorHex = null,
    Guid? ItemId = null);

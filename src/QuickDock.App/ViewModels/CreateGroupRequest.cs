using System;

namespace QuickDock.App.ViewModels;

/// <summary>
/// Параметры создания новой группы на доске.
/// </summary>
public sealed record CreateGroupRequest(
    string Name,
    string? ColorHex = null,
    Guid? ItemId = null);

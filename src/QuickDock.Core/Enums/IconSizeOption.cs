/*
 * Icon size choices whose underlying integer values rise from 24 to 64.
 */
namespace QuickDock.Core.Enums;

public enum IconSizeOption
{
    Small = 24,
    Medium = 32,
    Large = 48,
    ExtraLarge = 64
}

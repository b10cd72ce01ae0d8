/*
 * Kinds a shortcut target can be, from executables and files to URLs, commands and groups.
 */
namespace QuickDock.Core.Enums;

public enum ShortcutType
{
    Executable,
    File,
    Link,
    Folder,
    Url,
    Command,
    Group
}

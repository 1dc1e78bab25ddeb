namespace lnk;

/// <summary>
/// How a shortcut is read: Wsh gives the fields as stored; ForceLoadIcon also gives an icon
/// location when the shortcut names none, the target's own icon (index 0).
/// </summary>
public enum GetShortcutMode
{
    Wsh,
    ForceLoadIcon
}

// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary): the hotkey text that
// WScript shortcuts use, as kept in the HotKey field of a .lnk file.
namespace IWshRuntimeLibrary;

/// <summary>
/// Converts between hotkey text ("Alt+Ctrl+G") and the .lnk HotKey field: the low byte is the
/// virtual-key code, the high byte the modifiers (1 Shift, 2 Ctrl, 4 Alt, 8 Ext).
/// </summary>
public static class HotkeyText
{
    private static readonly (string Name, int Bit)[] Modifiers = [("Alt", 4), ("Ctrl", 2), ("Shift", 1), ("Ext", 8)];

    /// <summary>
    /// Modifiers are written Alt, Ctrl, Shift, Ext, then the key; 0 gives "".
    /// </summary>
    public static string Format(ushort hotKey)
    {
        if (hotKey == 0)
        {
            return "";
        }
        var modifiers = hotKey >> 8;
        var vk = hotKey & 0xFF;
        var parts = Modifiers.Where(m => (modifiers & m.Bit) != 0).Select(m => m.Name).ToList();
        parts.Add(vk switch
        {
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
            >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
            _ => $"0x{vk:X2}"
        });
        return string.Join("+", parts);
    }

    /// <summary>
    /// Parts are separated by '+' and read without regard to case ("CTRL+SHIFT+f"); "Control" is
    /// taken for Ctrl. An empty text clears the hotkey; anything else unreadable throws.
    /// </summary>
    public static ushort Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = 0;
        foreach (var part in parts[..^1])
        {
            var name = part.Equals("Control", StringComparison.OrdinalIgnoreCase) ? "Ctrl" : part;
            var modifier = Modifiers.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (modifier.Name == null)
            {
                throw new ArgumentException($"hotkey '{text}': unknown modifier '{part}'");
            }
            modifiers |= modifier.Bit;
        }
        var key = parts[^1].ToUpperInvariant();
        int vk;
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
        {
            vk = key[0];
        }
        else if (key.StartsWith('F') && int.TryParse(key[1..], out var f) && f is >= 1 and <= 24)
        {
            vk = 0x6F + f;
        }
        else if (key.StartsWith("0X") && int.TryParse(key[2..], System.Globalization.NumberStyles.HexNumber, null, out var code) && code is > 0 and <= 0xFF)
        {
            vk = code;
        }
        else
        {
            throw new ArgumentException($"hotkey '{text}': unknown key '{parts[^1]}'");
        }
        return (ushort)(modifiers << 8 | vk);
    }
}

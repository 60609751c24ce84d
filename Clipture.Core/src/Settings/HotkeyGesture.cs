/*
 * Turns hotkey text such as "Ctrl+Alt+A" into modifier flags plus one uppercase letter or digit,
 * and ToString writes the gesture back. Parse accepts aliases, any case and spaces around the plus
 * signs, and modifiers may come in any order. ToString always emits Win, Ctrl, Alt, Shift in that
 * order, so a parse-then-format pass normalizes the text. For example, "control + shift + a"
 * becomes Control and Shift with Key 'A', which prints as "Ctrl+Shift+A".
 */
namespace Clipture.Core.Settings;

public readonly record struct HotkeyGesture(
    bool Control,
    bool Alt,
    bool Shift,
    bool Windows,
    char Key)
{
    public static HotkeyGesture Parse(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // The later split drops empty entries, so this check must run first. Without it, "Ctrl++A"
        // or "Ctrl+A+" would quietly parse as Ctrl+A.
        if (value.Split('+').Any(part => string.IsNullOrWhiteSpace(part)))
        {
            throw new FormatException("快捷键中存在空的按键或修饰键。");
        }

        var parts = value
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The last part is the key, so two parts is the minimum that leaves room for a modifier.
        if (parts.Length < 2)
        {
            throw new FormatException("全局快捷键需要至少一个修饰键和一个字母或数字键。");
        }

        var keyText = parts[^1];
        if (keyText.Length != 1 || !char.IsLetterOrDigit(keyText[0]))
        {
            throw new FormatException("快捷键主键需要使用字母或数字。");
        }

        var control = false;
        var alt = false;
        var shift = false;
        var windows = false;
        // Every part before the key must name a modifier. Aliases count as the same modifier, so
        // "Ctrl+Control+A" is rejected as a duplicate.
        foreach (var part in parts[..^1])
        {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                part.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                if (control)
                {
                    throw new FormatException("快捷键中不能重复使用同一个修饰键。");
                }

                control = true;
            }
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                if (alt)
                {
                    throw new FormatException("快捷键中不能重复使用同一个修饰键。");
                }

                alt = true;
            }
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                if (shift)
                {
                    throw new FormatException("快捷键中不能重复使用同一个修饰键。");
                }

                shift = true;
            }
            else if (part.Equals("Win", StringComparison.OrdinalIgnoreCase) ||
                     part.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            {
                if (windows)
                {
                    throw new FormatException("快捷键中不能重复使用同一个修饰键。");
                }

                windows = true;
            }
            else
            {
                throw new FormatException($"不认识这个快捷键修饰键：{part}。");
            }
        }

        if (!control && !alt && !shift && !windows)
        {
            throw new FormatException("全局快捷键需要至少一个修饰键。");
        }

        // Uppercasing the key makes "ctrl+a" and "Ctrl+A" compare equal under record equality.
        return new HotkeyGesture(control, alt, shift, windows, char.ToUpperInvariant(keyText[0]));
    }

    public override string ToString()
    {
        var parts = new List<string>(5);
        if (Windows)
        {
            parts.Add("Win");
        }
        if (Control)
        {
            parts.Add("Ctrl");
        }
        if (Alt)
        {
            parts.Add("Alt");
        }
        if (Shift)
        {
            parts.Add("Shift");
        }
        parts.Add(Key.ToString());
        return string.Join('+', parts);
    }
}

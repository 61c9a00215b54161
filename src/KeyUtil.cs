using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakTp;

internal static class KeyUtil
{
    private static readonly KeyCode[] CaptureCandidates = BuildCaptureCandidates();

    private static bool _useLegacy = true;

    internal static bool GetKeyDown(KeyCode key)
    {
        if (key == KeyCode.None) return false;
        // The legacy Input API throws InvalidOperationException when only the Input System is
        // enabled. The first such throw switches all three readers to Keyboard.current for the
        // rest of the session. Any other exception just reads as "not pressed".
        if (_useLegacy)
        {
            try { return Input.GetKeyDown(key); }
            catch (System.InvalidOperationException) { _useLegacy = false; }
            catch (System.Exception) { return false; }
        }
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return false;
        Key mapped = MapKey(key);
        return mapped != Key.None && keyboard[mapped].wasPressedThisFrame;
    }

    internal static bool GetKey(KeyCode key)
    {
        if (key == KeyCode.None) return false;
        if (_useLegacy)
        {
            try { return Input.GetKey(key); }
            catch (System.InvalidOperationException) { _useLegacy = false; }
            catch (System.Exception) { return false; }
        }
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return false;
        Key mapped = MapKey(key);
        return mapped != Key.None && keyboard[mapped].isPressed;
    }

    internal static bool AnyKeyDown()
    {
        if (_useLegacy)
        {
            try { return Input.anyKeyDown; }
            catch (System.InvalidOperationException) { _useLegacy = false; }
            catch (System.Exception) { return false; }
        }
        Keyboard keyboard = Keyboard.current;
        return keyboard != null && keyboard.anyKey.wasPressedThisFrame;
    }

    internal static bool TryCaptureKey(out KeyCode key)
    {
        key = KeyCode.None;
        for (int i = 0; i < CaptureCandidates.Length; i++)
        {
            KeyCode candidate = CaptureCandidates[i];
            // Escape sits in the candidate list but is never captured. Candidates are tried in
            // list order, so when several keys go down in one frame, function and navigation keys
            // win over digits, and digits over letters.
            if (candidate == KeyCode.Escape) continue;
            if (GetKeyDown(candidate))
            {
                key = candidate;
                return true;
            }
        }
        return false;
    }

    internal static bool IsBindable(KeyCode key)
    {
        if (key == KeyCode.None || key == KeyCode.Escape) return false;
        int value = (int)key;
        // Accepts only enum values from 1 through 322, after None and Escape are refused.
        return value > 0 && value < 323;
    }

    internal static string Describe(KeyCode key)
    {
        return key switch
        {
            KeyCode.Alpha0 => "0",
            KeyCode.Alpha1 => "1",
            KeyCode.Alpha2 => "2",
            KeyCode.Alpha3 => "3",
            KeyCode.Alpha4 => "4",
            KeyCode.Alpha5 => "5",
            KeyCode.Alpha6 => "6",
            KeyCode.Alpha7 => "7",
            KeyCode.Alpha8 => "8",
            KeyCode.Alpha9 => "9",
            _ => key.ToString()
        };
    }

    private static KeyCode[] BuildCaptureCandidates()
    {
        KeyCode[] fixedKeys =
        {
            KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6,
            KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12,
            KeyCode.Insert, KeyCode.Home, KeyCode.PageUp, KeyCode.Delete, KeyCode.End, KeyCode.PageDown,
            KeyCode.Print, KeyCode.ScrollLock, KeyCode.Pause,
            KeyCode.Tab, KeyCode.CapsLock, KeyCode.BackQuote,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftBracket, KeyCode.RightBracket, KeyCode.Backslash, KeyCode.Semicolon, KeyCode.Quote,
            KeyCode.Comma, KeyCode.Period, KeyCode.Slash, KeyCode.Minus, KeyCode.Equals,
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
            KeyCode.Escape
        };
        KeyCode[] digits =
        {
            KeyCode.Alpha0, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9
        };
        KeyCode[] letters = new KeyCode[26];
        // Relies on A through Z being consecutive KeyCode values.
        for (int i = 0; i < letters.Length; i++) letters[i] = KeyCode.A + i;

        KeyCode[] all = new KeyCode[fixedKeys.Length + digits.Length + letters.Length];
        System.Array.Copy(fixedKeys, 0, all, 0, fixedKeys.Length);
        System.Array.Copy(digits, 0, all, fixedKeys.Length, digits.Length);
        System.Array.Copy(letters, 0, all, fixedKeys.Length + digits.Length, letters.Length);
        return all;
    }

    private static Key MapKey(KeyCode code)
    {
        // Alpha0 is mapped on its own. Alpha1–Alpha9 are offsets from Digit1, while keypad digits
        // are offsets from Numpad0.
        if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9)
            return code == KeyCode.Alpha0 ? Key.Digit0 : Key.Digit1 + (code - KeyCode.Alpha1);
        if (code == KeyCode.Return) return Key.Enter;
        if (code == KeyCode.BackQuote) return Key.Backquote;
        if (code == KeyCode.Numlock) return Key.NumLock;
        if (code == KeyCode.Print) return Key.PrintScreen;
        if (code == KeyCode.LeftControl) return Key.LeftCtrl;
        if (code == KeyCode.RightControl) return Key.RightCtrl;
        if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9)
            return Key.Numpad0 + (code - KeyCode.Keypad0);
        if (code == KeyCode.KeypadPeriod) return Key.NumpadPeriod;
        if (code == KeyCode.KeypadDivide) return Key.NumpadDivide;
        if (code == KeyCode.KeypadMultiply) return Key.NumpadMultiply;
        if (code == KeyCode.KeypadMinus) return Key.NumpadMinus;
        if (code == KeyCode.KeypadPlus) return Key.NumpadPlus;
        if (code == KeyCode.KeypadEnter) return Key.NumpadEnter;
        if (code == KeyCode.KeypadEquals) return Key.NumpadEquals;
        // Anything not mapped above must share its name with a Key member, ignoring case.
        // Otherwise it becomes Key.None and reads as never pressed.
        if (System.Enum.TryParse(code.ToString(), true, out Key parsed)) return parsed;
        return Key.None;
    }
}

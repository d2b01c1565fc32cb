/*
 * Hosts a hidden message-only window. Its procedure turns WM_HOTKEY into the Hotkey event, passing
 * the id the hotkey was registered under, and turns WM_CLIPBOARDUPDATE into ClipboardChanged.
 * Hotkeys are registered against this window's handle and their ids are kept in a set so that
 * Dispose can unregister them. ListenClipboard switches clipboard notifications on and off, and
 * Dispose switches them off before it destroys the window.
 */
using System.Windows.Interop;

namespace Notchy.Core;

/// <summary>A message-only window that receives the global hotkey and clipboard changes.</summary>
public class MessageWindow : IDisposable
{
    const int WM_HOTKEY = 0x0312, WM_CLIPBOARDUPDATE = 0x031D;
    /// <summary>
    /// This flag is added to every registration, so holding the combination down does not fire
    /// WM_HOTKEY again on key repeat.
    /// </summary>
    const uint MOD_NOREPEAT = 0x4000;
    readonly HwndSource source;
    readonly HashSet<int> hotkeys = new();
    bool listening;

    public event Action<int>? Hotkey;
    public event Action? ClipboardChanged;

    public MessageWindow()
    {
        source = new HwndSource(new HwndSourceParameters("Notchy.Messages") { ParentWindow = Native.HWND_MESSAGE, WindowStyle = 0 });
        source.AddHook(WndProc);
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY) { Hotkey?.Invoke((int)wParam); handled = true; }
        else if (msg == WM_CLIPBOARDUPDATE) { ClipboardChanged?.Invoke(); handled = true; }
        return 0;
    }

    /// <summary>Replaces any earlier hotkey under this id. False when the spec can't be read or the key is taken.</summary>
    public bool RegisterHotkey(int id, string spec)
    {
        // The old registration is removed first, so when the new spec fails to parse or register,
        // nothing is left under that id.
        if (hotkeys.Remove(id)) Native.UnregisterHotKey(source.Handle, id);
        if (!HotkeySpec.TryParse(spec, out var mods, out var vk)) return false;
        if (!Native.RegisterHotKey(source.Handle, id, mods | MOD_NOREPEAT, vk)) return false;
        hotkeys.Add(id);
        return true;
    }

    public void ListenClipboard(bool on)
    {
        if (on == listening) return;
        if (on) listening = Native.AddClipboardFormatListener(source.Handle);
        else { Native.RemoveClipboardFormatListener(source.Handle); listening = false; }
    }

    public void Dispose()
    {
        foreach (var id in hotkeys) Native.UnregisterHotKey(source.Handle, id);
        hotkeys.Clear();
        ListenClipboard(false);
        source.Dispose();
    }
}

/*
 * Adds or removes the program's value under the current user's Run key, so Windows starts it at
 * sign-in; any registry failure is ignored.
 */
using Microsoft.Win32;

namespace Notchy.Core;

/// <summary>The program's entry under HKCU\Software\Microsoft\Windows\CurrentVersion\Run.</summary>
public static class Autostart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool enabled)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that a folder name containing spaces still reads as one
            // command.
            if (enabled) k.SetValue("Notchy", $"\"{Environment.ProcessPath}\"");
            else k.DeleteValue("Notchy", false);
        }
        catch { }
    }
}

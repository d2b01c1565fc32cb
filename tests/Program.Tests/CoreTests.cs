/*
 * Tests the shared settings file, hotkey spec parsing and display, and the spring used for
 * animation. Settings is static and backed by settings.json in Settings.Dir. Each settings test
 * therefore deletes that file when done, and most reload afterwards, so later tests do not inherit
 * its values.
 */
using Notchy.Core;
using Notchy.Notch;
using Xunit;

namespace Notchy.Tests;

public class SettingsTests
{
    static string FilePath => Path.Combine(Settings.Dir, "settings.json");

    [Fact]
    public void SaveThenLoadKeepsTheValuesAndRaisesChanged()
    {
        Settings.Load();
        int changed = 0;
        Action count = () => changed++;
        Settings.Changed += count;
        try
        {
            Settings.Current.Hotkey = "Ctrl+Shift+Space";
            Settings.Current.Modules = ["ai", "shelf"];
            Settings.Current.SyncLastSeq = 42;
            // Exactly one Changed event is expected across this save and the reload below.
            Settings.Save(immediate: true);
            // Overwriting after the save shows that Load replaces in-memory values with those from
            // the file.
            Settings.Current.Hotkey = "changed";
            Settings.Load();
            Assert.Equal(1, changed);
            Assert.Equal("Ctrl+Shift+Space", Settings.Current.Hotkey);
            Assert.Equal(["ai", "shelf"], Settings.Current.Modules);
            Assert.Equal(42, Settings.Current.SyncLastSeq);
        }
        finally { Settings.Changed -= count; File.Delete(FilePath); Settings.Load(); }
    }

    [Fact]
    public void ABrokenFileGivesDefaults()
    {
        File.WriteAllText(FilePath, "{ not json");
        Settings.Load();
        Assert.True(Settings.Current.FirstRun);
        Assert.Equal("Ctrl+Alt+N", Settings.Current.Hotkey);
        Assert.Equal(["shelf", "drop", "clipboard", "ai"], Settings.Current.Modules);
        Assert.Equal("", Settings.Current.ServerOverride);
        File.Delete(FilePath);
    }

    [Fact]
    public void ADeferredSaveIsWrittenShortlyAfter()
    {
        Settings.Load();
        Settings.Current.LastTab = "drop";
        Settings.Save();
        // A save without immediate is deferred, so the file must not exist yet.
        Assert.False(File.Exists(FilePath));
        // The wait gives the deferred write time to land.
        Thread.Sleep(1500);
        Assert.Contains("\"drop\"", File.ReadAllText(FilePath));
        File.Delete(FilePath);
        Settings.Load();
    }
}

public class HotkeyTests
{
    [Fact]
    public void AGoodSpecGivesModifiersAndKey()
    {
        Assert.True(HotkeySpec.TryParse("Ctrl+Alt+N", out var mods, out var vk));
        Assert.Equal(HotkeySpec.Control | HotkeySpec.Alt, mods);
        Assert.Equal((uint)'N', vk);
        // Names are matched without regard to case, and F12 maps to the Windows virtual-key code
        // 0x7B.
        Assert.True(HotkeySpec.TryParse("shift+win+f12", out mods, out vk));
        Assert.Equal(HotkeySpec.Shift | HotkeySpec.Win, mods);
        Assert.Equal(0x7Bu, vk);
        // The German name Strg parses to Control even while the language is English, and Space
        // maps to virtual-key 0x20.
        Assert.True(HotkeySpec.TryParse("Strg+Space", out mods, out vk));
        Assert.Equal((HotkeySpec.Control, 0x20u), (mods, vk));
    }

    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl+F25")]
    [InlineData("Ctrl+Banana")]
    public void ABadSpecIsRefused(string spec) => Assert.False(HotkeySpec.TryParse(spec, out _, out _));

    [Fact]
    public void GermanDisplayNamesTheModifiersInGerman()
    {
        Loc.Init("de");
        // Display also normalises case. The language is reset in finally so later tests see
        // English names.
        try { Assert.Equal("Strg+Umschalt+K", HotkeySpec.Display("ctrl+Shift+k")); }
        finally { Loc.Init("en"); }
        Assert.Equal("Ctrl+Alt+N", HotkeySpec.Display("Ctrl+Alt+N"));
    }
}

public class IslandTests
{
    [Fact]
    public void SpringSettlesOnItsTargetThenRests()
    {
        var s = new Spring(0, 190, 21) { Target = 1 };
        int frames = 0;
        while (s.Step(0.015)) Assert.True(++frames < 1000, "spring never settled");
        // Once settled, value and velocity must be exactly the target and zero, and a further Step
        // reports no motion.
        Assert.Equal(1, s.Value);
        Assert.Equal(0, s.Velocity);
        Assert.False(s.Step(0.015));
        Assert.InRange(frames, 20, 400);
    }
}

/*
 * Runs the app as a single instance: a later launch signals the running one through a named event
 * to show its settings window, then exits. The first instance loads settings, language, shelf and
 * clipboard stores. It wires a hidden message window's hotkey and clipboard events to the notch
 * manager and clipboard store, then starts the tray, providers, sync and updater. Static helpers
 * let other code run work on the UI thread, re-register the hotkey, switch clipboard listening,
 * rebuild for a new language and open settings. Quit disposes the tray and message window and
 * saves clipboard history before shutting down.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Notchy.Core;
using Notchy.Modules;
using Notchy.Notch;
using Notchy.UI;
namespace Notchy
{
    public partial class App : Application
    {
        /// <summary>
        /// Id given when registering the toggle hotkey; the Hotkey handler compares incoming ids
        /// with it, so both uses must agree.
        /// </summary>
        private const int HotkeyToggle = 1;
        private static Mutex mutex;
        private static EventWaitHandle showSignal;
        private static MessageWindow messages;
        private static Tray tray;
        private static SettingsWindow settingsWindow;
        private static NotchManager manager;
        protected override void OnStartup(StartupEventArgs e)
        {
            // The mutex is requested as owned; first is false when another process already holds
            // this name, which makes this launch the secondary one.
            mutex = new Mutex(true, "Notchy.SingleInstance.d7", out bool first);
            if (!first)
            {
                try
                {
                    // Passing -1 lets any process take the foreground, so the running instance can
                    // bring its settings window to the front when signaled.
                    AllowSetForegroundWindow(-1);
                    // If the running instance has not yet created this event, opening it throws
                    // and the catch below swallows it.
                    EventWaitHandle.OpenExisting("Notchy.ShowSettings.d7").Set();
                }
                catch { }
                Shutdown();
                return;
            }

            base.OnStartup(e);
            DispatcherUnhandledException += (s, ex) => { Log(ex.Exception); ex.Handled = true; };
            AppDomain.CurrentDomain.UnhandledException += (s, ex) => Log(ex.ExceptionObject as Exception);

            Settings.Load();
            if (Settings.Current.FirstRun) ApplyInstallerChoices();
            Loc.Init(Settings.Current.Language);
            ShelfStore.Load();
            ClipboardStore.Load();
            // On first run autostart is applied even when disabled; later runs only re-apply it
            // while it is enabled.
            if (Settings.Current.FirstRun || Settings.Current.Autostart)
                Autostart.Apply(Settings.Current.Autostart);

            messages = new MessageWindow();
            // manager is still null here and is created below, so a hotkey arriving before then is
            // ignored.
            messages.Hotkey += id => { if (id == HotkeyToggle) manager?.Toggle(); };
            messages.ClipboardChanged += () => ClipboardStore.Capture();
            ApplyClipboard();
            RegisterHotkeys();

            manager = new NotchManager();
            tray = new Tray();
            Providers.Start();
            Sync.Init();
            Updater.Start();
            // Deferred until the dispatcher is idle so the first provider refresh runs after
            // startup work is done.
            Dispatcher.BeginInvoke(new Action(() => Providers.Refresh()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Notchy.ShowSettings.d7");
            // The event is auto-reset, so each Set wakes this background thread once. It passes
            // ShowSettings to the UI thread because the window must be created there.
            new Thread(() => { while (true) { showSignal.WaitOne(); UI(() => ShowSettings()); } }) { IsBackground = true }.Start();

            if (Settings.Current.FirstRun)
            {
                // Cleared and saved so later launches skip installer choices and the first-run
                // autostart step.
                Settings.Current.FirstRun = false;
                Settings.Save(false);
                tray.Balloon("Notchy", Loc.T(
                    $"Notchy is running. Move the mouse to the top center of the screen or press {HotkeySpec.Display(Settings.Current.Hotkey)}.",
                    $"Notchy läuft. Fahr mit der Maus oben in die Bildschirmmitte oder drück {HotkeySpec.Display(Settings.Current.Hotkey)}."));
            }
        }
        private static void ApplyInstallerChoices()
        {
            try
            {
                // Only a DWORD (int) Autostart value overrides the setting; a missing key or value
                // of another type leaves it unchanged.
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\MelreRix\Notchy");
                var v = k?.GetValue("Autostart");
                if (v is int n) Settings.Current.Autostart = n != 0;
            }
            catch { }
        }

        public static void UI(Action a) => Current.Dispatcher.BeginInvoke(a);
        public static bool RegisterHotkeys() => messages.RegisterHotkey(HotkeyToggle, Settings.Current.Hotkey);
        public static void ApplyClipboard() => messages.ListenClipboard(Settings.Current.HistoryEnabled);
        public static void ApplyLanguage()
        {
            Loc.Init(Settings.Current.Language);
            manager?.Build();
            if (settingsWindow != null)
            {
                // The field is cleared before Close so that ShowSettings sees null and builds a
                // new window using the new language.
                var w = settingsWindow; settingsWindow = null; w.Close();
                ShowSettings("general");
            }
        }
        public static void ShowSettings(string tab = null)
        {
            if (settingsWindow == null)
            {
                settingsWindow = new SettingsWindow();
                settingsWindow.Closed += (_, __) => settingsWindow = null;
                settingsWindow.Show();
            }
            if (tab != null) settingsWindow.Show(tab);
            if (settingsWindow.WindowState == WindowState.Minimized) settingsWindow.WindowState = WindowState.Normal;
            // Setting Topmost and then clearing it raises the window above others without leaving
            // it pinned there.
            settingsWindow.Topmost = true;
            settingsWindow.Activate();
            Native.SetForegroundWindow(new WindowInteropHelper(settingsWindow).Handle);
            settingsWindow.Topmost = false;
        }
        public static void Quit()
        {
            try { tray?.Dispose(); } catch { }
            try { messages?.Dispose(); } catch { }
            ClipboardStore.Save();
            Current.Shutdown();
        }
        private static void Log(Exception ex)
        {
            try { File.AppendAllText(Path.Combine(Settings.Dir, "error.log"), $"{DateTime.Now} {ex}" + Environment.NewLine); } catch { }
        }
        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);
    }
}

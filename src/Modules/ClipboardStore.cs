using System.Collections.Specialized;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Notchy.Core;

namespace Notchy.Modules;

/// <summary>The clipboard history, captured here or synced from other devices, kept across restarts.</summary>
public static class ClipboardStore
{
    /// <summary>Unpinned entries past this count are dropped, oldest first.</summary>
    const int Cap = 200;
    static readonly string FilePath = Path.Combine(Settings.Dir, "clipboard.json");
    public static readonly string ImgDir = Directory.CreateDirectory(Path.Combine(Settings.Dir, "clipboard-images")).FullName;
    /// <summary>Newest first.</summary>
    public static readonly List<ClipEntry> Items = new();
    public static event Action? Updated;
    /// <summary>A new entry captured on this device (not one that came from sync).</summary>
    public static event Action<ClipEntry>? Captured;

    /// <summary>Formats by which password managers and other apps mark a clip as not for history.</summary>
    static readonly string[] Private = { "ExcludeClipboardContentFromMonitorProcessing", "Clipboard Viewer Ignore" };
    /// <summary>The clipboard's sequence number right after CopyBack, whose own change is not captured.</summary>
    static uint copiedBack;

    public static void Load()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<List<ClipEntry>>(File.ReadAllText(FilePath)) ?? [];
            Items.Clear();
            Items.AddRange(saved.Where(e => e.Kind != "image" || File.Exists(e.ImagePath)));
        }
        catch { }
        // Hooked up after loading, as ShelfStore does: every change is on disk at once, since
        // Windows ending the program at sign-out or shutdown never goes through App.Quit.
        Updated += Save;
    }

    public static void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Items)); } catch { }
    }

    /// <summary>Reads the clipboard after a change (UI thread): files, else text, else an image.</summary>
    public static void Capture()
    {
        try
        {
            if (Native.GetClipboardSequenceNumber() == copiedBack) return;
            var data = Clipboard.GetDataObject();
            if (data == null || Private.Any(data.GetDataPresent)) return;
            if (data.GetData("CanIncludeInClipboardHistory") is MemoryStream { Length: >= 4 } allowed && BitConverter.ToInt32(allowed.ToArray()) == 0) return;
            if (data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files) Record("files", null, files.ToList(), null);
            else if (data.GetData(DataFormats.UnicodeText) is string text && text.Trim().Length > 0) Record("text", text, null, null);
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } img)
            {
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(img));
                using var ms = new MemoryStream();
                png.Save(ms);
                Record("image", $"{img.PixelWidth}×{img.PixelHeight}", null, ms.ToArray());
            }
        }
        catch { }
    }

    /// <summary>
    /// A clip captured here. The same content copied again moves its entry to the top with the
    /// new time instead of adding a twin.
    /// </summary>
    internal static void Record(string kind, string? text, List<string>? files, byte[]? png)
    {
        var same = Items.FirstOrDefault(e => e.Kind == kind && e.Text == text && kind switch
        {
            "files" => e.Files != null && e.Files.SequenceEqual(files!, StringComparer.OrdinalIgnoreCase),
            "image" => File.Exists(e.ImagePath) && File.ReadAllBytes(e.ImagePath!).AsSpan().SequenceEqual(png),
            _ => true
        });
        if (same != null)
        {
            Items.Remove(same);
            same.Time = DateTime.Now;
            Items.Insert(0, same);
            Updated?.Invoke();
            return;
        }
        var entry = new ClipEntry { Kind = kind, Text = text, Files = files };
        Insert(entry, png);
        Captured?.Invoke(entry);
        Updated?.Invoke();
    }

    /// <summary>A clip from another device; an id that is already here is ignored.</summary>
    public static void AddRemote(string id, string kind, string? text, byte[]? png, string source, DateTime time)
    {
        if (Items.Any(e => e.Id == id)) return;
        Insert(new ClipEntry { Id = id, Kind = kind, Text = text, Source = source, Time = time }, png);
        Updated?.Invoke();
    }

    /// <summary>Places the entry by its time, writes its image, then applies the cap.</summary>
    static void Insert(ClipEntry entry, byte[]? png)
    {
        if (png != null)
        {
            entry.ImageFile = Guid.NewGuid().ToString("N") + ".png";
            File.WriteAllBytes(entry.ImagePath!, png);
        }
        var at = Items.FindIndex(e => e.Time <= entry.Time);
        Items.Insert(at < 0 ? Items.Count : at, entry);
        foreach (var old in Items.Where(e => !e.Pinned).OrderByDescending(e => e.Time).Skip(Cap).ToList()) Drop(old, true);
    }

    public static void TogglePin(ClipEntry entry)
    {
        entry.Pinned = !entry.Pinned;
        Updated?.Invoke();
    }

    /// <summary>Removes the entry; deleteImage also deletes its image file.</summary>
    public static void Remove(ClipEntry entry, bool deleteImage)
    {
        Drop(entry, deleteImage);
        Updated?.Invoke();
    }

    public static void ClearUnpinned()
    {
        foreach (var e in Items.Where(e => !e.Pinned).ToList()) Drop(e, true);
        Updated?.Invoke();
    }

    static void Drop(ClipEntry entry, bool deleteImage)
    {
        Items.Remove(entry);
        if (deleteImage && entry.ImagePath is { } p) try { File.Delete(p); } catch { }
    }

    /// <summary>Puts the entry back on the clipboard; false when that failed or none of its files exist.</summary>
    public static bool CopyBack(ClipEntry entry)
    {
        try
        {
            if (entry.Kind == "image")
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(entry.ImagePath!);
                bmp.EndInit();
                Clipboard.SetImage(bmp);
            }
            else if (entry.Kind == "files")
            {
                var list = new StringCollection();
                list.AddRange((entry.Files ?? []).Where(f => File.Exists(f) || Directory.Exists(f)).ToArray());
                if (list.Count == 0) return false;
                Clipboard.SetFileDropList(list);
            }
            else Clipboard.SetText(entry.Text ?? "");
            copiedBack = Native.GetClipboardSequenceNumber();
            return true;
        }
        catch { return false; }
    }
}

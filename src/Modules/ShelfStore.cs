/*
 * Holds the file lists behind the shelf and drop views. The shelf is saved as a JSON array of
 * paths. Load restores it and only then subscribes Save, so restoring does not rewrite the file,
 * while every later change rewrites it whole. The drop list is never saved.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Notchy.Core;

namespace Notchy.Modules;

public class FileItem {
  public string Path { get; set; } = "";
  /// <summary>
  /// A trailing backslash is trimmed so a folder path still yields its name; a drive root such as
  /// "C:\" trims to "C:", whose file name is empty, so the whole path is shown.
  /// </summary>
  public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\')) is { Length: > 0 } n ? n : Path;
  public bool Exists => File.Exists(Path) || Directory.Exists(Path);
  public System.Windows.Media.ImageSource? Icon => FileIcons.For(Path);
}

/// <summary>Persistent "hold onto this" shelf, survives restarts.</summary>
public static class ShelfStore {
  static readonly string FilePath = System.IO.Path.Combine(Settings.Dir, "shelf.json");
  public static readonly ObservableCollection<FileItem> Items = [];

  public static void Load() {
    try {
      if (File.Exists(FilePath)) {
        foreach (var p in JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(File.ReadAllText(FilePath)) ?? []) {
          // Paths that vanished since the last save are dropped; read or parse errors are
          // swallowed.
          if (File.Exists(p) || Directory.Exists(p)) Items.Add(new FileItem { Path = p });
        }
      }
    } catch { }
    Items.CollectionChanged += (_, _) => Save();
  }

  static void Save() {
    try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Items.Select(i => i.Path).ToList())); } catch { }
  }

  public static void Add(System.Collections.Generic.IEnumerable<string> paths) {
    foreach (var p in paths)
      if (!Items.Any(i => string.Equals(i.Path, p, StringComparison.OrdinalIgnoreCase)))
        Items.Add(new FileItem { Path = p });
  }
}

/// <summary>Files handed over to the Drop actions.</summary>
public static class DropStore {
  public static readonly ObservableCollection<FileItem> Items = [];

  /// <summary>
  /// Replaces the whole list without removing duplicates.
  /// </summary>
  public static void Set(System.Collections.Generic.IEnumerable<string> paths) {
    Items.Clear();
    foreach (var p in paths) Items.Add(new FileItem { Path = p });
  }
}

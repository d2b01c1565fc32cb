using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Notchy.Core;

namespace Notchy.Modules;

public static class FileIcons {
  /// <summary>
  /// Entries are never removed, so the cache grows by one per distinct kind and size.
  /// </summary>
  static readonly Dictionary<string, ImageSource> Cache = [];

  public static ImageSource For(string path, bool large = true) {
    // All folders share one icon, so key by kind rather than by path. Executables, shortcuts
    // and icon files carry their own icon and are keyed by path; everything else by extension.
    var kind = Directory.Exists(path) ? "<dir>"
      : Path.GetExtension(path).ToLowerInvariant() is ".exe" or ".lnk" or ".ico" ? path
      : Path.GetExtension(path).ToLowerInvariant();
    // Keys look like "L.txt" or "S<dir>", so large and small icons are cached separately.
    var key = (large ? "L" : "S") + kind;
    if (Cache.TryGetValue(key, out var cached)) return cached;

    ImageSource? img = null;
    try {
      var info = new Native.SHFILEINFO();
      uint flags = Native.SHGFI_ICON | (large ? Native.SHGFI_LARGEICON : Native.SHGFI_SMALLICON);
      Native.SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), flags);
      if (info.hIcon != System.IntPtr.Zero) {
        img = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Freezing makes the bitmap read-only and usable across threads. The icon handle is
        // released once it has been converted.
        img.Freeze();
        Native.DestroyIcon(info.hIcon);
      }
    } catch { }
    // Failed lookups are cached as null too, so they aren't retried.
    Cache[key] = img;
    return img;
  }
}

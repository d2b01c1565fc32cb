/*
 * Models one clipboard history entry; Kind decides whether Text, Files or ImageFile holds the
 * content, and the JsonIgnore members are computed on read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Notchy.Modules;

public class ClipEntry {
  public string Id { get; set; } = Guid.NewGuid().ToString("N");
  public string Kind { get; set; } = "text"; // text | image | files
  public string? Text { get; set; }
  public List<string>? Files { get; set; }
  public string? ImageFile { get; set; } // file name inside ClipboardStore.ImgDir
  public bool Pinned { get; set; }
  public string? Source { get; set; }
  public DateTime Time { get; set; } = DateTime.Now;

  /// <summary>
  /// Any Kind besides image or files is shown as text, with carriage returns removed, trimmed, and
  /// cut to 400 characters plus an ellipsis.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public string Preview => Kind switch {
    "image" => Core.Loc.T("Image", "Bild"),
    "files" => string.Join(", ", (Files ?? []).Select(System.IO.Path.GetFileName)),
    _ => (Text ?? "").Replace("\r", "").Trim() is { Length: > 400 } t ? t[..400] + "…" : (Text ?? "").Replace("\r", "").Trim()
  };

  /// <summary>
  /// Null when the entry has no stored image file.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public string? ImagePath => ImageFile == null ? null : System.IO.Path.Combine(ClipboardStore.ImgDir, ImageFile);
}

/*
 * Carries out the file actions of the drop panel: opening, revealing in Explorer, clipboard
 * copies, moving or copying into a picked folder, zipping and the Windows share sheet. Open,
 * Reveal and both clipboard helpers swallow every exception, so a failure has no visible effect.
 * Transfer skips items that fail and returns only the targets it finished. Unique gives both
 * Transfer and Zip a free name instead of overwriting. Share goes through the WinRT
 * DataTransferManager via COM interop, registers one DataRequested handler per window handle, and
 * that handler reads the static pendingShare list, which each Share call overwrites first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using Notchy.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT;

namespace Notchy.Modules;

/// <summary>File helpers for the Drop: open, reveal, clipboard, zip, share.</summary>
public static class FileOps
{
    public static void Open(string path)
    {
        // UseShellExecute lets the shell open the path with its associated application or folder
        // view.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    public static void Reveal(string path)
    {
        // Explorer's /select switch opens the containing folder with the item highlighted; the
        // quotes keep paths with spaces intact.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
        catch { }
    }

    public static void CopyPaths(IEnumerable<string> paths)
    {
        // One path per line.
        try { System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, paths)); } catch { }
    }

    /// <summary>Put the actual files on the clipboard (CF_HDROP) so Ctrl+V pastes them into Explorer.</summary>
    public static void CopyFiles(IEnumerable<string> paths)
    {
        try
        {
            // SetFileDropList takes a StringCollection, so the paths are copied into one.
            var list = new StringCollection();
            list.AddRange(paths.ToArray());
            System.Windows.Clipboard.SetFileDropList(list);
        }
        catch { }
    }

    /// <summary>Pick a destination folder with the Vista-style folder dialog.</summary>
    public static string? PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title };
        // ShowDialog returns a nullable bool; only true yields the folder, and cancel or close
        // returns null.
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <summary>Move or copy paths into a folder. Returns the new locations.</summary>
    public static List<string> Transfer(IEnumerable<string> paths, string folder, bool move)
    {
        var done = new List<string>();
        foreach (var src in paths)
        {
            try
            {
                // Trimming a trailing backslash lets a folder path still give its name:
                // "C:\a\Photos\" yields "Photos".
                var name = System.IO.Path.GetFileName(src.TrimEnd('\\'));
                var target = Unique(System.IO.Path.Combine(folder, name));
                if (Directory.Exists(src))
                {
                    // Directory.Move cannot cross drives, so a folder moved to another drive is
                    // copied and then deleted.
                    var sameDrive = string.Equals(System.IO.Path.GetPathRoot(src), System.IO.Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase);
                    // Within one drive the folder is moved directly; across drives it is copied,
                    // then deleted.
                    if (move && sameDrive) Directory.Move(src, target);
                    else
                    {
                        CopyDir(src, target);
                        // The source is deleted only after the whole copy finished; if CopyDir
                        // throws, the source stays and the item is left out of the result.
                        if (move) Directory.Delete(src, true);
                    }
                }
                else if (move) File.Move(src, target);
                else File.Copy(src, target);
                // Reached only on success, so a failing item is silently skipped by the catch
                // below.
                done.Add(target);
            }
            catch { }
        }
        return done;
    }

    /// <summary>
    /// Recursive: copies the files at each level, then descends into each subfolder; File.Copy
    /// without overwrite throws if a name already exists.
    /// </summary>
    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src)) File.Copy(f, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(src)) CopyDir(d, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(d)));
    }

    private static string Unique(string path)
    {
        // If "report.pdf" is taken, it tries "report (2).pdf", "report (3).pdf" and so on until
        // neither a file nor a folder has that name.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = System.IO.Path.GetDirectoryName(path)!;
        var stem = System.IO.Path.GetFileNameWithoutExtension(path);
        var ext = System.IO.Path.GetExtension(path);
        for (var i = 2; ; i++)
        {
            var candidate = System.IO.Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>Zip files/folders into one archive next to the first item. Returns the zip path.</summary>
    public static string? Zip(IList<string> paths)
    {
        if (paths.Count == 0) return null;
        var first = paths[0];
        // The archive is written next to the first item, in its parent folder.
        var parent = System.IO.Path.GetDirectoryName(first.TrimEnd('\\'))!;
        // One item names the archive after it, "notes.txt" giving "notes.zip"; several items use
        // the localized "Archive".
        var name = paths.Count == 1
            ? System.IO.Path.GetFileNameWithoutExtension(first.TrimEnd('\\'))
            : Loc.T("Archive", "Archiv");
        var zipPath = Unique(System.IO.Path.Combine(parent, name + ".zip"));

        // The using declaration disposes the archive when the method returns, which finishes
        // writing the zip.
        using var archive = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);
        foreach (var src in paths)
        {
            if (Directory.Exists(src))
            {
                // Entries are relative to the folder's parent, so "C:\x\Photos\a.jpg" becomes
                // "Photos\a.jpg"; only files are enumerated, so empty subfolders get no entries.
                var baseDir = System.IO.Path.GetDirectoryName(src.TrimEnd('\\'))!;
                foreach (var file in Directory.EnumerateFiles(src, "*", System.IO.SearchOption.AllDirectories))
                {
                    archive.CreateEntryFromFile(file, System.IO.Path.GetRelativePath(baseDir, file));
                }
            }
            else if (File.Exists(src))
            {
                // Single files go to the archive root by name; paths that are neither file nor
                // folder are skipped.
                archive.CreateEntryFromFile(src, System.IO.Path.GetFileName(src));
            }
        }
        return zipPath;
    }

    /// <summary>Open the native Windows share sheet for the given paths (needs the panel's window handle).</summary>
    public static bool Share(nint hwnd, IList<string> paths)
    {
        try
        {
            // Set before the sheet opens because the registered handler reads this list, not the
            // paths argument.
            pendingShare = paths.ToList();
            var interop = DataTransferManager.As<IDataTransferManagerInterop>();
            // One handler per window; without this check each share would add another handler.
            if (!Registered.Contains(hwnd))
            {
                var iid = DtmIid;
                // GetForWindow returns a raw interface pointer for the requested IID, which
                // FromAbi wraps as a projected DataTransferManager.
                var mgr = MarshalInterface<DataTransferManager>.FromAbi(interop.GetForWindow(hwnd, ref iid));
                mgr.DataRequested += async (s, e) =>
                {
                    // The handler awaits file lookups, so a deferral keeps the request open;
                    // finally always completes it.
                    var deferral = e.Request.GetDeferral();
                    try
                    {
                        var items = new List<IStorageItem>();
                        foreach (var p in pendingShare)
                        {
                            try
                            {
                                // Paths that cannot be resolved as a storage item are left out
                                // rather than failing the share.
                                if (Directory.Exists(p)) items.Add(await StorageFolder.GetFolderFromPathAsync(p));
                                else items.Add(await StorageFile.GetFileFromPathAsync(p));
                            }
                            catch { }
                        }
                        // One item is titled by its file name, several by count, e.g. "3 files".
                        e.Request.Data.Properties.Title = pendingShare.Count == 1
                            ? System.IO.Path.GetFileName(pendingShare[0])
                            : $"{pendingShare.Count} {Loc.T("files", "Dateien")}";
                        e.Request.Data.Properties.Description = "Notchy";
                        e.Request.Data.SetStorageItems(items);
                    }
                    catch { }
                    finally { deferral.Complete(); }
                };
                Registered.Add(hwnd);
            }
            interop.ShowShareUIForWindow(hwnd);
            return true;
        }
        catch { return false; }
    }

    private static List<string> pendingShare = new();

    /// <summary>IID of Windows.ApplicationModel.DataTransfer.DataTransferManager.</summary>
    private static readonly Guid DtmIid = new(0xa5caee9b, 0x8708, 0x49d1, 0x8d, 0x36, 0x67, 0xd2, 0x5a, 0x8d, 0xa0, 0x0c);

    /// <summary>
    /// COM interop interface of DataTransferManager; its methods must stay in this order to match
    /// the native vtable.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    private interface IDataTransferManagerInterop
    {
        IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(IntPtr appWindow);
    }

    /// <summary>
    /// Window handles that already have a DataRequested handler attached.
    /// </summary>
    private static readonly HashSet<nint> Registered = new();
}

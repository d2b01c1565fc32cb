/*
 * Exercises the shelf store and the file operations on real temporary folders: the shelf test adds
 * paths and reloads the saved file as a restart would, and the drop tests copy, move and zip into
 * folders that already hold clashing names.
 */
using System.IO.Compression;
using Notchy.Core;
using Notchy.Modules;
using Xunit;

namespace Notchy.Tests;

public class ShelfTests
{
    [Fact]
    public void AddSkipsKnownPathsAndLoadBringsBackWhatStillExists()
    {
        var dir = Setup.NewDir();
        string kept = Path.Combine(dir, "kept.txt"), gone = Path.Combine(dir, "gone.txt"), folder = Path.Combine(dir, "folder");
        File.WriteAllText(kept, "k"); File.WriteAllText(gone, "g"); Directory.CreateDirectory(folder);
        ShelfStore.Load();
        ShelfStore.Items.Clear();
        // The upper-cased copy of kept is dropped, so known paths match without regard to case.
        ShelfStore.Add([kept, kept.ToUpperInvariant(), folder, gone]);
        Assert.Equal([kept, folder, gone], ShelfStore.Items.Select(i => i.Path));

        // A restart: the file the shelf wrote stays, the list in memory starts empty.
        var file = Path.Combine(Settings.Dir, "shelf.json");
        var saved = File.ReadAllText(file);
        File.Delete(gone);
        ShelfStore.Items.Clear();
        // Putting back the text Add saved makes Load read that list, as it would after a restart.
        File.WriteAllText(file, saved);
        ShelfStore.Load();
        // gone was deleted first, so Load leaves it out.
        Assert.Equal([kept, folder], ShelfStore.Items.Select(i => i.Path));
        // The store is static, so it is emptied for later tests.
        ShelfStore.Items.Clear();
    }
}

public class DropTests
{
    [Fact]
    public void TransferCopiesAndMovesWithUniqueNamesAndLeavesOutFailures()
    {
        var src = Setup.NewDir();
        var dst = Setup.NewDir();
        var file = Path.Combine(src, "report.txt");
        var folder = Path.Combine(src, "pics");
        File.WriteAllText(file, "r");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "a.jpg"), "a");
        File.WriteAllText(Path.Combine(dst, "report.txt"), "taken");

        var copied = FileOps.Transfer([file, folder, Path.Combine(src, "missing.txt")], dst, move: false);
        // The clash takes the suffix (2), and missing.txt is left out of the result rather than
        // failing the call.
        Assert.Equal([Path.Combine(dst, "report (2).txt"), Path.Combine(dst, "pics")], copied);
        Assert.Equal("r", File.ReadAllText(copied[0]));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "pics", "sub", "a.jpg")));
        Assert.True(File.Exists(file));

        var moved = FileOps.Transfer([file, folder], dst, move: true);
        // report.txt and report (2).txt are both taken, so the move picks (3); pics exists from
        // the copy, so the folder becomes pics (2).
        Assert.Equal([Path.Combine(dst, "report (3).txt"), Path.Combine(dst, "pics (2)")], moved);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
        Assert.True(File.Exists(Path.Combine(dst, "pics (2)", "sub", "a.jpg")));
    }

    [Fact]
    public void ZipNamesOneItemAfterItselfAndSeveralArchive()
    {
        var dir = Setup.NewDir();
        var data = Path.Combine(dir, "data.csv");
        var folder = Path.Combine(dir, "pics");
        File.WriteAllText(data, "1,2");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "a.jpg"), "a");

        // A single item zips to its own name with .zip in place of its extension.
        Assert.Equal(Path.Combine(dir, "data.zip"), FileOps.Zip([data]));
        var zip = FileOps.Zip([data, folder]);
        Assert.Equal(Path.Combine(dir, "Archive.zip"), zip);
        using var archive = ZipFile.OpenRead(zip!);
        // Slashes are normalised so the check holds whatever separator the entries use.
        Assert.Equal(["data.csv", "pics/sub/a.jpg"], archive.Entries.Select(e => e.FullName.Replace('\\', '/')).Order());
        Assert.Equal(Path.Combine(dir, "Archive (2).zip"), FileOps.Zip([data, folder]));
    }
}

/*
 * Tests the static clipboard history. xUnit builds a new instance for each test, so the
 * constructor empties Items before every test. Entries come in through AddRemote for clips from
 * another device and Record for local copies. The assertions then check order, duplicate handling,
 * pinning, the cap, image files on disk and reloading from disk. The Updated and Captured events
 * are static, so handlers are detached in finally blocks to keep one test's counters out of
 * another's.
 */
using Notchy.Modules;
using Xunit;

namespace Notchy.Tests;

public class ClipboardTests
{
    /// <summary>
    /// Only the bytes matter here: tests compare them with the image file the store writes.
    /// </summary>
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    public ClipboardTests()
    {
        ClipboardStore.Items.Clear();
    }

    [Fact]
    public void ARemoteClipIsAddedOncePerIdWithItsImageAndSource()
    {
        int updates = 0, captured = 0;
        Action u = () => updates++;
        Action<ClipEntry> c = _ => captured++;
        ClipboardStore.Updated += u; ClipboardStore.Captured += c;
        try
        {
            var t = DateTime.Now.AddMinutes(-5);
            ClipboardStore.AddRemote("r1", "image", "2×2", Png, "Mac", t);
            // The same id again must change nothing. One entry, one Updated event and no Captured
            // event are expected, so a remote clip never counts as a local capture.
            ClipboardStore.AddRemote("r1", "image", "2×2", Png, "Mac", t);
            var e = Assert.Single(ClipboardStore.Items);
            Assert.Equal(("r1", "Mac", t), (e.Id, e.Source, e.Time));
            // ImagePath must name a file holding exactly the bytes that were passed in.
            Assert.Equal(Png, File.ReadAllBytes(e.ImagePath!));
            Assert.Equal((1, 0), (updates, captured));
        }
        finally { ClipboardStore.Updated -= u; ClipboardStore.Captured -= c; }
    }

    [Fact]
    public void CopyingTheSameTextAgainMovesItsEntryToTheTop()
    {
        var pushed = new List<ClipEntry>();
        Action<ClipEntry> c = pushed.Add;
        ClipboardStore.Captured += c;
        try
        {
            ClipboardStore.Record("text", "hello", null, null);
            var first = ClipboardStore.Items[0];
            // Backdating by an hour lets the time check below prove that the repeat copy refreshed
            // the time.
            first.Time = DateTime.Now.AddHours(-1);
            ClipboardStore.Record("files", null, ["/a/x.txt"], null);
            ClipboardStore.Record("text", "hello", null, null);
            // Newest comes first. The files entry has null Text, and the repeated "hello" is moved
            // up rather than added again.
            Assert.Equal(["hello", null], ClipboardStore.Items.Select(e => e.Text));
            Assert.Same(first, ClipboardStore.Items[0]);
            Assert.True(DateTime.Now - first.Time < TimeSpan.FromMinutes(1));
            // Three Record calls but two Captured events: the repeat of an existing text raises
            // none.
            Assert.Equal(2, pushed.Count);
        }
        finally { ClipboardStore.Captured -= c; }
    }

    [Fact]
    public void PinRemoveAndClearKeepWhatTheyShouldAndDeleteDroppedImages()
    {
        var now = DateTime.Now;
        ClipboardStore.AddRemote("a", "image", "1×1", Png, "PC", now.AddMinutes(-3));
        ClipboardStore.AddRemote("b", "image", "1×1", Png, "PC", now.AddMinutes(-2));
        ClipboardStore.AddRemote("c", "text", "keep me", null, "PC", now.AddMinutes(-1));
        ClipboardStore.AddRemote("d", "image", "1×1", Png, "PC", now);
        // Items are newest first, so the order is d, c, b, a, and only a and c get pinned.
        var (a, b, c, d) = (Get("a"), Get("b"), Get("c"), Get("d"));
        ClipboardStore.TogglePin(a);
        ClipboardStore.TogglePin(c);

        ClipboardStore.Remove(d, true);
        Assert.False(File.Exists(d.ImagePath));
        ClipboardStore.ClearUnpinned();
        // ClearUnpinned drops b and keeps the pinned entries in newest-first order, c before a.
        Assert.Equal(["c", "a"], ClipboardStore.Items.Select(e => e.Id));
        Assert.False(File.Exists(b.ImagePath));
        Assert.True(File.Exists(a.ImagePath));
        ClipboardStore.TogglePin(a);
        Assert.False(a.Pinned);
    }

    [Fact]
    public void TheCapDropsTheOldestUnpinnedEntriesWithTheirImages()
    {
        var start = DateTime.Now.AddDays(-1);
        ClipboardStore.AddRemote("pinned", "text", "p", null, "PC", start.AddMinutes(-1));
        ClipboardStore.TogglePin(Get("pinned"));
        ClipboardStore.AddRemote("oldest", "image", "1×1", Png, "PC", start);
        var oldest = Get("oldest");
        for (int i = 1; i <= 202; i++) ClipboardStore.AddRemote("n" + i, "text", "t" + i, null, "PC", start.AddMinutes(i));

        // 204 entries go in and 201 remain. The three dropped are the oldest unpinned ones, while
        // the pinned entry stays although it is the oldest of all.
        Assert.Equal(201, ClipboardStore.Items.Count);
        Assert.DoesNotContain(ClipboardStore.Items, e => e.Id is "oldest" or "n1" or "n2");
        Assert.Contains(ClipboardStore.Items, e => e.Id == "pinned");
        Assert.Equal("n202", ClipboardStore.Items[0].Id);
        Assert.False(File.Exists(oldest.ImagePath));
    }

    [Fact]
    public void EveryChangeIsOnDiskWithoutSaveAndLoadSkipsEntriesWhoseImageIsGone()
    {
        ClipboardStore.Load();
        ClipboardStore.Items.Clear();
        ClipboardStore.AddRemote("img", "image", "1×1", Png, "Mac", DateTime.Now.AddMinutes(-3));
        ClipboardStore.AddRemote("lost", "image", "1×1", Png, "Mac", DateTime.Now.AddMinutes(-2));
        ClipboardStore.AddRemote("gone", "text", "x", null, "Mac", DateTime.Now.AddMinutes(-1));
        ClipboardStore.Record("files", null, ["/a/x.txt", "/a/y"], null);
        ClipboardStore.Remove(Get("gone"), true);
        ClipboardStore.TogglePin(Get("img"));
        // File lists are joined with "|" because tuple equality compares arrays by reference, not
        // by contents. "lost" is left out, since its image is deleted below and Load must skip it.
        var before = ClipboardStore.Items.Where(e => e.Id != "lost")
            .Select(e => (e.Id, e.Kind, e.Text, Files: string.Join("|", e.Files ?? []), e.Source, e.Pinned, e.Time, e.ImageFile)).ToList();
        File.Delete(Get("lost").ImagePath!);
        ClipboardStore.Items.Clear();
        // No Save is called, so this reload shows that every change above was already written to
        // disk.
        ClipboardStore.Load();
        Assert.Equal(before, ClipboardStore.Items
            .Select(e => (e.Id, e.Kind, e.Text, Files: string.Join("|", e.Files ?? []), e.Source, e.Pinned, e.Time, e.ImageFile)));
    }

    [Fact]
    public void PreviewCutsTextPast400Characters()
    {
        Assert.Equal(new string('x', 400) + "…", new ClipEntry { Text = new string('x', 401) }.Preview);
        // Surrounding whitespace is trimmed before the 400-character limit applies, so this text
        // shows no ellipsis.
        Assert.Equal(new string('x', 400), new ClipEntry { Text = " " + new string('x', 400) + "\r\n" }.Preview);
    }

    /// <summary>
    /// Single throws on a missing or duplicated id, so each lookup also checks that ids are unique.
    /// </summary>
    static ClipEntry Get(string id) => ClipboardStore.Items.Single(e => e.Id == id);
}

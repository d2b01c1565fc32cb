using System.Runtime.CompilerServices;
using Notchy.Core;
using Xunit;

// The stores and settings are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Notchy.Tests;

static class Setup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "notchy-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Points Settings.Dir at a temp folder before anything reads it.</summary>
    [ModuleInitializer]
    internal static void Init() => Settings.Dir = Root;

    public static string NewDir()
    {
        var d = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

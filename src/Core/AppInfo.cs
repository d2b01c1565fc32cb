using System;

namespace Notchy.Core;

/// <summary>Single source of truth for the app version (from the assembly version).</summary>
public static class AppInfo
{
    public static string Version
        => typeof(App).Assembly.GetName().Version!.ToString(3);
}

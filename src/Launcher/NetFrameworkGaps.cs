// What the Polyfill package does not give net48: the few newer framework members this launcher
// calls, written plainly for .NET Framework 4.8 (and Mono).
using System.Net.Http;

namespace OfflineDaoc.Launcher;

internal static class NetFrameworkGaps
{
    extension(Path)
    {
        /// <summary>.NET Core's two-argument GetFullPath: a relative path resolves against basePath.</summary>
        public static string GetFullPath(string path, string basePath) =>
            Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(basePath, path));
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The .NET Framework dialog has no title of its own to set; the description is shown inside it.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}

/// <summary>The .NET Framework's own handler does what the newer sockets handler does for the launcher.</summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
}

/// <summary>On .NET 6+ this class is generated; on net48 it is written out.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

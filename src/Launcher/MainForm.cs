namespace OfflineDaoc.Launcher;

/// <summary>The launcher's main window.</summary>
internal sealed class MainForm : Form
{
    public MainForm()
    {
        throw new NotImplementedException("Issue 3: the main window.");
    }

    /// <summary>
    /// The folder this installation's server lives in. The launcher lives in &lt;game&gt;/runtime,
    /// which is its own server root; a copy in &lt;game&gt;/new-client/runtime uses &lt;game&gt;/runtime.
    /// </summary>
    public static string ServerRootFor(string folder)
    {
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return IsNewClientFolder(full) ? Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(full)!)!, "runtime") : full;
    }

    /// <summary>Whether the folder is &lt;game&gt;/new-client/runtime.</summary>
    public static bool IsNewClientFolder(string folder)
    {
        string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(full), "runtime", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(full)), "new-client", StringComparison.OrdinalIgnoreCase);
    }
}

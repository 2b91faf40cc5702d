/*
 * Checks that MainForm takes the runtime folder as the server root when the launcher runs from
 * runtime itself or from new-client/runtime, and that only the second counts as the new-client
 * folder.
 */
using OfflineDaoc.Launcher;

namespace OfflineDaoc.Launcher.Tests;

public class LayoutTests
{
    [Fact]
    public void ServerRootIsTheRuntimeFolderForBothLauncherCopies()
    {
        string game = Path.Combine(Path.GetTempPath(), "game");
        string runtime = Path.Combine(game, "runtime");
        string newClient = Path.Combine(game, "new-client", "runtime") + Path.DirectorySeparatorChar;

        Assert.Equal(runtime, MainForm.ServerRootFor(runtime + Path.DirectorySeparatorChar));
        Assert.False(MainForm.IsNewClientFolder(runtime));
        Assert.Equal(runtime, MainForm.ServerRootFor(newClient));
        Assert.True(MainForm.IsNewClientFolder(newClient));
    }
}

namespace OfflineDaoc.Launcher;

/// <summary>The Living Server settings of the world database.</summary>
internal sealed class LivingServerForm : Form
{
    public LivingServerForm(string runtime, Func<bool> serverRunning)
    {
        throw new NotImplementedException("Issue 4: the Living Server page.");
    }
}

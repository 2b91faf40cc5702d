namespace OfflineDaoc.Launcher;

/// <summary>The Join Friend window.</summary>
internal sealed class JoinFriendForm : Form
{
    public JoinFriendForm(string root, ModernClientProfile? profile)
    {
        throw new NotImplementedException("Issue 5: the Join Friend window.");
    }
}

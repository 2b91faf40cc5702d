namespace VELTALOR.GS;

public sealed record RealmEventRecord(string Name, string Realm, string Outcome, string StartedUtc);

/// <summary>The realm-event record file the game server writes.</summary>
public static class RealmEventRecordStore
{
    public static (List<RealmEventRecord>, int) Read(string path, string name, string realm, string outcome, string started, int skip, int take) =>
        throw new NotImplementedException("Issue 9: realm events.");
}

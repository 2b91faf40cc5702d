using System.Globalization;

namespace VELTALOR.GS;

// The realm-event record file holds one record per line, UTF-8, its four fields in this order,
// separated by a tab:
//
//     Name<TAB>Realm<TAB>Outcome<TAB>StartedUtc
//     Relic raid on Bledmeer<TAB>Midgard<TAB>Victory<TAB>2025-03-01T18:30:00Z
//
// StartedUtc is an ISO 8601 time in UTC. The game server appends a line when an event begins;
// fields hold no tabs or line breaks. A line without exactly four fields, with an empty name or
// with a start time that doesn't read as a time is skipped.

public sealed record RealmEventRecord(string Name, string Realm, string Outcome, string StartedUtc);

/// <summary>The realm-event record file the game server writes.</summary>
public static class RealmEventRecordStore
{
    /// <summary>
    /// Reads the records newest first and returns the page after <paramref name="skip"/>, at most
    /// <paramref name="take"/> long, with the number of records that match. An empty filter
    /// matches any record; otherwise <paramref name="name"/> matches a part of the name,
    /// <paramref name="realm"/> and <paramref name="outcome"/> the whole field, all ignoring
    /// case, and <paramref name="startedUtc"/> the start of StartedUtc ("2025-03" is that month).
    /// </summary>
    public static (List<RealmEventRecord>, int) Read(string path, string name, string realm, string outcome, string startedUtc, int skip, int take)
    {
        var records = new List<(RealmEventRecord Record, DateTime Started)>();
        // The game server may hold the file open while it appends.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                var f = line.Split('\t');
                if (f.Length != 4 || f[0].Trim().Length == 0
                    || !DateTime.TryParse(f[3], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var started))
                    continue;
                records.Add((new RealmEventRecord(f[0], f[1], f[2], f[3]), started));
            }
        }
        // Later lines come first among records with the same start time.
        records.Reverse();
        var matching = records
            .Where(r => name.Length == 0 || r.Record.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
            .Where(r => realm.Length == 0 || r.Record.Realm.Equals(realm, StringComparison.OrdinalIgnoreCase))
            .Where(r => outcome.Length == 0 || r.Record.Outcome.Equals(outcome, StringComparison.OrdinalIgnoreCase))
            .Where(r => startedUtc.Length == 0 || r.Record.StartedUtc.StartsWith(startedUtc, StringComparison.Ordinal))
            .OrderByDescending(r => r.Started)
            .Select(r => r.Record)
            .ToList();
        return (matching.Skip(skip).Take(take).ToList(), matching.Count);
    }
}

/*
 * Loads a locally stored client profile, checks it against the test server's configuration, and
 * builds the process launch for that client. Load reads modern-client.json from the runtime
 * folder, validates its fields, anchors its paths to that folder and then calls ValidateServer, so
 * a returned profile already matches serverconfig.xml. CreateStartInfo rehashes the game library
 * and helper on each launch and throws rather than start them if either differs from its recorded
 * SHA-256.
 */
namespace OfflineDaoc.Launcher;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

public sealed record ModernClientProfile {
    public required string ClientDirectory { get; init; }
    public required string ConnectorPath { get; init; }
    public required string GameSha256 { get; init; }
    public required string ConnectorSha256 { get; init; }
    public required int Port { get; init; }
    public string Endpoint => $"127.0.0.1:{Port}";

    /// <summary>
    /// Returns null only when the file is absent; any other problem throws, so callers can tell an
    /// unconfigured runtime from a misconfigured one.
    /// </summary>
    public static ModernClientProfile? Load(string runtime) {
        var path = Path.Combine(runtime, "modern-client.json");
        if (!File.Exists(path)) return null;
        var p = JsonSerializer.Deserialize<ModernClientProfile>(File.ReadAllText(path)) ?? throw new InvalidDataException("Modern client profile is empty.");
        if (p.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(p.ClientDirectory) || string.IsNullOrWhiteSpace(p.ConnectorPath) || !IsHash(p.GameSha256) || !IsHash(p.ConnectorSha256)) throw new InvalidDataException("Modern client profile requires client/helper paths, SHA256 hashes and a valid port.");
        // Relative paths resolve against the runtime folder rather than the current directory;
        // absolute paths are kept as given.
        p = p with { ClientDirectory = Path.GetFullPath(p.ClientDirectory, Path.GetFullPath(runtime)), ConnectorPath = Path.GetFullPath(p.ConnectorPath, Path.GetFullPath(runtime)) };
        p.ValidateServer(runtime);
        return p;
    }
    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the hex length of a SHA-256 digest.
    /// </summary>
    static bool IsHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    public void ValidateServer(string runtime) {
        var server = XDocument.Load(Path.Combine(runtime, "server", "config", "serverconfig.xml")).Root?.Element("Server") ?? throw new InvalidDataException("Test server configuration is missing.");
        var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = server.Element("DBConnectionString")?.Value ?? "" };
        string db = builder.TryGetValue("Data Source", out var source) ? Convert.ToString(source) ?? "" : "";
        // Port is compared as text, so "07999" fails for 7999. The Data Source resolves from
        // runtime/server, so "../data/opendaoc.sqlite3.db" passes.
        if (!HostForFriends.IsAllowedListenAddress(server.Element("IP")?.Value) || server.Element("Port")?.Value != Port.ToString() || server.Element("DBType")?.Value != "SQLITE" || !string.Equals(Path.GetFullPath(db, Path.GetFullPath(Path.Combine(runtime, "server"))), Path.GetFullPath(Path.Combine(runtime, "data", "opendaoc.sqlite3.db")), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Modern test profile must use its own SQLite database and loopback endpoint (or Host for Friends).");
    }

    public ProcessStartInfo CreateStartInfo(string account, string password, string? host = null) {
        Verify(Path.Combine(ClientDirectory, "game.dll"), GameSha256);
        Verify(ConnectorPath, ConnectorSha256);
        var info = new ProcessStartInfo(ConnectorPath) { WorkingDirectory = ClientDirectory, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(ClientDirectory, "game.dll"), host is null ? Endpoint : $"{host}:{Port}", account, password }) info.ArgumentList.Add(arg);
        return info;
    }
    static void Verify(string path, string expected) {
        using var s = File.OpenRead(path);
        // Convert.ToHexString emits upper case, so the comparison ignores case to accept a
        // lower-case profile hash.
        if (!Convert.ToHexString(SHA256.HashData(s)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The verified modern client/helper has changed: " + Path.GetFileName(path) + ".");
    }
}

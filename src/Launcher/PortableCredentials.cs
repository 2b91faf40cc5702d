using System.Security.Cryptography;
using System.Text.Json;

namespace OfflineDaoc.Launcher;

/// <summary>The account this installation logs into its own server with.</summary>
public sealed record PortableCredentials(string Account, string Password)
{
    public const string FileName = "portable-account.json";

    /// <summary>
    /// Made once, at random, and kept in the runtime folder; later calls read it back. Letters
    /// and digits only, so both pass JoinFriend.IsValidAccount and IsValidPassword.
    /// </summary>
    public static PortableCredentials ReadOrCreate(string runtime)
    {
        string path = Path.Combine(runtime, FileName);
        if (File.Exists(path))
        {
            return JsonSerializer.Deserialize<PortableCredentials>(File.ReadAllText(path))
                ?? throw new InvalidDataException(path + " is empty.");
        }
        var made = new PortableCredentials("sandbox" + Random(4), Random(8));
        File.WriteAllText(path, JsonSerializer.Serialize(made));
        return made;
    }

    static string Random(int bytes)
    {
        var buffer = new byte[bytes];
        using var generator = RandomNumberGenerator.Create();
        generator.GetBytes(buffer);
        return Convert.ToHexString(buffer).ToLowerInvariant();
    }
}

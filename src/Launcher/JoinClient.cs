using System.Diagnostics;
using System.Net;

namespace OfflineDaoc.Launcher;

/// <summary>One thing the launcher can start for playing: the classic client, or a modern
/// client profile. The classic client comes from the shared client-opendaoc/app runtime when
/// it holds game.dll, else from the world's own client/ folder.</summary>
public sealed record JoinClient(string ClientDirectory, string Connector, int LoginPort, ModernClientProfile? Modern)
{
  public const int ClassicLoginPort = 10300;

  /// <summary>
  /// A modern profile supplies its own directory, connector and port. Only the classic client uses
  /// the fixed port 10300.
  /// </summary>
  public static JoinClient For(string runtime,ModernClientProfile? modern)
  { if(modern is not null)return new(modern.ClientDirectory,modern.ConnectorPath,modern.Port,modern);
    string publishedClient=Path.Combine(runtime,"client-opendaoc","app");
    // The shared runtime is used only when it holds game.dll. Otherwise it falls back to the
    // world's client folder even if that one is empty.
    string clientDirectory=File.Exists(Path.Combine(publishedClient,"game.dll"))?publishedClient:Path.Combine(runtime,"client");
    return new(clientDirectory,Path.Combine(clientDirectory,"connect.exe"),ClassicLoginPort,null);
  }

  /// <summary>
  /// Both the connector and game.dll must exist; either alone is not enough to start.
  /// </summary>
  public bool IsInstalled => File.Exists(Connector) && File.Exists(Path.Combine(ClientDirectory,"game.dll"));

  public ProcessStartInfo CreateStartInfo(IPAddress host,string account,string password)
    => Modern is not null
      ? Modern.CreateStartInfo(account,password,host.ToString())
      : new(Connector)
        { WorkingDirectory=ClientDirectory,UseShellExecute=false,ArgumentList={"game.dll",host.ToString(),account,password}};
}

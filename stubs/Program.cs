// Stand-ins for the programs the launcher starts but that can't run here. The demo layout copies
// this program's native launcher under each name it stands in for, and the name picks the part.
string name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
return name switch
{
    "CoreServer" => CoreServer.Run(args),
    "connect" => Client.Connect(args),
    "OfflineDAoC" => Client.NewClient(args),
    "router" => Router.Run(args),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("Copy this program as CoreServer.exe, connect.exe, OfflineDAoC.exe or router.");
    return 2;
}

// Stand-in for the Milestone XProtect video management server: runs VmsServer (VmsServer.cs) on
// 127.0.0.1 with one operator account and the cameras named on the command line.
//
// Usage: MilestoneStandIn [--port 8081] [--user admin] [--password secret] [--camera <id>:<name>]...
namespace MilestoneStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8081;
        string user = "admin", password = "";
        var cameras = new List<(string Id, string Name)>();
        for (int i = 0; i + 1 < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--user": user = args[++i]; break;
                case "--password": password = args[++i]; break;
                case "--camera":
                    var parts = args[++i].Split(':', 2);
                    cameras.Add((parts[0], parts.Length > 1 ? parts[1] : parts[0]));
                    break;
            }
        }
        using var server = new VmsServer(port, user, password);
        foreach (var (id, name) in cameras) server.AddCamera(id, name);
        Console.WriteLine($"Milestone stand-in on http://127.0.0.1:{port}/ ({cameras.Count} cameras)");
        await server.RunAsync(CancellationToken.None);
    }
}

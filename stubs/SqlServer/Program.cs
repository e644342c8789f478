// Stand-in for SQL Server, for running Garlezo.Core's data access here. It speaks TDS 7.4 as
// System.Data.SqlClient under Mono does (no encryption) on 127.0.0.1, and hands every statement
// to SQLite: one database file per database name in its data folder. It accepts any login.
// Usage: dotnet SqlServer.dll <port> [data folder]
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
        Directory.CreateDirectory(folder);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, databases in {folder}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, folder).Run()) { IsBackground = true }.Start();
        }
    }
}

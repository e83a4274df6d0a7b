// Stand-in for Microsoft SQL Server, for running and testing this project where no SQL Server can
// be had. It is not the real server: a small TDS 7.4 listener on 127.0.0.1 that serves the logins,
// databases and tables of a T-SQL script loaded at start, and evaluates the statements the
// program sends (see Sql.cs). Usage: SqlServer SCRIPT.sql [PORT]   (port 1433 by default)
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: SqlServer SCRIPT.sql [PORT]");
            return 2;
        }

        var engine = new Engine();
        try
        {
            engine.LoadScript(File.ReadAllText(args[0]));
        }
        catch (SqlError e)
        {
            Console.Error.WriteLine($"{args[0]}: error {e.Number}: {e.Message}");
            return 1;
        }

        int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1,{port}");

        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            var thread = new Thread(() => new TdsConnection(engine, client).Run()) { IsBackground = true };
            thread.Start();
        }
    }
}

// Stand-in for SQL Server, which these machines cannot run: listens on 127.0.0.1 (port 1433 unless
// --port says otherwise), speaks the part of TDS 7.4 that Microsoft.Data.SqlClient uses, and hands
// every statement on to SQLite. Each data/<Name>.sql script (or --data <folder>) becomes database
// <Name>; any SQL login is accepted, and encryption is answered as not supported.
using System.Net;
using System.Net.Sockets;
using Landevio.Stubs.SqlServer;

var port = 1433;
var data = Path.Combine(AppContext.BaseDirectory, "data");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") data = Path.GetFullPath(args[i + 1]);
}

var catalog = new Catalog(data, Path.Combine(Path.GetTempPath(), $"landevio-sqlserver-{port}"));
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, databases: {string.Join(", ", catalog.Databases.Keys)}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, catalog).RunAsync());
}

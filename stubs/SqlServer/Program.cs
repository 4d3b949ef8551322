// A stand-in for SQL Server (RccpDB). It speaks just enough TDS (the SQL Server wire protocol)
// for System.Data.SqlClient and runs each statement on MariaDB database rccp.
// It is not a product: no TLS, any user and password log in, one MariaDB connection per client
// connection, and only the T-SQL the service sends is translated (see TSql.cs).
//
// Usage: dotnet SqlServer.dll --port 1433 --mariadb "Server=127.0.0.1;...;Database=rccp"
// Set TDS_TRACE=1 to print a hex dump of every packet received and sent.
using System.Net;
using System.Net.Sockets;
using MySqlConnector;
using SqlServerStandIn;

int port = 1433;
string maria = "Server=127.0.0.1;Port=3306;User ID=superbug;Password=superbug;Database=rccp";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--mariadb") maria = args[i + 1];
    else { Console.Error.WriteLine($"unknown option {args[i]}"); return 2; }
}
// Keep text columns as text (CHAR(36) would otherwise come back as Guid).
maria = new MySqlConnectionStringBuilder(maria) { GuidFormat = MySqlGuidFormat.None }.ConnectionString;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
int spid = 50;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var session = new Session(client, maria, (ushort)Interlocked.Increment(ref spid));
    _ = Task.Run(session.RunAsync);
}

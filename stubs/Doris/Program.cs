// A stand-in for Apache Doris (DorisDB). It takes MySQL-protocol sessions on 127.0.0.1 and relays
// each one to a MariaDB server, mapping Doris's catalog names in every query the client sends:
// rccp.dbo.T becomes rccp.T and maria.<db>.T becomes <db>.T. It also writes each JSON_EXTRACT(...)
// as CAST(JSON_COMPACT(JSON_EXTRACT(...)) AS CHAR), because Doris returns compact JSON text and
// MariaDB puts a space after commas. The CAST is needed too: MariaDB's JSON_UNQUOTE, given a value
// still typed as JSON, prints it again with the spaces.
// Usage: dotnet Doris.dll --port 9030 --upstream 127.0.0.1:3306
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

int port = 9030;
string upstream = "127.0.0.1:3306";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--upstream") upstream = args[i + 1];
}
int colon = upstream.LastIndexOf(':');
string upHost = upstream[..colon];
int upPort = int.Parse(upstream[(colon + 1)..]);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Doris stand-in listening on 127.0.0.1:{port}, relaying to {upstream}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Relay.Run(client, upHost, upPort);
}

static class Relay
{
    // Capability bits cleared in the server greeting, so the client never asks for them:
    // TLS and compression would hide the queries from us, and with query attributes a
    // COM_QUERY packet would not start with the query text.
    const uint ClientCompress = 0x20, ClientSsl = 0x800, ClientQueryAttributes = 0x8000000;

    // One client session: one upstream connection, relayed both ways until either side closes.
    public static async Task Run(TcpClient client, string host, int port)
    {
        using var c = client;
        using var server = new TcpClient();
        try
        {
            await server.ConnectAsync(host, port);
            c.NoDelay = server.NoDelay = true;
            var cs = c.GetStream();
            var ss = server.GetStream();
            var toClient = Task.Run(async () =>
            {
                var greeting = await ReadPacket(ss);
                if (greeting == null) return;
                ClearCapabilities(greeting);
                await cs.WriteAsync(greeting);
                await ss.CopyToAsync(cs);
            });
            var toServer = Task.Run(async () =>
            {
                while (await ReadPacket(cs) is byte[] packet)
                    await ss.WriteAsync(IsQuery(packet) ? RewriteQuery(packet) : packet);
            });
            // When one direction ends, leaving this method closes both sockets, which ends the other.
            var done = await Task.WhenAny(toClient, toServer);
            if (done.Exception != null) Console.WriteLine($"Session ended: {done.Exception.InnerException?.Message}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"Session failed: {e.Message}");
        }
    }

    // Reads one packet: a 3-byte little-endian payload length, a sequence number, then the payload.
    // Returns the whole packet, header included, or null when the stream has ended.
    static async Task<byte[]> ReadPacket(Stream s)
    {
        var header = new byte[4];
        if (await s.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false) < 4) return null;
        int length = header[0] | header[1] << 8 | header[2] << 16;
        var packet = new byte[4 + length];
        header.CopyTo(packet, 0);
        if (await s.ReadAtLeastAsync(packet.AsMemory(4), length, throwOnEndOfStream: false) < length) return null;
        return packet;
    }

    // The greeting (protocol 10) is: version byte, server version ending in 0, 4-byte connection id,
    // 8 bytes of scramble, a filler byte, the lower 2 capability bytes, the character set, 2 status
    // bytes, then the upper 2 capability bytes. Anything else (an error packet) is left alone.
    static void ClearCapabilities(byte[] p)
    {
        if (p.Length < 5 || p[4] != 10) return;
        int end = Array.IndexOf(p, (byte)0, 5);
        int lower = end + 14, upper = lower + 5;
        if (end < 0 || upper + 2 > p.Length) return;
        uint caps = (uint)(p[lower] | p[lower + 1] << 8 | p[upper] << 16 | p[upper + 1] << 24);
        caps &= ~(ClientCompress | ClientSsl | ClientQueryAttributes);
        p[lower] = (byte)caps; p[lower + 1] = (byte)(caps >> 8);
        p[upper] = (byte)(caps >> 16); p[upper + 1] = (byte)(caps >> 24);
    }

    // A command from the client starts a new exchange, so has sequence number 0 (the login packets
    // never do); COM_QUERY is command 3. A payload of 0xFFFFFF bytes would continue in a next
    // packet, and is left alone.
    static bool IsQuery(byte[] p) => p.Length > 4 && p[3] == 0 && p[4] == 3 && p.Length - 4 < 0xFFFFFF;

    static byte[] RewriteQuery(byte[] p)
    {
        // Latin-1 maps each byte to one char and back, so UTF-8 text outside the names we change
        // goes through byte for byte.
        string sql = Encoding.Latin1.GetString(p, 5, p.Length - 5);
        string mapped = Sql.Translate(sql);
        if (mapped == sql) return p;
        var text = Encoding.Latin1.GetBytes(mapped);
        int length = text.Length + 1;
        var packet = new byte[4 + length];
        packet[0] = (byte)length; packet[1] = (byte)(length >> 8); packet[2] = (byte)(length >> 16);
        packet[3] = 0; packet[4] = 3;
        text.CopyTo(packet, 5);
        return packet;
    }
}

static class Sql
{
    static readonly Regex Names = new(@"(?<![\w$.`])(?:(?<db>rccp)\.dbo\.|maria\.(?=[\w$]+\.))", RegexOptions.IgnoreCase);
    static readonly Regex JsonExtract = new(@"(?<![\w$.`])JSON_EXTRACT\s*\(", RegexOptions.IgnoreCase);

    // Maps the catalog names, then wraps each JSON_EXTRACT(...) as
    // CAST(JSON_COMPACT(JSON_EXTRACT(...)) AS CHAR), touching only SQL code, never string literals,
    // quoted names or comments.
    public static string Translate(string sql)
    {
        var code = CodeMask(sql);
        sql = Names.Replace(sql, m => !code[m.Index] ? m.Value : m.Groups["db"].Success ? m.Groups["db"].Value + "." : "");

        code = CodeMask(sql);
        var inserts = new List<(int At, string Text)>();
        foreach (Match m in JsonExtract.Matches(sql))
        {
            if (!code[m.Index]) continue;
            int depth = 0, close = -1;
            for (int j = m.Index + m.Length - 1; j < sql.Length && close < 0; j++)
            {
                if (!code[j]) continue;
                if (sql[j] == '(') depth++;
                else if (sql[j] == ')' && --depth == 0) close = j;
            }
            if (close < 0) continue;
            inserts.Add((m.Index, "CAST(JSON_COMPACT("));
            inserts.Add((close + 1, ") AS CHAR)"));
        }
        var sb = new StringBuilder(sql);
        foreach (var (at, text) in inserts.OrderByDescending(x => x.At)) sb.Insert(at, text);
        return sb.ToString();
    }

    // True for each char that is SQL code; false inside 'strings', "strings", `names` and comments.
    static bool[] CodeMask(string s)
    {
        var code = new bool[s.Length];
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            char next = i + 1 < s.Length ? s[i + 1] : '\0';
            if (c is '\'' or '"' or '`')
            {
                // To the closing quote; a doubled quote, or a backslash escape outside `names`, stays inside.
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\\' && c != '`') i += 2;
                    else if (s[i] == c && i + 1 < s.Length && s[i + 1] == c) i += 2;
                    else if (s[i++] == c) break;
                }
            }
            else if (c == '#' || (c == '-' && next == '-' && (i + 2 >= s.Length || char.IsWhiteSpace(s[i + 2]))))
            {
                while (i < s.Length && s[i] != '\n') i++;
            }
            else if (c == '/' && next == '*')
            {
                int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? s.Length : end + 2;
            }
            else code[i++] = true;
        }
        return code;
    }
}

/*
 * Serves one client connection. RunAsync reads each TDS message, ends the transaction first when
 * the packet asks for a reset, and hands the message by type to the login, batch, RPC or
 * transaction handler. Each handler writes its reply tokens into a TokenWriter, which is then sent
 * back in packets cut to the negotiated size. Statements are rewritten by TSql and run on the
 * session's single MariaDB connection, inside the session's transaction when one is open.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

// One client connection: reads TDS messages, answers each one, and keeps one MariaDB
// connection (and at most one MariaDB transaction) for the life of the TDS session.
sealed class Session(TcpClient client, string mariaConnectionString, ushort spid)
{
    // TDS message types (the first byte of each packet header).
    const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06,
        TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
    // Packet status bits: last packet of a message, and the two "reset this connection" bits.
    const byte EndOfMessage = 0x01, ResetConnection = 0x08, ResetConnectionSkipTran = 0x10;

    static readonly bool Trace = Environment.GetEnvironmentVariable("TDS_TRACE") == "1";
    static long lastTransactionId;

    readonly NetworkStream net = client.GetStream();
    MySqlConnection? db;
    MySqlTransaction? tx;
    long txId;
    int packetSize = 4096;
    byte packetNumber;

    public async Task RunAsync()
    {
        client.NoDelay = true;
        try
        {
            while (await ReadMessageAsync() is var (type, status, data))
            {
                var w = new TokenWriter();
                if ((status & (ResetConnection | ResetConnectionSkipTran)) != 0)
                    await ResetAsync(w, keepTransaction: (status & ResetConnection) == 0);
                switch (type)
                {
                    case PreLogin: await SendAsync(PreLoginReply()); continue;
                    case Login7: if (await LoginAsync(data, w)) continue; await SendAsync(w.ToArray()); return;
                    case SqlBatch: await ExecuteAsync(w, Encoding.Unicode.GetString(data, SkipAllHeaders(data), data.Length - SkipAllHeaders(data)), [], rpc: false); break;
                    case Rpc: await RpcAsync(data, w); break;
                    case TransactionManager: await TransactionAsync(data, w); break;
                    case Attention: w.Done(TokenWriter.DoneToken, 0x0020, 0, 0); break; // DONE_ATTN
                    default: w.Error(4002, $"The stand-in does not handle TDS message type 0x{type:X2}."); w.Done(TokenWriter.DoneToken, 0x0002, 0, 0); break;
                }
                await SendAsync(w.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.WriteLine($"[{spid}] session failed: {e}"); }
        finally
        {
            try { if (tx != null) await tx.RollbackAsync(); } catch { }
            if (db != null) await db.DisposeAsync();
            client.Dispose();
        }
    }

    // Reads packets up to the one marked end-of-message; returns null when the client has gone.
    async Task<(byte type, byte status, byte[] data)?> ReadMessageAsync()
    {
        var header = new byte[8];
        var body = new MemoryStream();
        byte type = 0, firstStatus = 0;
        for (bool first = true; ; first = false)
        {
            if (!await ReadExactAsync(header)) return null;
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var chunk = new byte[Math.Max(0, length - 8)];
            if (!await ReadExactAsync(chunk)) return null;
            if (Trace) Dump("recv", header.Concat(chunk).ToArray());
            if (first) { type = header[0]; firstStatus = header[1]; }
            body.Write(chunk);
            if ((header[1] & EndOfMessage) != 0) return (type, firstStatus, body.ToArray());
        }
    }

    async Task<bool> ReadExactAsync(byte[] buffer)
    {
        try { await net.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    // Sends one reply message, cut into packets no bigger than the negotiated packet size.
    async Task SendAsync(byte[] payload)
    {
        int room = packetSize - 8, offset = 0;
        do
        {
            int n = Math.Min(room, payload.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = Reply;
            packet[1] = offset + n >= payload.Length ? EndOfMessage : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), spid);
            packet[6] = ++packetNumber;
            Array.Copy(payload, offset, packet, 8, n);
            if (Trace) Dump("send", packet);
            await net.WriteAsync(packet);
            offset += n;
        } while (offset < payload.Length);
    }

    void Dump(string what, byte[] bytes)
    {
        Console.WriteLine($"[{spid}] {what} {bytes.Length} bytes");
        for (int i = 0; i < bytes.Length; i += 32)
            Console.WriteLine("  " + Convert.ToHexString(bytes, i, Math.Min(32, bytes.Length - i)));
    }

    // PRELOGIN answer: version 16.0, encryption not supported, no instance check, no MARS.
    static byte[] PreLoginReply()
    {
        byte[][] values = [[16, 0, 0x07, 0xD0, 0, 0], [0x02], [0x00], [], [0x00]];
        var head = new List<byte>();
        var tail = new List<byte>();
        int offset = values.Length * 5 + 1;
        for (int option = 0; option < values.Length; option++)
        {
            head.Add((byte)option);
            head.Add((byte)(offset >> 8)); head.Add((byte)offset);
            head.Add(0); head.Add((byte)values[option].Length);
            tail.AddRange(values[option]);
            offset += values[option].Length;
        }
        head.Add(0xFF);
        return [.. head, .. tail];
    }

    // LOGIN7: takes any user and password, opens the MariaDB connection, and answers with the
    // database, language, collation and packet size changes, LOGINACK and DONE.
    async Task<bool> LoginAsync(byte[] login, TokenWriter w)
    {
        int requested = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        // The database name is only echoed back in the database ENVCHANGE. The MariaDB connection
        // always opens the database named in its connection string, unlike SQL Server, which
        // switches to the requested database or fails the login when it cannot.
        string database = LoginString(login, 68);
        if (database.Length == 0) database = "rccp";
        try
        {
            db = new MySqlConnection(mariaConnectionString);
            await db.OpenAsync();
        }
        catch (Exception e)
        {
            w.Error(18456, $"Login failed: MariaDB is not reachable ({e.Message})", severity: 14);
            w.Done(TokenWriter.DoneToken, 0x0002, 0, 0);
            return false;
        }
        int size = requested is >= 512 and <= 32767 ? requested : 4096;
        w.EnvChange(1, TokenWriter.BVarChar(database), TokenWriter.BVarChar("master"));
        w.EnvChange(2, TokenWriter.BVarChar("us_english"), TokenWriter.BVarChar(""));
        w.EnvChange(7, [5, .. TokenWriter.Collation], [0]);
        w.EnvChange(4, TokenWriter.BVarChar(size.ToString()), TokenWriter.BVarChar("4096"));
        w.LoginAck();
        w.Done(TokenWriter.DoneToken, 0, 0, 0);
        await SendAsync(w.ToArray());
        packetSize = size; // both sides use the new size from the next message on
        Console.WriteLine($"[{spid}] login as {LoginString(login, 40)} to {database}");
        return true;
    }

    static string LoginString(byte[] login, int at)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at));
        int chars = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2));
        return Encoding.Unicode.GetString(login, offset, chars * 2);
    }

    // RESETCONNECTION on a pooled connection: end any open transaction and acknowledge.
    async Task ResetAsync(TokenWriter w, bool keepTransaction)
    {
        // Only the open transaction is ended on a reset, and the MariaDB session keeps its
        // temporary tables, variables and settings. SQL Server, by contrast, also drops temporary
        // tables and restores the session's SET options on a reset.
        if (!keepTransaction && tx != null)
        {
            try { await tx.RollbackAsync(); } catch { }
            await tx.DisposeAsync();
            tx = null;
        }
        w.EnvChange(18, [0], [0]);
    }

    // ALL_HEADERS (transaction descriptor etc.) comes first in batches, RPCs and TM requests;
    // one session has at most one transaction, so the descriptor is not needed.
    static int SkipAllHeaders(byte[] data) =>
        data.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(data) : 0;

    // RPC: only sp_executesql is handled (that is what SqlCommand with parameters sends).
    async Task RpcAsync(byte[] data, TokenWriter w)
    {
        var r = new TdsReader(data, SkipAllHeaders(data));
        int nameLength = r.U16();
        string proc = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.U16(); // option flags
        var args = new List<(string name, object value)>();
        try
        {
            while (!r.End && r.Peek() is not (0x80 or 0xFF or 0xFE))
            {
                string name = r.Chars(r.U8());
                r.U8(); // status flags (output parameters are not supported)
                args.Add((name, r.TypedValue()));
            }
        }
        catch (Exception e)
        {
            RpcError(w, $"The stand-in could not read the RPC parameters: {e.Message}");
            return;
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count < 1 || args[0].value is not string stmt)
        {
            RpcError(w, $"The stand-in only runs sp_executesql, not {proc}.");
            return;
        }
        // args[1] is the declaration list ("@CompanyId bigint,..."); the rest are the values.
        await ExecuteAsync(w, stmt, args.Skip(2).ToList(), rpc: true);
    }

    static void RpcError(TokenWriter w, string message)
    {
        w.Error(2812, message);
        w.Done(TokenWriter.DoneProcToken, 0x0002, 0xE0, 0);
    }

    // Runs one batch (or sp_executesql statement) on MariaDB and writes its results.
    async Task ExecuteAsync(TokenWriter w, string text, List<(string name, object value)> args, bool rpc)
    {
        string sql = TSql.Translate(text);
        Console.WriteLine($"[{spid}] {(rpc ? "rpc" : "batch")}{(tx != null ? " (in transaction)" : "")}: {OneLine(sql)}"
            + (args.Count > 0 ? " with " + string.Join(", ", args.Select(a => $"{a.name}={Show(a.value)}")) : ""));
        byte done = rpc ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken;
        int lastDone = -1;
        bool failed = false;
        try
        {
            if (db!.State != System.Data.ConnectionState.Open)
            {
                tx = null;
                await db.CloseAsync();
                await db.OpenAsync();
            }
            await using var cmd = new MySqlCommand(sql, db, tx);
            foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
            await using var reader = await cmd.ExecuteReaderAsync();
            bool hadResultSet = false;
            do
            {
                if (reader.FieldCount == 0) continue;
                hadResultSet = true;
                var columns = Columns.Of(reader);
                w.ColMetadata(columns);
                long rows = 0;
                while (await reader.ReadAsync()) { w.Row(columns, reader); rows++; }
                lastDone = w.Done(done, 0x0011, 0xC1, rows); // DONE_MORE | DONE_COUNT, SELECT
            } while (await reader.NextResultAsync());
            await reader.CloseAsync();
            int affected = reader.RecordsAffected;
            if (!hadResultSet || affected > 0)
                lastDone = w.Done(done, affected >= 0 ? (ushort)0x0011 : (ushort)0x0001, CommandCode(sql), Math.Max(0, affected));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[{spid}] error: {e.Message}");
            // Errors carry 50000 plus the MariaDB error number, or 50000 alone. SQL Server instead
            // reports its own error numbers, which client code may test for, such as those for
            // duplicate keys.
            w.Error(e is MySqlException m ? 50000 + m.Number : 50000, e.Message);
            lastDone = w.Done(done, 0x0003, 0, 0); // DONE_MORE | DONE_ERROR
            failed = true;
        }
        if (rpc)
        {
            w.ReturnStatus(failed ? 1 : 0);
            w.Done(TokenWriter.DoneProcToken, failed ? (ushort)0x0002 : (ushort)0, 0xE0, 0);
        }
        else w.ClearMore(lastDone);
    }

    // The CurCmd value of a DONE token; the client counts affected rows only when it is not SELECT.
    static ushort CommandCode(string sql)
    {
        string first = sql.TrimStart().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant() ?? "";
        return first switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, "SELECT" => 0xC1, _ => 0xC7 };
    }

    // Transaction manager requests from SqlConnection.BeginTransaction / Commit / Rollback.
    async Task TransactionAsync(byte[] data, TokenWriter w)
    {
        var r = new TdsReader(data, SkipAllHeaders(data));
        int request = r.U16();
        try
        {
            switch (request)
            {
                case 5: // TM_BEGIN_XACT
                    if (tx == null)
                    {
                        tx = await db!.BeginTransactionAsync();
                        txId = Interlocked.Increment(ref lastTransactionId);
                    }
                    w.EnvChange(8, [8, .. BitConverter.GetBytes(txId)], [0]);
                    break;
                case 7: // TM_COMMIT_XACT
                case 8: // TM_ROLLBACK_XACT
                    if (tx != null)
                    {
                        if (request == 7) await tx.CommitAsync(); else await tx.RollbackAsync();
                        await tx.DisposeAsync();
                        tx = null;
                    }
                    w.EnvChange(request == 7 ? (byte)9 : (byte)10, [0], [8, .. BitConverter.GetBytes(txId)]);
                    break;
                case 9: break; // TM_SAVE_XACT: savepoints are not kept
                default: throw new NotSupportedException($"transaction manager request {request} is not supported");
            }
            Console.WriteLine($"[{spid}] transaction {(request == 5 ? "begin" : request == 7 ? "commit" : request == 8 ? "rollback" : "save")} {txId}");
            w.Done(TokenWriter.DoneToken, 0, 0, 0);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[{spid}] transaction error: {e.Message}");
            w.Error(3902, e.Message);
            w.Done(TokenWriter.DoneToken, 0x0002, 0, 0);
        }
    }

    static string OneLine(string s) => string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    static string Show(object v) => v switch
    {
        DBNull => "NULL",
        string s => s.Length > 60 ? $"'{s[..60]}...' ({s.Length} chars)" : $"'{s}'",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff"),
        _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "",
    };
}

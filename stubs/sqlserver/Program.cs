// Stands in for SQL Server, which EvdeRex's ContractManager (and History.Lib) read through
// System.Data.SqlClient. Usage: sqlserver [PORT] [USER] [PASSWORD] (defaults 14330, sa, standin).
// Listens on 127.0.0.1:PORT and speaks TDS 7.x: PRELOGIN (encryption not supported), LOGIN7,
// SQL batches, RPC sp_executesql and attention. Each catalog is an SQLite database (a temp file),
// seeded at start from CATALOG.sql beside the program; a connection opens its initial catalog and
// attaches the others under their names, so that db.dbo.table reaches them. Statements run on SQLite
// after rewriting these T-SQL forms: + joining strings -> ||, left(x,n) -> substr(x,1,n),
// CONVERT(varchar(n), GETDATE(), 12) -> today's yymmdd, [name] -> "name", dbo. and db.dbo. prefixes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

/// <summary>
/// Accepts TCP connections on loopback and hands each one to a Session thread, which reads TDS
/// messages, answers PRELOGIN and LOGIN7, and runs batches and sp_executesql calls on SQLite. Main
/// first empties a temp folder named after the port, then creates one database file for each .sql
/// file beside the program. It records each catalog name and file in Catalogs, with names compared
/// case-insensitively. Every Session reads that map at login, so it must be filled before the
/// listener starts. Tds builds the token streams that Session then splits into packets.
/// </summary>
class Program
{
    public static readonly Dictionary<string, string> Catalogs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public static string User = "sa", Password = "standin";

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
        if (args.Length > 2) { User = args[1]; Password = args[2]; }
        string dir = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + port);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        foreach (string seed in Directory.GetFiles(AppContext.BaseDirectory, "*.sql"))
        {
            string name = Path.GetFileNameWithoutExtension(seed), file = Path.Combine(dir, name + ".db");
            using (var db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = File.ReadAllText(seed);
                cmd.ExecuteNonQuery();
            }
            Catalogs[name] = file;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("sqlserver stand-in on 127.0.0.1:" + port + ", catalogs: " + string.Join(", ", Catalogs.Keys));
        while (true)
        {
            TcpClient c = listener.AcceptTcpClient();
            new Thread(() => new Session(c).Run()) { IsBackground = true }.Start();
        }
    }
}

// Builds a TDS token stream (little-endian unless said otherwise).
class Tds
{
    public MemoryStream Ms = new MemoryStream();
    public void B(int v) { Ms.WriteByte((byte)v); }
    public void U16(int v) { B(v); B(v >> 8); }
    public void I32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void I64(long v) { I32(v); I32(v >> 32); }
    public void Bytes(byte[] b) { Ms.Write(b, 0, b.Length); }
    public void BVarchar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    // A token with a two-byte length: the body is written by f.
    public void Token(int token, Action<Tds> f)
    {
        var t = new Tds();
        f(t);
        B(token);
        U16((int)t.Ms.Length);
        Bytes(t.Ms.ToArray());
    }

    public void EnvChange(int type, string now, string old)
    {
        Token(0xE3, t => { t.B(type); t.BVarchar(now); t.BVarchar(old); });
    }

    public void Error(int number, int cls, string msg)
    {
        // The state is always 1, the line number is always 1 and the server name is fixed here,
        // whereas SQL Server reports the actual state and the line of the failing statement.
        Token(0xAA, t => { t.I32(number); t.B(1); t.B(cls); t.UsVarchar(msg); t.BVarchar("sqlserver-standin"); t.BVarchar(""); t.I32(1); });
    }

    public void Done(int token, int status, int curCmd, long count)
    {
        B(token); U16(status); U16(curCmd); I64(count);
    }
}

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const string Today = "substr(strftime('%Y%m%d','now','localtime'),3)";
    static readonly HashSet<string> StringFuncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "substr", "left", "right", "ltrim", "rtrim", "trim", "upper", "lower", "replace", "strftime" };

    TcpClient client;
    NetworkStream stream;
    int packetSize = 4096, packetId;
    SqliteConnection db;

    public Session(TcpClient c)
    {
        client = c;
        stream = c.GetStream();
    }

    public void Run()
    {
        try
        {
            int type;
            byte[] msg;
            while ((msg = Read(out type)) != null)
            {
                if (type == 0x12) Send(PreLoginReply());
                else if (type == 0x10) { if (!Login(msg)) break; }
                else if (db == null) break;
                else if (type == 0x01) Send(Execute(Encoding.Unicode.GetString(msg, SkipHeaders(msg), msg.Length - SkipHeaders(msg)), null, false));
                else if (type == 0x03)
                {
                    Tds t;
                    try { t = Rpc(msg); }
                    catch (NotSupportedException e) { t = new Tds(); t.Error(50000, 16, e.Message); t.Done(0xFE, 2, 0, 0); }
                    Send(t);
                }
                else if (type == 0x06) { var t = new Tds(); t.Done(0xFD, 0x20, 0, 0); Send(t); }
                else { var t = new Tds(); t.Error(50000, 16, "Unsupported request type " + type); t.Done(0xFD, 2, 0, 0); Send(t); }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.WriteLine(e); }
        finally
        {
            if (db != null) db.Dispose();
            client.Close();
        }
    }

    // One message: the payloads of packets up to the one marked end-of-message.
    byte[] Read(out int type)
    {
        var body = new MemoryStream();
        var head = new byte[8];
        type = 0;
        while (true)
        {
            if (!Fill(head)) return null;
            type = head[0];
            var part = new byte[((head[2] << 8) | head[3]) - 8];
            if (!Fill(part)) return null;
            body.Write(part, 0, part.Length);
            if ((head[1] & 1) != 0) return body.ToArray();
        }
    }

    bool Fill(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
        {
            if ((r = stream.Read(b, n, b.Length - n)) <= 0) return false;
        }
        return true;
    }

    void Send(Tds t)
    {
        byte[] data = t.Ms.ToArray();
        int off = 0;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - off);
            var p = new byte[n + 8];
            p[0] = 4;
            p[1] = (byte)(off + n == data.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8);
            p[3] = (byte)(n + 8);
            p[5] = 51;
            p[6] = (byte)++packetId;
            Array.Copy(data, off, p, 8, n);
            stream.Write(p, 0, p.Length);
            off += n;
        } while (off < data.Length);
    }

    static Tds PreLoginReply()
    {
        // Options: VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID (empty), MARS (off).
        var t = new Tds();
        int[][] opts = { new[] { 0, 6 }, new[] { 1, 1 }, new[] { 2, 1 }, new[] { 3, 0 }, new[] { 4, 1 } };
        int off = opts.Length * 5 + 1;
        foreach (int[] o in opts)
        {
            t.B(o[0]); t.B(off >> 8); t.B(off); t.B(0); t.B(o[1]);
            off += o[1];
        }
        t.B(0xFF);
        t.Bytes(new byte[] { 11, 0, 0x0B, 0xB8, 0, 0, 2, 0, 0 });
        return t;
    }

    bool Login(byte[] m)
    {
        Func<int, string> field = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        string user = field(40), catalog = field(68);
        byte[] pw = new byte[BitConverter.ToUInt16(m, 46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
            pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }
        if (catalog == "") catalog = "master";
        var t = new Tds();
        string file;
        if (user != Program.User || Encoding.Unicode.GetString(pw) != Program.Password)
        {
            t.Error(18456, 14, "Login failed for user '" + user + "'.");
        }
        else if (!Program.Catalogs.TryGetValue(catalog, out file))
        {
            t.Error(4060, 11, "Cannot open database \"" + catalog + "\" requested by the login. The login failed.");
        }
        else
        {
            db = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            db.Open();
            foreach (var c in Program.Catalogs.Where(c => c.Value != file))
            {
                var cmd = db.CreateCommand();
                cmd.CommandText = "ATTACH DATABASE '" + c.Value.Replace("'", "''") + "' AS \"" + c.Key + "\"";
                cmd.ExecuteNonQuery();
            }
            int size = BitConverter.ToInt32(m, 8);
            uint version = BitConverter.ToUInt32(m, 4);
            t.EnvChange(1, catalog, "master");
            t.Token(0xE3, x => { x.B(7); x.B(5); x.Bytes(Collation); x.B(0); });
            t.Token(0xAD, x =>
            {
                x.B(1);
                x.B((int)(version >> 24)); x.B((int)(version >> 16)); x.B((int)(version >> 8)); x.B((int)version);
                x.BVarchar("sqlserver stand-in");
                x.Bytes(new byte[] { 11, 0, 0x0B, 0xB8 });
            });
            t.EnvChange(4, size.ToString(), packetSize.ToString());
            t.Done(0xFD, 0, 0, 0);
            Send(t);
            packetSize = size;
            return true;
        }
        t.Done(0xFD, 2, 0, 0);
        Send(t);
        return false;
    }

    static int SkipHeaders(byte[] m)
    {
        return BitConverter.ToInt32(m, 0);
    }

    Tds Rpc(byte[] m)
    {
        int p = SkipHeaders(m);
        int nameLen = BitConverter.ToUInt16(m, p);
        string proc;
        p += 2;
        if (nameLen == 0xFFFF)
        {
            proc = BitConverter.ToUInt16(m, p) == 10 ? "sp_executesql" : "procedure #" + BitConverter.ToUInt16(m, p);
            p += 2;
        }
        else
        {
            proc = Encoding.Unicode.GetString(m, p, nameLen * 2);
            p += nameLen * 2;
        }
        p += 2;
        var names = new List<string>();
        var values = new List<object>();
        while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF && m[p] != 0xFE)
        {
            names.Add(Encoding.Unicode.GetString(m, p + 1, m[p] * 2));
            p += 1 + m[p] * 2 + 1;
            values.Add(ReadValue(m, ref p));
        }
        // Only sp_executesql is run: any other procedure name gets error 2812 as if it did not
        // exist, where SQL Server would run an existing procedure.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || !(values[0] is string))
        {
            var t = new Tds();
            t.Error(2812, 16, "Could not find stored procedure '" + proc + "'.");
            t.Done(0xFE, 2, 0, 0);
            return t;
        }
        var args = new List<SqliteParameter>();
        for (int i = 2; i < values.Count; i++)
        {
            args.Add(new SqliteParameter(names[i], values[i] ?? DBNull.Value));
        }
        return Execute((string)values[0], args, true);
    }

    // Reads one parameter's TYPE_INFO and value.
    static object ReadValue(byte[] m, ref int p)
    {
        int type = m[p++];
        switch (type)
        {
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
            {
                bool text = type != 0xA5 && type != 0xAD, wide = type == 0xE7 || type == 0xEF;
                int max = BitConverter.ToUInt16(m, p);
                p += 2 + (text ? 5 : 0);
                byte[] data;
                if (max == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(m, p);
                    p += 8;
                    if (total == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += 4 + n) ms.Write(m, p + 4, n);
                    p += 4;
                    data = ms.ToArray();
                }
                else
                {
                    int n = BitConverter.ToUInt16(m, p);
                    p += 2;
                    if (n == 0xFFFF) return null;
                    data = m.Skip(p).Take(n).ToArray();
                    p += n;
                }
                return !text ? data : wide ? Encoding.Unicode.GetString(data) : (object)Encoding.UTF8.GetString(data);
            }
            case 0x63: case 0x23:
            {
                p += 4 + 5;
                int n = BitConverter.ToInt32(m, p);
                p += 4;
                if (n == -1) return null;
                string s = type == 0x63 ? Encoding.Unicode.GetString(m, p, n) : Encoding.UTF8.GetString(m, p, n);
                p += n;
                return s;
            }
            case 0x6A: case 0x6C:
            {
                int scale = m[p + 2];
                p += 3;
                int n = m[p++];
                if (n == 0) return null;
                var mag = new BigInteger(m.Skip(p + 1).Take(n - 1).Concat(new byte[] { 0 }).ToArray());
                decimal d = (decimal)mag / (decimal)Math.Pow(10, scale);
                p += n;
                // DECIMAL and NUMERIC parameters reach SQLite as double, so unlike SQL Server they
                // can lose digits beyond double precision.
                return (double)(m[p - n] == 1 ? d : -d);
            }
            case 0x28:
            {
                int n = m[p++];
                if (n == 0) return null;
                int days = m[p] | (m[p + 1] << 8) | (m[p + 2] << 16);
                p += n;
                return new DateTime(1, 1, 1).AddDays(days).ToString("yyyy-MM-dd");
            }
            default:
            {
                // Fixed-size kinds with a one-byte length in TYPE_INFO: INTN, BITN, FLOATN, MONEYN, DATETIMEN.
                if (type == 0x2A || type == 0x29 || type == 0x2B) return Unsupported(type);
                p++;
                int n = m[p++];
                if (n == 0) return null;
                byte[] v = m.Skip(p).Take(n).ToArray();
                p += n;
                switch (type)
                {
                    case 0x26: return n == 1 ? v[0] : n == 2 ? BitConverter.ToInt16(v, 0) : n == 4 ? BitConverter.ToInt32(v, 0) : BitConverter.ToInt64(v, 0);
                    case 0x68: return v[0] != 0 ? 1 : 0;
                    case 0x6D: return n == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                    case 0x6E: return (n == 4 ? BitConverter.ToInt32(v, 0) : ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4)) / 10000.0;
                    case 0x6F:
                        DateTime at = n == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3.0);
                        return at.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    default: return Unsupported(type);
                }
            }
        }
    }

    static object Unsupported(int type)
    {
        throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
    }

    // Runs a batch on SQLite and writes its result sets, row count or error.
    Tds Execute(string sql, List<SqliteParameter> args, bool rpc)
    {
        var t = new Tds();
        int done = rpc ? 0xFF : 0xFD;
        long lastStatus = -1;
        try
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = Rewrite(sql);
            if (args != null) cmd.Parameters.AddRange(args);
            using (var r = cmd.ExecuteReader())
            {
                do
                {
                    if (r.FieldCount == 0) continue;
                    var rows = new List<object[]>();
                    string[] decl = new string[r.FieldCount];
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
                    for (int i = 0; i < decl.Length; i++)
                    {
                        try { decl[i] = r.GetDataTypeName(i); } catch (Exception) { decl[i] = ""; }
                    }
                    WriteResult(t, r, decl, rows);
                    lastStatus = t.Ms.Position + 1;
                    t.Done(done, 0x11, 0xC1, rows.Count);
                } while (r.NextResult());
                r.Close();
                if (r.RecordsAffected >= 0) t.Done(done, 0x10, 0xC3, r.RecordsAffected);
                else if (lastStatus >= 0 && !rpc) { t.Ms.Position = lastStatus; t.B(0x10); t.Ms.Position = t.Ms.Length; }
                else if (!rpc) t.Done(done, 0, 0, 0);
            }
        }
        catch (Exception e)
        {
            t = new Tds();
            string msg = e is SqliteException ? e.Message.Replace("SQLite Error 1: ", "") : e.Message;
            // The error number is chosen from SQLite's message text. 208 and 102 are SQL Server's
            // numbers for an invalid object name and incorrect syntax, and any other failure gets
            // 50000, while the message text stays SQLite's own.
            t.Error(msg.Contains("no such table") ? 208 : msg.Contains("syntax error") ? 102 : 50000, 16, msg);
            t.Done(rpc ? 0xFE : 0xFD, 2, 0, 0);
            return t;
        }
        if (rpc)
        {
            t.B(0x79); t.I32(0);
            t.Done(0xFE, 0, 0, 0);
        }
        return t;
    }

    // COLMETADATA and ROWs: character columns as NVARCHAR, integers as INT/BIGINT, decimals as DECIMAL
    // (SQLite gives no declared scale: a decimal column takes the largest scale among its values).
    static void WriteResult(Tds t, SqliteDataReader r, string[] decl, List<object[]> rows)
    {
        int n = decl.Length;
        var kinds = new char[n];
        var scales = new int[n];
        var sizes = new int[n];
        for (int i = 0; i < n; i++)
        {
            string d = decl[i].ToUpperInvariant();
            var vals = rows.Select(x => x[i]).Where(v => !(v is DBNull)).ToList();
            kinds[i] = d.Contains("INT") ? 'I' : d.Contains("DEC") || d.Contains("NUM") || d.Contains("MONEY") ? 'D'
                : d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") ? 'F'
                : d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB") || d.Contains("DATE") || d.Contains("TIME") ? 'S'
                : vals.Any(v => v is string || v is byte[]) || vals.Count == 0 ? 'S' : vals.Any(v => v is double) ? 'D' : 'I';
            scales[i] = kinds[i] != 'D' ? 0 : vals.Select(v => (int)((decimal.GetBits(ToDecimal(v))[3] >> 16) & 0xFF)).DefaultIfEmpty(0).Max();
            sizes[i] = kinds[i] == 'I' ? (vals.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? 4 : 8)
                : kinds[i] == 'S' && vals.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? 0xFFFF : 8000;
        }
        t.B(0x81);
        t.U16(n);
        for (int i = 0; i < n; i++)
        {
            t.I32(0);
            // Every column is sent with user type 0 and flagged nullable, whereas SQL Server sets
            // the nullable flag from each column's definition.
            t.U16(1);
            switch (kinds[i])
            {
                case 'I': t.B(0x26); t.B(sizes[i]); break;
                // Every DECIMAL column is declared with precision 38, whereas SQL Server reports
                // the column's declared precision.
                case 'D': t.B(0x6C); t.B(17); t.B(38); t.B(scales[i]); break;
                case 'F': t.B(0x6D); t.B(8); break;
                default: t.B(0xE7); t.U16(sizes[i]); t.Bytes(Collation); break;
            }
            t.BVarchar(r.GetName(i));
        }
        foreach (object[] row in rows)
        {
            t.B(0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = row[i];
                bool nul = v is DBNull;
                switch (kinds[i])
                {
                    case 'I':
                        t.B(nul ? 0 : sizes[i]);
                        if (!nul && sizes[i] == 4) t.I32(Convert.ToInt64(v));
                        else if (!nul) t.I64(Convert.ToInt64(v));
                        break;
                    case 'D':
                        if (nul) { t.B(0); break; }
                        decimal dv = Math.Round(ToDecimal(v), scales[i]);
                        byte[] mag = new BigInteger(Math.Abs(dv) * (decimal)BigInteger.Pow(10, scales[i])).ToByteArray();
                        t.B(17); t.B(dv < 0 ? 0 : 1);
                        t.Bytes(mag.Concat(new byte[16]).Take(16).ToArray());
                        break;
                    case 'F':
                        t.B(nul ? 0 : 8);
                        if (!nul) t.Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                        break;
                    default:
                        byte[] s = nul ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        if (sizes[i] != 0xFFFF) { t.U16(nul ? 0xFFFF : s.Length); }
                        else if (nul) { t.I64(-1); break; }
                        else { t.I64(s.Length); if (s.Length > 0) t.I32(s.Length); }
                        if (!nul) t.Bytes(s);
                        if (!nul && sizes[i] == 0xFFFF) t.I32(0);
                        break;
                }
            }
        }
    }

    static decimal ToDecimal(object v)
    {
        return v is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    }

    // Rewrites the T-SQL forms listed at the top into SQLite's.
    string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"CONVERT\s*\(\s*n?varchar\s*\(\s*\d+\s*\)\s*,\s*GETDATE\s*\(\s*\)\s*,\s*12\s*\)", Today, RegexOptions.IgnoreCase);
        var toks = Regex.Matches(sql, @"\s+|--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|[A-Za-z_@#][\w@#$]*|\d+(?:\.\d+)?|<>|<=|>=|!=|\|\||.", RegexOptions.Singleline)
            .Cast<Match>().Select(x => x.Value).ToList();
        for (int i = 0; i < toks.Count; i++)
        {
            if (toks[i].StartsWith("[")) toks[i] = "\"" + toks[i].Substring(1, toks[i].Length - 2) + "\"";
        }
        for (int i = toks.Count - 2; i >= 0; i--)
        {
            if (Name(toks[i]).Equals("dbo", StringComparison.OrdinalIgnoreCase) && toks[i + 1] == ".") toks.RemoveRange(i, 2);
        }
        for (int i = 0; i < toks.Count; i++)
        {
            int open = Next(toks, i);
            if (toks[i].Equals("left", StringComparison.OrdinalIgnoreCase) && open < toks.Count && toks[open] == "(")
            {
                toks[i] = "substr";
                for (int j = open + 1, depth = 0; j < toks.Count; j++)
                {
                    if (toks[j] == "(") depth++;
                    else if (toks[j] == ")" && depth-- == 0) break;
                    else if (toks[j] == "," && depth == 0) { toks.Insert(j + 1, "1,"); break; }
                }
            }
        }
        HashSet<string> textCols = null;
        for (int i = 0; i < toks.Count; i++)
        {
            if (toks[i] != "+") continue;
            int a = Prev(toks, i), b = Next(toks, i);
            if (a < 0 || b >= toks.Count || !(IsIdent(toks[a]) || toks[a].StartsWith("'") || toks[a] == ")")) continue;
            textCols = textCols ?? TextColumns();
            if (IsStringLeft(toks, a, textCols) || IsStringRight(toks, b, textCols)) toks[i] = "||";
        }
        return string.Concat(toks);
    }

    static string Name(string tok)
    {
        return tok.StartsWith("\"") ? tok.Substring(1, tok.Length - 2) : tok;
    }

    static bool IsIdent(string tok)
    {
        return tok.StartsWith("\"") || char.IsLetter(tok[0]) || tok[0] == '_' || tok[0] == '@';
    }

    static int Next(List<string> toks, int i)
    {
        do i++; while (i < toks.Count && (toks[i].Trim() == "" || toks[i].StartsWith("--") || toks[i].StartsWith("/*")));
        return i;
    }

    static int Prev(List<string> toks, int i)
    {
        do i--; while (i >= 0 && (toks[i].Trim() == "" || toks[i].StartsWith("--") || toks[i].StartsWith("/*")));
        return i;
    }

    static bool IsStringLeft(List<string> toks, int a, HashSet<string> textCols)
    {
        if (toks[a].StartsWith("'")) return true;
        if (toks[a] != ")") return textCols.Contains(Name(toks[a]));
        for (int depth = 0; a >= 0; a--)
        {
            if (toks[a] == ")") depth++;
            else if (toks[a] == "(" && --depth == 0) break;
        }
        int f = Prev(toks, a);
        return f >= 0 && StringFuncs.Contains(toks[f]);
    }

    static bool IsStringRight(List<string> toks, int b, HashSet<string> textCols)
    {
        if (toks[b].StartsWith("'")) return true;
        if (!IsIdent(toks[b])) return false;
        int n = Next(toks, b);
        if (n < toks.Count && toks[n] == "(") return StringFuncs.Contains(toks[b]);
        if (n < toks.Count && toks[n] == ".") return IsStringRight(toks, Next(toks, n), textCols);
        return textCols.Contains(Name(toks[b]));
    }

    // Names of the character columns of every table and view in the open catalog and the attached ones.
    HashSet<string> TextColumns()
    {
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var schemas = new List<string>();
        var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA database_list";
        using (var r = cmd.ExecuteReader()) while (r.Read()) schemas.Add(r.GetString(1));
        foreach (string s in schemas)
        {
            cmd.CommandText = "SELECT p.name, p.type FROM \"" + s + "\".sqlite_master m JOIN pragma_table_info(m.name, '" + s
                + "') p WHERE m.type IN ('table', 'view')";
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string type = r.IsDBNull(1) ? "" : r.GetString(1).ToUpperInvariant();
                    if (type.Contains("CHAR") || type.Contains("TEXT") || type.Contains("CLOB")) cols.Add(r.GetString(0));
                }
            }
        }
        return cols;
    }
}

// Stand-in for Microsoft SQL Server for local runs and tests; not the real server.
// Speaks as much TDS 7.4 (MS-TDS) as ZenmeZa's SqlClient calls need and runs their T-SQL on an
// in-memory SQLite database, rewritten by a few regular expressions. Loads src/Banco/SELVANOR.sql,
// src/Banco/SELVANOR_SAC.sql (attached as SELVANOR_SAC) and stubs/SqlServer/dados.sql at start.
// Usage: SqlServer <port>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Servidor
{
    static readonly SqliteConnection Db = new("Data Source=:memory:");
    static readonly Dictionary<string, string> Logins = new(StringComparer.OrdinalIgnoreCase);
    // Stored procedures and scalar functions: parameter names and body (a function's RETURN expression).
    static readonly Dictionary<string, (string[] Pars, string Corpo)> Rotinas = new(StringComparer.OrdinalIgnoreCase);
    static readonly string[] Bancos = { "", "master", "SELVANOR", "SELVANOR_IMAGEM", "SELVANOR_SAC" };
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    static readonly DateTime Dia0 = new(1900, 1, 1);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    static void Main(string[] a)
    {
        // With no argument it listens on 14330, while a default SQL Server instance uses 1433.
        int porta = a.Length > 0 ? int.Parse(a[0]) : 14330;
        var raiz = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "src/Banco/SELVANOR.sql")))
            raiz = Path.GetDirectoryName(raiz.TrimEnd('/')) ?? throw new Exception("src/Banco/SELVANOR.sql not found");
        Db.Open();
        Carregar(Path.Combine(raiz, "src/Banco/SELVANOR.sql"), "");
        new SqliteCommand("ATTACH DATABASE ':memory:' AS SELVANOR_SAC", Db).ExecuteNonQuery();
        Carregar(Path.Combine(raiz, "src/Banco/SELVANOR_SAC.sql"), "SELVANOR_SAC.");
        Carregar(Path.Combine(raiz, "stubs/SqlServer/dados.sql"), "");
        var ouvinte = new TcpListener(IPAddress.Loopback, porta);
        ouvinte.Start();
        Console.WriteLine($"SQL Server stand-in (SQLite) listening on 127.0.0.1:{porta}");
        while (true)
        {
            var c = ouvinte.AcceptTcpClient();
            new Thread(() => Atender(c)) { IsBackground = true }.Start();
        }
    }

    // Runs a T-SQL file batch by batch (GO lines); esquema prefixes its tables (the attached database).
    static void Carregar(string arquivo, string esquema)
    {
        foreach (var lote in Regex.Split(File.ReadAllText(arquivo), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            var sql = Traduzir(Regex.Replace(lote, @"CREATE\s+TABLE\s+", "CREATE TABLE " + esquema, I));
            if (sql.Trim().Length > 0) new SqliteCommand(sql, Db).ExecuteNonQuery();
        }
    }

    // T-SQL to SQLite, as far as the program's SQL, the schema and the data use it.
    static string Traduzir(string s)
    {
        // Logins exist only in this dictionary and are compared as plain text, with none of SQL
        // Server's roles, permissions or database users.
        s = Regex.Replace(s, @"CREATE\s+LOGIN\s+\[?(\w+)\]?\s+WITH\s+PASSWORD\s*=\s*'([^']*)'\s*;?",
            m => { Logins[m.Groups[1].Value] = m.Groups[2].Value; return ""; }, I);
        s = Regex.Replace(s, @"\bdbo\.", "", I);
        s = Regex.Replace(s, @"\b(\w+)\.\.", "$1.");
        s = Regex.Replace(s, @"\bSELVANOR\.", "main.", I);
        var m = Regex.Match(s, @"\bCREATE\s+FUNCTION\s+(\w+)(.*?)\bRETURNS\b.*?\bRETURN\b(.*)\bEND\b", I);
        if (!m.Success) m = Regex.Match(s, @"\bCREATE\s+PROC\w*\s+(\w+)(.*?)\bAS\b(.*)", I);
        if (m.Success)
        {
            Rotinas[m.Groups[1].Value] = (Regex.Matches(m.Groups[2].Value, @"@\w+").Select(p => p.Value).ToArray(), m.Groups[3].Value);
            return "";
        }
        s = Regex.Replace(s, @"^\s*EXEC(?:UTE)?\s+(\w+)(.*)$", e => Chamar(e.Groups[1].Value, e.Groups[2].Value), I);
        foreach (var f in Rotinas.Keys)
            s = Regex.Replace(s, $@"\b{f}\s*\(([^()]*)\)", e => "(" + Chamar(f, e.Groups[1].Value) + ")", I);
        s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", I);
        s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "(datetime('now','localtime'))", I);
        s = Regex.Replace(s, @"\b0x([0-9a-f]*)", "X'$1'", I);
        s = Regex.Replace(s, @"\(\s*max\s*\)", "", I);
        s = Regex.Replace(s, @"\bint\s+IDENTITY\s*\([^)]*\)\s*PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
        var top = Regex.Match(s, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", I);
        if (top.Success)
            s = s.Remove(top.Index, top.Length).Insert(top.Index, "SELECT ").TrimEnd().TrimEnd(';') + "\nLIMIT " + top.Groups[1].Value;
        return s;
    }

    // A procedure's or function's body with its parameters replaced by the call's arguments.
    static string Chamar(string nome, string args)
    {
        if (!Rotinas.TryGetValue(nome, out var r)) throw new Exception($"Could not find stored procedure '{nome}'.");
        var vs = args.Trim().Length == 0 ? Array.Empty<string>() : args.Split(',', StringSplitOptions.TrimEntries);
        var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Routines are expanded as text and not executed. Arguments are split at every comma, and
        // a parameter with no argument becomes NULL, where SQL Server raises an error for a
        // missing parameter that has no default.
        for (int i = 0; i < r.Pars.Length; i++) mapa[r.Pars[i]] = i < vs.Length ? vs[i] : "NULL";
        return Regex.Replace(r.Corpo, @"@\w+", p => mapa.GetValueOrDefault(p.Value, p.Value));
    }

    static void Atender(TcpClient cliente)
    {
        int tamanho = 4096;
        cliente.NoDelay = true;
        try
        {
            using var rede = cliente.GetStream();
            while (true)
            {
                var (tipo, d) = Ler(rede);
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                bool fechar = false;
                int novo = tamanho;
                int U(int o) => d[o] | d[o + 1] << 8;
                switch (tipo)
                {
                    case 0x12: // PRELOGIN: VERSION 15.0.2000, ENCRYPTION NOT_SUP, MARS off
                        w.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0 });
                        break;
                    case 0x10: // LOGIN7
                        string Campo(int k) => Encoding.Unicode.GetString(d, U(36 + 4 * k), U(38 + 4 * k) * 2);
                        var senha = d.AsSpan(U(44), U(46) * 2).ToArray().Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
                        string usuario = Campo(1), banco = Campo(8);
                        // Only the names in Bancos are accepted, and an empty database name opens
                        // SELVANOR, whereas SQL Server uses the login's default database.
                        if (!Logins.TryGetValue(usuario, out var certa) || certa != Encoding.Unicode.GetString(senha))
                            fechar = Erro(w, 18456, 14, $"Login failed for user '{usuario}'.", 0xFD);
                        else if (!Bancos.Contains(banco, StringComparer.OrdinalIgnoreCase))
                            fechar = Erro(w, 4060, 11, $"Cannot open database \"{banco}\" requested by the login. The login failed.", 0xFD);
                        else
                        {
                            novo = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
                            Token(w, 0xE3, e => { e.Write((byte)1); BV(e, banco == "" ? "SELVANOR" : banco); BV(e, "master"); });
                            Token(w, 0xE3, e => { e.Write((byte)7); e.Write((byte)5); e.Write(Collation); e.Write((byte)0); });
                            Token(w, 0xAD, e => { e.Write((byte)1); e.Write(new byte[] { 0x74, 0, 0, 4 }); BV(e, "Microsoft SQL Server"); e.Write(new byte[] { 15, 0, 7, 0xD0 }); });
                            Token(w, 0xE3, e => { e.Write((byte)4); BV(e, novo.ToString()); BV(e, tamanho.ToString()); });
                            Done(w, 0xFD, 0, 0);
                        }
                        break;
                    case 1: // SQL batch: ALL_HEADERS, then the text
                        Consultar(w, Encoding.Unicode.GetString(d, BitConverter.ToInt32(d, 0), d.Length - BitConverter.ToInt32(d, 0)), new(), false);
                        break;
                    case 3: // RPC: sp_executesql (ProcID 10) with statement, declarations, values
                        int p = BitConverter.ToInt32(d, 0), n = U(p);
                        string proc = n == 0xFFFF ? (U(p + 2) == 10 ? "sp_executesql" : "#" + U(p + 2)) : Encoding.Unicode.GetString(d, p + 2, n * 2);
                        p += (n == 0xFFFF ? 4 : 2 + n * 2) + 2;
                        var pars = new List<(string, object)>();
                        while (p < d.Length)
                        {
                            var nome = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
                            p += 2 + d[p] * 2;
                            pars.Add((nome, Valor(d, ref p)));
                        }
                        // Any RPC other than sp_executesql fails with error 2812, and the
                        // declarations parameter is skipped, so types come from the values alone.
                        // SQL Server runs any procedure by RPC.
                        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || pars.Count < 1)
                            Erro(w, 2812, 16, $"Could not find stored procedure '{proc}'.", 0xFE);
                        else Consultar(w, (string)pars[0].Item2, pars.Skip(2).ToList(), true);
                        break;
                    case 6: // attention
                        Done(w, 0xFD, 0x20, 0);
                        break;
                    // Any other packet type, such as a transaction manager request or bulk load,
                    // closes the connection without a reply.
                    default:
                        return;
                }
                Enviar(rede, ms.ToArray(), tamanho);
                tamanho = novo;
                if (fechar) return;
            }
        }
        catch (Exception) { }
        finally { cliente.Close(); }
    }

    // One TDS message (its packets joined).
    static (int, byte[]) Ler(Stream s)
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        do
        {
            s.ReadExactly(h);
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            s.ReadExactly(b);
            ms.Write(b);
        } while ((h[1] & 1) == 0);
        return (h[0], ms.ToArray());
    }

    static void Enviar(Stream s, byte[] d, int tamanho)
    {
        var ms = new MemoryStream();
        int o = 0, id = 1;
        do
        {
            int n = Math.Min(tamanho - 8, d.Length - o);
            ms.Write(new byte[] { 4, (byte)(o + n >= d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
            ms.Write(d, o, n);
            o += n;
        } while (o < d.Length);
        s.Write(ms.ToArray());
    }

    // An RPC parameter's TYPE_INFO and value.
    static object Valor(byte[] d, ref int p)
    {
        int t = d[p++];
        if (t is 0x26 or 0x68 or 0x6F) // INTN, BITN, DATETIMN
        {
            int n = d[p + 1];
            p += 2 + n;
            int o = p - n;
            if (n == 0) return DBNull.Value;
            if (t == 0x6F) // days since 1900-01-01, 1/300 s
            {
                var dt = Dia0.AddDays(BitConverter.ToInt32(d, o)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, o + 4) * 10 / 3.0));
                return dt.ToString(dt.Millisecond > 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss", Inv);
            }
            return n switch { 1 => d[o], 2 => BitConverter.ToInt16(d, o), 4 => BitConverter.ToInt32(d, o), _ => BitConverter.ToInt64(d, o) };
        }
        // Other parameter types, such as decimal, float or date, raise an error here, though SQL
        // Server accepts them.
        if (t is not (0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD)) throw new Exception($"Parameter type 0x{t:X2} not supported.");
        bool plp = d[p] == 0xFF && d[p + 1] == 0xFF;
        p += t is 0xA5 or 0xAD ? 2 : 7;
        var ms = new MemoryStream();
        if (plp) // PLP: total length, then chunks up to a zero-length one
        {
            if (BitConverter.ToInt64(d, p) == -1) { p += 8; return DBNull.Value; }
            for (p += 8; BitConverter.ToInt32(d, p) > 0; p += 4 + BitConverter.ToInt32(d, p))
                ms.Write(d, p + 4, BitConverter.ToInt32(d, p));
            p += 4;
        }
        else
        {
            int n = BitConverter.ToUInt16(d, p);
            p += 2;
            if (n == 0xFFFF) return DBNull.Value;
            ms.Write(d, p, n);
            p += n;
        }
        var b = ms.ToArray();
        return t switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(b), 0xA7 or 0xAF => Encoding.Latin1.GetString(b), _ => b };
    }

    // Runs one statement; inside an RPC its DONE is DONEINPROC, followed by RETURNSTATUS and DONEPROC.
    static void Consultar(BinaryWriter w, string sql, List<(string, object)> pars, bool rpc)
    {
        var ms = new MemoryStream();
        var r = new BinaryWriter(ms);
        try
        {
            // All connections share one in-memory database, and their statements run one at a time
            // under this lock.
            lock (Db)
            {
                using var cmd = new SqliteCommand(Traduzir(sql), Db);
                foreach (var (n, v) in pars) cmd.Parameters.AddWithValue(n, v);
                using var leitor = cmd.ExecuteReader();
                int nc = leitor.FieldCount;
                if (nc == 0)
                {
                    leitor.Close();
                    Done(r, rpc ? 0xFF : 0xFD, 0x10 | (rpc ? 1 : 0), Math.Max(leitor.RecordsAffected, 0));
                }
                else
                {
                    var tipos = new string[nc];
                    for (int i = 0; i < nc; i++) try { tipos[i] = leitor.GetDataTypeName(i).ToLowerInvariant(); } catch { tipos[i] = ""; }
                    var linhas = new List<object[]>();
                    while (leitor.Read()) { var o = new object[nc]; leitor.GetValues(o); linhas.Add(o); }
                    // Column kinds: i int, b bit, d datetime, x varbinary, s nvarchar
                    var k = new char[nc];
                    r.Write((byte)0x81);
                    r.Write((ushort)nc);
                    for (int i = 0; i < nc; i++)
                    {
                        var v = linhas.Select(l => l[i]).FirstOrDefault(x => x is not DBNull);
                        var t = tipos[i];
                        // Columns go out only as int, bit, datetime, varbinary or nvarchar.
                        // Integers are sent as 4 bytes, so values beyond int range are cut, and
                        // types such as decimal arrive as text.
                        k[i] = t.Contains("date") ? 'd' : t.Contains("bit") ? 'b' : v is byte[] || t.Contains("binary") ? 'x' : v is long || t.Contains("int") ? 'i' : 's';
                        r.Write(0);
                        r.Write((ushort)1);
                        r.Write(k[i] switch
                        {
                            'i' => new byte[] { 0x26, 4 },
                            'b' => new byte[] { 0x68, 1 },
                            'd' => new byte[] { 0x6F, 8 },
                            'x' => new byte[] { 0xA5, 0x40, 0x1F },
                            _ => new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray(),
                        });
                        BV(r, leitor.GetName(i));
                    }
                    foreach (var l in linhas)
                    {
                        r.Write((byte)0xD1);
                        for (int i = 0; i < nc; i++)
                        {
                            var v = l[i];
                            if (v is DBNull) { if (k[i] == 'x' || k[i] == 's') r.Write((ushort)0xFFFF); else r.Write((byte)0); continue; }
                            switch (k[i])
                            {
                                case 'i': r.Write((byte)4); r.Write((int)Convert.ToInt64(v)); break;
                                case 'b': r.Write((byte)1); r.Write((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); break;
                                case 'd':
                                    var t = DateTime.Parse(Convert.ToString(v, Inv), Inv);
                                    r.Write((byte)8);
                                    r.Write((t.Date - Dia0).Days);
                                    r.Write((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                                    break;
                                default:
                                    var b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, Inv));
                                    r.Write((ushort)b.Length);
                                    r.Write(b);
                                    break;
                            }
                        }
                    }
                    Done(r, rpc ? 0xFF : 0xFD, 0x10 | (rpc ? 1 : 0), linhas.Count, 0xC1);
                }
            }
            w.Write(ms.ToArray());
            if (rpc)
            {
                // The return status is always 0.
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
        }
        catch (Exception e)
        {
            // Any failure, SQLite errors included, is sent as error 50000 with the exception's
            // text, not with SQL Server's own error number.
            Erro(w, 50000, 16, e.Message, rpc ? 0xFE : 0xFD);
        }
    }

    // ERROR token, then the closing DONE/DONEPROC with the error bit.
    static bool Erro(BinaryWriter w, int numero, int classe, string msg, int done)
    {
        Token(w, 0xAA, e => { e.Write(numero); e.Write((byte)1); e.Write((byte)classe); e.Write((ushort)msg.Length); e.Write(Encoding.Unicode.GetBytes(msg)); BV(e, "ZENMEZA"); BV(e, ""); e.Write(1); });
        Done(w, done, 2, 0);
        return true;
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> corpo)
    {
        var ms = new MemoryStream();
        corpo(new BinaryWriter(ms));
        w.Write(token);
        w.Write((ushort)ms.Length);
        w.Write(ms.ToArray());
    }

    static void BV(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void Done(BinaryWriter w, int token, int status, long linhas, int comando = 0)
    {
        w.Write((byte)token);
        w.Write((ushort)status);
        w.Write((ushort)comando);
        w.Write(linhas);
    }
}

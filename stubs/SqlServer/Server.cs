// Stand-in for SQL Server on a machine without it: a TDS listener on 127.0.0.1 that signs logins
// in and answers the statements of the database install validator from a server file:
//
// <server version="11.0.2100.60" collation="SQL_Latin1_General_CP1_CI_AS">
//   <login name="sa" password="..." roles="sysadmin" />        SQL login
//   <login name="HOST\user" roles="dbcreator" />               Windows (integrated) login
//   <folder path="/srv/sql" />                                 where database files may be created
//   <database name="bpmaindb"><table name="dbversion"><row><Version>15.2</Version></row></table></database>
// </server>
//
// Usage: SqlServerStandIn.exe <port> <server file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SqlServerStandIn
{
    class Server
    {
        static readonly object fileLock = new object();
        readonly string file;

        Server(string file)
        {
            this.file = file;
        }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: SqlServerStandIn.exe <port> <server file>");
                return 1;
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            var server = new Server(args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
            }
        }

        XElement Load()
        {
            lock (fileLock)
                return XElement.Load(file);
        }

        void Save(XElement state)
        {
            lock (fileLock)
                state.Save(file);
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    var session = new Session(this);
                    byte type;
                    byte[] message;
                    while ((message = Tds.Read(stream, out type)) != null)
                    {
                        byte[] reply = session.Handle(type, message);
                        if (reply != null)
                            Tds.Write(stream, Tds.TabularResult, reply);
                        if (session.Closed)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Connection ended: " + ex.Message);
                }
            }
        }

        /// <summary>One client connection: its sign-in and the statements it sends.</summary>
        class Session
        {
            readonly Server server;
            string login;
            string database = "master";
            uint tdsVersion;
            bool spnego;
            string requestedDatabase;
            public bool Closed;

            public Session(Server server)
            {
                this.server = server;
            }

            public byte[] Handle(byte type, byte[] message)
            {
                switch (type)
                {
                    case Tds.PreLogin:
                        return PreLoginResponse(Version(server.Load()));
                    case Tds.Login7:
                        return Login(message);
                    case Tds.Sspi:
                        return Authenticate(Ntlm.FromSpnego(message, out spnego));
                    case Tds.SqlBatch:
                        return Batch(message);
                    default:
                        var tokens = new Tokens();
                        tokens.Message(true, 40000, 1, 16, "Unsupported request.");
                        tokens.Done(0x02, 0);
                        return tokens.ToArray();
                }
            }

            static string Version(XElement state)
            {
                return (string)state.Attribute("version") ?? "11.0.2100";
            }

            static byte[] PreLoginResponse(string version)
            {
                // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
                var options = new[] { Tokens.VersionBytes(version).Concat(new byte[2]).ToArray(), new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
                var data = new List<byte>();
                int offset = options.Length * 5 + 1;
                for (int i = 0; i < options.Length; i++)
                {
                    data.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)(options[i].Length >> 8), (byte)options[i].Length });
                    offset += options[i].Length;
                }
                data.Add(0xFF);
                foreach (byte[] option in options)
                    data.AddRange(option);
                return data.ToArray();
            }

            static string Text(byte[] message, int offsetField)
            {
                int offset = BitConverter.ToUInt16(message, offsetField);
                int length = BitConverter.ToUInt16(message, offsetField + 2);
                return Encoding.Unicode.GetString(message, offset, length * 2);
            }

            byte[] Login(byte[] message)
            {
                tdsVersion = BitConverter.ToUInt32(message, 4);
                requestedDatabase = Text(message, 68);
                if ((message[25] & 0x80) != 0)
                {
                    int offset = BitConverter.ToUInt16(message, 78), length = BitConverter.ToUInt16(message, 80);
                    byte[] negotiate = Ntlm.FromSpnego(message.Skip(offset).Take(length).ToArray(), out spnego);
                    var tokens = new Tokens();
                    tokens.Sspi(Ntlm.ToSpnego(Ntlm.Challenge(negotiate), spnego));
                    return tokens.ToArray();
                }
                string user = Text(message, 40);
                byte[] password = message.Skip(BitConverter.ToUInt16(message, 44)).Take(BitConverter.ToUInt16(message, 46) * 2)
                    .Select(b => { b ^= 0xA5; return (byte)((b << 4) | (b >> 4)); }).ToArray();
                XElement entry = Login(server.Load(), user);
                if (entry == null || (string)entry.Attribute("password") != Encoding.Unicode.GetString(password))
                    return LoginFailed(user);
                return LoggedIn(user);
            }

            static XElement Login(XElement state, string name)
            {
                return state.Elements("login").FirstOrDefault(l => string.Equals((string)l.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            }

            byte[] Authenticate(byte[] authenticate)
            {
                // Windows logins are checked by name only: any NTLM exchange whose user has a
                // login element signs in. SQL Server instead has Windows verify the NTLM response.
                string user = Ntlm.UserOf(authenticate);
                if (Login(server.Load(), user) == null)
                    return LoginFailed(user);
                return LoggedIn(user, spnego ? Ntlm.ToSpnego(null, true) : null);
            }

            byte[] LoginFailed(string user)
            {
                Closed = true;
                var tokens = new Tokens();
                tokens.Message(true, 18456, 1, 14, string.Format("Login failed for user '{0}'.", user));
                tokens.Done(0x02, 0);
                return tokens.ToArray();
            }

            byte[] LoggedIn(string user, byte[] finalToken = null)
            {
                XElement state = server.Load();
                if (!string.IsNullOrEmpty(requestedDatabase) && !string.Equals(requestedDatabase, "master", StringComparison.OrdinalIgnoreCase) && Database(state, requestedDatabase) == null)
                {
                    Closed = true;
                    var failed = new Tokens();
                    failed.Message(true, 4060, 1, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", requestedDatabase));
                    failed.Message(true, 18456, 1, 14, string.Format("Login failed for user '{0}'.", user));
                    failed.Done(0x02, 0);
                    return failed.ToArray();
                }
                login = user;
                var tokens = new Tokens();
                if (finalToken != null)
                    tokens.Sspi(finalToken);
                string name = string.IsNullOrEmpty(requestedDatabase) ? "master" : requestedDatabase;
                tokens.EnvChange(1, name, "master");
                database = name;
                tokens.Collation(Collations.Bytes((string)state.Attribute("collation")));
                tokens.Message(false, 5701, 2, 0, "Changed database context to '" + name + "'.");
                tokens.LoginAck(tdsVersion, Version(state));
                // The packet size is always reported as 4096, whatever the Login7 message asked
                // for. Tds.Write also always sends 4096-byte packets. SQL Server takes the packet
                // size that the client requests.
                tokens.EnvChange(4, "4096", "4096");
                tokens.Done(0, 0);
                return tokens.ToArray();
            }

            static XElement Database(XElement state, string name)
            {
                return state.Elements("database").FirstOrDefault(d => string.Equals((string)d.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            }

            bool InRole(XElement state, string role)
            {
                return HasRole(Login(state, login), role);
            }

            static bool HasRole(XElement entry, string role)
            {
                string roles = entry == null ? "" : (string)entry.Attribute("roles") ?? "";
                return roles.Split(',').Any(r => string.Equals(r.Trim(), role, StringComparison.OrdinalIgnoreCase));
            }

            byte[] Batch(byte[] message)
            {
                int headers = BitConverter.ToInt32(message, 0);
                string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                Console.WriteLine("{0}: {1}", login, sql);
                var tokens = new Tokens();
                try
                {
                    Execute(sql.Trim(), tokens);
                }
                catch (SqlError error)
                {
                    foreach (var e in error.Errors)
                        tokens.Message(true, e.Item1, 1, 16, e.Item2);
                    tokens.Done(0x02, 0);
                }
                return tokens.ToArray();
            }

            void Result(Tokens tokens, Column[] columns, IList<object[]> rows)
            {
                tokens.ColumnMetadata(columns);
                foreach (object[] row in rows)
                    tokens.Row(columns, row);
                tokens.Done(0x10, rows.Count);
            }

            void Execute(string sql, Tokens tokens)
            {
                XElement state = server.Load();
                Match m;
                if (Regex.IsMatch(sql, @"^SELECT\s+GETDATE\(\)\s*;?$", RegexOptions.IgnoreCase))
                {
                    Result(tokens, new[] { new Column("", typeof(DateTime)) }, new[] { new object[] { DateTime.Now } });
                }
                else if (Regex.IsMatch(sql, @"^SELECT\s+COLLATIONPROPERTY\(convert\(varchar\(50\),\s*\(select\s+databasepropertyex\('master',\s*'collation'\)\)\),\s*'CodePage'\)$", RegexOptions.IgnoreCase))
                {
                    Result(tokens, new[] { new Column("", typeof(int)) }, new[] { new object[] { Collations.CodePage((string)state.Attribute("collation")) } });
                }
                else if ((m = Regex.Match(sql, @"^exec\s+sp_helpsrvrolemember\s+'(\w+)'$", RegexOptions.IgnoreCase)).Success)
                {
                    string role = m.Groups[1].Value;
                    var rows = state.Elements("login")
                        .Where(l => HasRole(l, role))
                        .Select(l => new object[] { role, (string)l.Attribute("name"), Encoding.UTF8.GetBytes((string)l.Attribute("name")) }).ToList();
                    Result(tokens, new[] { new Column("ServerRole", typeof(string)), new Column("MemberName", typeof(string)), new Column("MemberSID", typeof(byte[])) }, rows);
                }
                else if ((m = Regex.Match(sql, @"^select\s+\*\s+from\s+(\w+)\s*;?$", RegexOptions.IgnoreCase)).Success)
                {
                    XElement db = Database(state, database);
                    XElement table = db == null ? null : db.Elements("table").FirstOrDefault(t => string.Equals((string)t.Attribute("name"), m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                    if (table == null)
                        throw new SqlError(208, string.Format("Invalid object name '{0}'.", m.Groups[1].Value));
                    // Columns are the distinct child element names of the rows, in order of first
                    // appearance, and every column is typed as nvarchar. SQL Server takes a
                    // table's columns and types from its schema. A row without a column's element
                    // gives null in that column.
                    Column[] columns = table.Elements("row").SelectMany(r => r.Elements()).Select(e => e.Name.LocalName).Distinct().Select(n => new Column(n, typeof(string))).ToArray();
                    Result(tokens, columns, table.Elements("row").Select(r => columns.Select(c => (object)(string)r.Element(c.Name)).ToArray()).ToList());
                }
                else if (Regex.IsMatch(sql, @"^CREATE\s+DATABASE\b", RegexOptions.IgnoreCase))
                {
                    CreateAndDrop(state, sql, tokens);
                }
                else if (sql.Contains("xp_regread") && (m = Regex.Match(sql, @"^(?:DECLARE\s+@\w+\s+NVARCHAR\(4000\)\s*)+(?<read>EXEC\s+master\.dbo\.xp_regread\s+N'HKEY_LOCAL_MACHINE',\s*N'(?<key>[^']*)',\s*N'(?<value>[^']*)',\s*@(?<var>\w+)\s+OUTPUT,\s*'no_output';\s*)+SELECT\s+(?<sum>.*?)\s+as\s+(?<name>\w+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    // The SSIS check: xp_regread of this machine's registry, the results joined.
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < m.Groups["read"].Captures.Count; i++)
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m.Groups["key"].Captures[i].Value.Replace(@"\\", @"\")))
                            values[m.Groups["var"].Captures[i].Value] = key == null ? null : key.GetValue(m.Groups["value"].Captures[i].Value) as string;
                    }
                    string result = string.Concat(Regex.Matches(m.Groups["sum"].Value, @"ISNULL\(@(\w+),''\)", RegexOptions.IgnoreCase).Cast<Match>()
                        .Select(v => values.ContainsKey(v.Groups[1].Value) ? values[v.Groups[1].Value] ?? "" : ""));
                    Result(tokens, new[] { new Column(m.Groups["name"].Value, typeof(string)) }, new[] { new object[] { result } });
                }
                else
                {
                    // Only the statement shapes matched above are run, compared by regular
                    // expression against the trimmed text. Any other batch gets error 2812, where
                    // SQL Server would run it.
                    throw new SqlError(2812, "The stand-in server does not run this statement: " + sql);
                }
            }

            /// <summary>The database creation script: CREATE DATABASE with its files, then DROP DATABASE.</summary>
            void CreateAndDrop(XElement state, string sql, Tokens tokens)
            {
                Match create = Regex.Match(sql, @"^CREATE\s+DATABASE\s+\[(?<name>[^\]]+)\](?<files>.*?);\s*(?:DROP\s+DATABASE\s+\[(?<drop>[^\]]+)\];?)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!create.Success)
                    throw new SqlError(102, "Incorrect syntax near 'DATABASE'.");
                string name = create.Groups["name"].Value;
                if (!InRole(state, "sysadmin") && !InRole(state, "dbcreator"))
                    throw new SqlError(262, "CREATE DATABASE permission denied in database 'master'.");
                if (Database(state, name) != null)
                    throw new SqlError(1802, string.Format("CREATE DATABASE failed. Database '{0}' already exists.", name));
                var files = Regex.Matches(create.Groups["files"].Value, @"FILENAME\s*=\s*N'((?:[^']|'')*)'", RegexOptions.IgnoreCase).Cast<Match>()
                    .Select(f => f.Groups[1].Value.Replace("''", "'").Replace('\\', '/')).ToList();
                var folders = state.Elements("folder").Select(f => ((string)f.Attribute("path")).TrimEnd('/')).ToList();
                foreach (string path in files)
                {
                    string folder = Path.GetDirectoryName(path);
                    if (!Directory.Exists(folder) || !folders.Any(f => (folder + "/").StartsWith(f + "/")))
                        throw new SqlError(Tuple.Create(5133, string.Format("Directory lookup for the file \"{0}\" failed with the operating system error 2(The system cannot find the file specified.).", path)),
                            Tuple.Create(1802, "CREATE DATABASE failed. Some file names listed could not be created. Check related errors."));
                }
                // Each file is created empty. SQL Server creates data and log files at their
                // configured sizes. The file paths are recorded under the new database element so
                // that a later DROP DATABASE can delete them.
                foreach (string path in files)
                    File.WriteAllBytes(path, new byte[0]);
                state.Add(new XElement("database", new XAttribute("name", name), files.Select(f => new XElement("file", f))));
                server.Save(state);
                tokens.Done(0x11, 0);
                if (!create.Groups["drop"].Success)
                    return;
                XElement db = Database(state, create.Groups["drop"].Value);
                if (db == null || (!InRole(state, "sysadmin") && !InRole(state, "dbcreator")))
                    throw new SqlError(3701, string.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", create.Groups["drop"].Value));
                foreach (XElement f in db.Elements("file"))
                    File.Delete(f.Value);
                db.Remove();
                server.Save(state);
                tokens.Done(0x10, 0);
            }
        }
    }

    class SqlError : Exception
    {
        public readonly Tuple<int, string>[] Errors;

        public SqlError(int number, string message) : this(Tuple.Create(number, message))
        {
        }

        public SqlError(params Tuple<int, string>[] errors) : base(errors[0].Item2)
        {
            Errors = errors;
        }
    }

    /// <summary>The code page and the TDS collation bytes of a collation name.</summary>
    static class Collations
    {
        static readonly Dictionary<string, int[]> windows = new Dictionary<string, int[]>
        {
            { "Latin1_General", new[] { 0x409, 1252 } }, { "Cyrillic_General", new[] { 0x419, 1251 } }, { "Hebrew", new[] { 0x40D, 1255 } },
            { "Japanese", new[] { 0x411, 932 } }, { "Chinese_PRC", new[] { 0x804, 936 } }, { "Korean_Wansung", new[] { 0x412, 949 } },
            { "Arabic", new[] { 0x401, 1256 } }, { "Greek", new[] { 0x408, 1253 } }, { "Turkish", new[] { 0x41F, 1254 } }, { "Polish", new[] { 0x415, 1250 } },
        };

        public static int CodePage(string collation)
        {
            Match sql = Regex.Match(collation ?? "", @"^SQL_\w+?_CP(\d+)_");
            if (sql.Success)
                return sql.Groups[1].Value == "1" ? 1252 : int.Parse(sql.Groups[1].Value);
            var entry = windows.FirstOrDefault(w => (collation ?? "").StartsWith(w.Key + "_"));
            return entry.Value == null ? 1252 : entry.Value[1];
        }

        public static byte[] Bytes(string collation)
        {
            if ((collation ?? "").StartsWith("SQL_"))
                return new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };
            var entry = windows.FirstOrDefault(w => (collation ?? "").StartsWith(w.Key + "_"));
            int lcid = entry.Value == null ? 0x409 : entry.Value[0];
            return new byte[] { (byte)lcid, (byte)(lcid >> 8), 0xD0, 0x00, 0x00 };
        }
    }
}

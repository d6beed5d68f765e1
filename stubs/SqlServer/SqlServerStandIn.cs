// 这是 Microsoft SQL Server 的替身（stand-in），不是 SQL Server：这台机器上没有 SQL Server。
// 它只讲 Mono 的 System.Data.SqlClient 为 DBControl 的调用所用的 TDS，把 SQL 交给 SQLite（Mono.Data.Sqlite）执行。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace LeaveMessageMVC.Stubs.SqlServer
{
    /// <summary>
    /// 这是一个代替SQL Server的类
    /// </summary>
    public static class SqlServerStandIn
    {
        /// <summary>
        /// 参数：端口、数据库文件、建表脚本
        /// </summary>
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args[2]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 这是一个在本机回环地址上开始监听的方法；新的数据库文件先执行建表脚本
        /// </summary>
        /// <param name="port">端口</param>
        /// <param name="dbFile">SQLite数据库文件</param>
        /// <param name="schemaFile">SQL Server建表脚本</param>
        public static void Start(int port, string dbFile, string schemaFile)
        {
            if (!File.Exists(dbFile))
            {
                using (SqliteConnection Db = new SqliteConnection("Data Source=" + dbFile))
                {
                    Db.Open();
                    foreach (string Stmt in Statements(File.ReadAllText(schemaFile)))
                        new SqliteCommand(Stmt, Db).ExecuteNonQuery();
                }
            }
            TcpListener Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient Client = Listener.AcceptTcpClient();
                    new Thread(() => Serve(Client, dbFile)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        //一个客户端连接对应一个SQLite连接，所以临时表只属于这个连接
        private static void Serve(TcpClient client, string dbFile)
        {
            using (client)
            using (SqliteConnection Db = new SqliteConnection("Data Source=" + dbFile))
            {
                Db.Open();
                Stream S = client.GetStream();
                try
                {
                    int Type;
                    byte[] M;
                    while ((M = ReadMessage(S, out Type)) != null)
                    {
                        MemoryStream Reply = new MemoryStream();
                        BinaryWriter W = new BinaryWriter(Reply);
                        if (Type == 0x12)
                        {
                            //PRELOGIN：VERSION、ENCRYPTION = 不支持、INSTOPT、THREADID、MARS
                            W.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                                                 15, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (Type == 0x10)
                        {
                            //LOGIN7：不检查用户；排序规则、LOGINACK、DONE
                            W.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                            string Name = "SQL Server stand-in";
                            W.Write((byte)0xAD);
                            W.Write((short)(10 + Name.Length * 2));
                            W.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            Text(W, Name, 1);
                            W.Write(new byte[] { 15, 0, 0, 0 });
                            Done(W, 0xFD, 0, 0, 0);
                        }
                        else if (Type == 0x01)
                        {
                            int At = BitConverter.ToInt32(M, 0);
                            Run(Db, W, Encoding.Unicode.GetString(M, At, M.Length - At), new Dictionary<string, string>(), false);
                        }
                        else if (Type == 0x03)
                        {
                            //sp_executesql：@stmt、@params，然后是带名字的参数
                            int At = BitConverter.ToInt32(M, 0) + 6;
                            List<KeyValuePair<string, string>> Paras = new List<KeyValuePair<string, string>>();
                            while (At < M.Length)
                            {
                                string ParaName = Encoding.Unicode.GetString(M, At + 1, M[At] * 2);
                                At += 1 + M[At] * 2;
                                Paras.Add(new KeyValuePair<string, string>(ParaName, Value(M, ref At)));
                            }
                            // Each parameter is bound to SQLite as a string, whatever type @params
                            // declares, while SQL Server keeps the declared parameter types.
                            Run(Db, W, Paras[0].Value, Paras.Skip(2).ToDictionary(x => x.Key, x => x.Value), true);
                        }
                        else if (Type == 0x06)
                        {
                            Done(W, 0xFD, 0x20, 0, 0);
                        }
                        Send(S, Reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    //客户端直接断开连接
                }
            }
        }

        //读取一条可能跨多个包的消息，连接关闭时返回null
        private static byte[] ReadMessage(Stream s, out int type)
        {
            MemoryStream Message = new MemoryStream();
            byte[] Header = new byte[8];
            do
            {
                byte[] Body = Fill(s, Header) ? new byte[(Header[2] << 8 | Header[3]) - 8] : null;
                if (Body == null || !Fill(s, Body))
                {
                    type = 0;
                    return null;
                }
                Message.Write(Body, 0, Body.Length);
            } while ((Header[1] & 1) == 0);
            type = Header[0];
            return Message.ToArray();
        }

        private static bool Fill(Stream s, byte[] buffer)
        {
            for (int n = 0, r; n < buffer.Length; n += r)
            {
                if ((r = s.Read(buffer, n, buffer.Length - n)) <= 0)
                    return false;
            }
            return true;
        }

        //以类型0x04、每包最多4096字节发送回复
        private static void Send(Stream s, byte[] data)
        {
            for (int At = 0, Id = 1; ; At += 4088, Id++)
            {
                int N = Math.Min(4088, data.Length - At);
                bool Last = At + N >= data.Length;
                byte[] Packet = new byte[N + 8];
                Packet[0] = 4;
                Packet[1] = (byte)(Last ? 1 : 0);
                Packet[2] = (byte)((N + 8) >> 8);
                Packet[3] = (byte)(N + 8);
                Packet[6] = (byte)Id;
                Array.Copy(data, At, Packet, 8, N);
                s.Write(Packet, 0, Packet.Length);
                if (Last)
                    return;
            }
        }

        //读取一个NVARCHAR或NTEXT参数值（长的为PLP），NULL返回null
        private static string Value(byte[] m, ref int at)
        {
            byte[] Data;
            if (m[at + 1] == 0x63)
            {
                int N = BitConverter.ToInt32(m, at + 11);
                Data = N < 0 ? null : m.Skip(at + 15).Take(N).ToArray();
                at += 15 + Math.Max(N, 0);
            }
            else if (BitConverter.ToUInt16(m, at + 2) != 0xFFFF)
            {
                int N = BitConverter.ToUInt16(m, at + 9);
                Data = N == 0xFFFF ? null : m.Skip(at + 11).Take(N).ToArray();
                at += 11 + (N == 0xFFFF ? 0 : N);
            }
            else
            {
                bool Null = BitConverter.ToInt64(m, at + 9) == -1;
                MemoryStream Chunks = new MemoryStream();
                at += 17;
                for (int N; !Null && (N = BitConverter.ToInt32(m, at)) > 0; at += 4 + N)
                    Chunks.Write(m, at + 4, N);
                at += Null ? 0 : 4;
                Data = Null ? null : Chunks.ToArray();
            }
            return Data == null ? null : Encoding.Unicode.GetString(Data);
        }

        //按分号拆成语句，并翻译每一条
        private static string[] Statements(string sql)
        {
            return sql.Split(';').Select(x => x.Trim()).Where(x => x != "").Select(Translate).ToArray();
        }

        //SQLite没有的：top n、#临时表、nvarchar(max)
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\(max\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"create\s+table\s+#", "create temp table ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"#(\w)", "$1");
            return Regex.Replace(sql, @"^select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// 这是一个逐条执行批处理语句并写回结果集、行数或错误的方法
        /// </summary>
        private static void Run(SqliteConnection db, BinaryWriter w, string sql, Dictionary<string, string> paras, bool rpc)
        {
            // SQL Server parses a batch as a whole; here the text is cut at every semicolon, even
            // one inside a quoted string, and each piece is rewritten by Translate before SQLite
            // runs it.
            string[] Stmts = Statements(sql);
            int Token = rpc ? 0xFF : 0xFD;
            int Status = 0;
            for (int i = 0; i < Stmts.Length; i++)
            {
                int More = rpc || i < Stmts.Length - 1 ? 1 : 0;
                string Stmt = Stmts[i];
                Console.WriteLine(Stmt);
                SqliteCommand Cmd = new SqliteCommand(Stmt, db);
                foreach (KeyValuePair<string, string> Para in paras)
                    Cmd.Parameters.AddWithValue(Para.Key, Para.Value);
                string Verb = Stmt.Split(' ', '\t', '\r', '\n')[0].ToLower();
                int Kind = Array.IndexOf(new[] { "insert", "delete", "update" }, Verb);
                try
                {
                    // A result set comes back only when a statement's first word is select,
                    // whereas SQL Server returns rows from any statement that produces them, such
                    // as one starting with WITH.
                    if (Verb == "select")
                    {
                        Done(w, Token, 0x10 | More, 0xC1, Rows(w, Cmd));
                    }
                    else
                    {
                        if (Verb == "insert")
                            ToDateTime(db, Stmt, Cmd);
                        int N = Cmd.ExecuteNonQuery();
                        if (Kind < 0)
                            Done(w, Token, More, 0, 0);
                        else
                            Done(w, Token, 0x10 | More, 0xC3 + Kind, N);
                    }
                }
                catch (Exception e)
                {
                    //以SQL Server错误（级别16）返回，连接仍可用
                    MemoryStream Body = new MemoryStream();
                    BinaryWriter B = new BinaryWriter(Body);
                    // Every failure is sent as error number 50000, state 1, severity 16 with
                    // SQLite's message text, while SQL Server sends a number specific to each kind
                    // of error.
                    B.Write(50000);
                    B.Write(new byte[] { 1, 16 });
                    Text(B, e.Message, 2);
                    B.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                    w.Write((byte)0xAA);
                    w.Write((short)Body.Length);
                    w.Write(Body.ToArray());
                    Status = 2;
                    Done(w, Token, 2 | (rpc ? 1 : 0), 0, 0);
                    break;
                }
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, Status, 0, 0);
            }
        }

        //SQL Server把写入datetime列的字符串转换成datetime，所以ORDER BY按时间排序
        private static void ToDateTime(SqliteConnection db, string stmt, SqliteCommand cmd)
        {
            // Only the form INSERT INTO table VALUES (...) with bare parameter names is converted;
            // a column list, an UPDATE or a literal keeps the string as written, unlike SQL
            // Server, which converts the value for a datetime column in every case.
            Match Insert = Regex.Match(stmt, @"^insert\s+into\s+(\S+)\s+values\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!Insert.Success)
                return;
            string[] Values = Insert.Groups[2].Value.Split(',').Select(x => x.Trim()).ToArray();
            using (SqliteDataReader R = new SqliteCommand("select * from " + Insert.Groups[1].Value + " limit 0", db).ExecuteReader())
            {
                for (int i = 0; i < Values.Length && i < R.FieldCount; i++)
                {
                    if (R.GetFieldType(i) == typeof(DateTime) && cmd.Parameters.Contains(Values[i]) && cmd.Parameters[Values[i]].Value is string)
                        cmd.Parameters[Values[i]].Value = DateTime.Parse((string)cmd.Parameters[Values[i]].Value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
            }
        }

        //写出结果集：文本为nvarchar(max)，整数为int，datetime列为datetime；返回行数
        private static int Rows(BinaryWriter w, SqliteCommand cmd)
        {
            using (SqliteDataReader R = cmd.ExecuteReader())
            {
                //整数一律按int写出
                Type[] Types = Enumerable.Range(0, R.FieldCount).Select(R.GetFieldType).Select(x => x == typeof(int) ? typeof(long) : x).ToArray();
                w.Write((byte)0x81);
                w.Write((short)R.FieldCount);
                for (int i = 0; i < R.FieldCount; i++)
                {
                    w.Write(0);
                    w.Write((short)1);
                    if (Types[i] == typeof(DateTime))
                        w.Write(new byte[] { 0x6F, 8 });
                    else if (Types[i] == typeof(long))
                        w.Write(new byte[] { 0x26, 4 });
                    else
                        w.Write(new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                    Text(w, R.GetName(i), 1);
                }
                int Count = 0;
                for (; R.Read(); Count++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < R.FieldCount; i++)
                    {
                        object V = R.GetValue(i);
                        if (Types[i] == typeof(DateTime))
                        {
                            w.Write((byte)(V is DBNull ? 0 : 8));
                            if (V is DBNull)
                                continue;
                            DateTime D = (DateTime)V;
                            w.Write((D.Date - new DateTime(1900, 1, 1)).Days);
                            w.Write((int)Math.Round(D.TimeOfDay.TotalMilliseconds * 0.3));
                        }
                        else if (Types[i] == typeof(long))
                        {
                            w.Write((byte)(V is DBNull ? 0 : 4));
                            if (!(V is DBNull))
                                w.Write(Convert.ToInt32(V));
                        }
                        else if (V is DBNull)
                        {
                            w.Write(-1L);
                        }
                        else
                        {
                            byte[] Data = Encoding.Unicode.GetBytes(Convert.ToString(V, CultureInfo.InvariantCulture));
                            w.Write((long)Data.Length);
                            if (Data.Length > 0)
                            {
                                w.Write(Data.Length);
                                w.Write(Data);
                            }
                            w.Write(0);
                        }
                    }
                }
                return Count;
            }
        }

        //DONE、DONEINPROC、DONEPROC：状态、命令、行数
        private static void Done(BinaryWriter w, int token, int status, int command, long count)
        {
            w.Write((byte)token);
            w.Write((short)status);
            w.Write((short)command);
            w.Write(count);
        }

        //UTF-16文本，前面是1或2字节的字符数
        private static void Text(BinaryWriter w, string text, int countBytes)
        {
            if (countBytes == 1)
                w.Write((byte)text.Length);
            else
                w.Write((short)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}

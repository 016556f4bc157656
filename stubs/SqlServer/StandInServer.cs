// Stand-in for SQL Server for the Valbeto Reporting ETL's runs and tests. It is NOT SQL Server and runs no SQL:
// it speaks enough TDS 7.4 for System.Data.SqlClient, writes every request down in a journal and answers from the rules.
// This file: the listener, the sessions and the handling of each kind of request.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class StandInServer : IDisposable
    {
        readonly int port;
        readonly TextWriter journal;
        readonly object journalLock = new object();
        readonly ConcurrentDictionary<Session, bool> sessions = new ConcurrentDictionary<Session, bool>();
        volatile Rules rules;
        volatile bool disposed;
        TcpListener listener;
        int lastSpid = 50;

        public StandInServer(int port, Rules rules, TextWriter journal)
        {
            this.port = port;
            this.rules = rules ?? throw new ArgumentNullException(nameof(rules));
            this.journal = journal ?? TextWriter.Null;
        }

        /// <summary>The rules in force; may be swapped while running (each request uses the current value).</summary>
        public Rules Rules { get => rules; set => rules = value ?? throw new ArgumentNullException(nameof(value)); }

        public void Start()
        {
            // The listener binds to the loopback address only, so clients on other machines cannot
            // connect as they could to a SQL Server listening on the network.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "SqlServerStandIn accept " + port }.Start();
        }

        void AcceptLoop()
        {
            while (!disposed)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) when (disposed) { return; }
                catch (SocketException) { Thread.Sleep(50); continue; }
                var session = new Session(this, client, Interlocked.Increment(ref lastSpid));
                sessions[session] = true;
                new Thread(() =>
                {
                    try { session.Run(); }
                    finally { sessions.TryRemove(session, out _); session.Close(); }
                }) { IsBackground = true, Name = "SqlServerStandIn session" }.Start();
            }
        }

        public void Dispose()
        {
            disposed = true;
            try { listener?.Stop(); } catch (Exception) { }
            foreach (Session s in sessions.Keys) s.Close();
        }

        internal void Journal(StringBuilder entry)
        {
            lock (journalLock)
            {
                journal.Write(entry.ToString());
                journal.Flush();
            }
        }
    }

    /// <summary>One client connection: reads TDS messages and answers each in turn.</summary>
    internal sealed class Session
    {
        const string ServerName = "SqlServerStandIn";
        const int Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const int More = 0x01, Error = 0x02, Count = 0x10, Attention = 0x20;
        const int CmdSelect = 0xC1, CmdInsert = 0xC3, CmdUpdate = 0xC5, CmdExecute = 0xE0;

        static readonly Regex FmtOnly = new Regex(@"SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex InsertBulk = new Regex(@"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Use = new Regex(@"^\s*use\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        static readonly string[] ProcNames = { "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
            "sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute",
            "sp_prepexec", "sp_prepexecrpc", "sp_unprepare" };

        readonly StandInServer server;
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly int spid;
        int packetSize = 4096, nextPacketSize;
        byte packetId;
        string database = "master", loginDatabase = "master";
        string bulkTable;
        long transaction, lastTransaction;

        public Session(StandInServer server, TcpClient client, int spid)
        {
            this.server = server;
            this.client = client;
            this.spid = spid;
            client.NoDelay = true;
            stream = client.GetStream();
        }

        public void Close() { try { client.Close(); } catch (Exception) { } }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(out int type, out int status);
                    if (message == null) return;
                    var w = new TdsWriter();
                    if ((status & 0x08) != 0) transaction = 0;
                    // A connection reset sets back only the database here, plus the transaction
                    // for the 0x08 bit. SQL Server also resets SET options, temporary tables and
                    // other session state.
                    if ((status & 0x18) != 0 && database != loginDatabase) // RESETCONNECTION(SKIPTRAN): back to the login's database
                    {
                        w.EnvChange(1, loginDatabase, database);
                        database = loginDatabase;
                    }
                    try
                    {
                        switch (type)
                        {
                            case 0x12: w = PreLogin(); break;
                            case 0x10: Login(message, w); break;
                            case 0x01: Batch(message, w); break;
                            case 0x03: Rpc(message, w); break;
                            case 0x07: BulkLoad(message, w); break;
                            case 0x06: w.Done(Done, Attention, 0, 0); break;
                            case 0x0E: TransactionManager(message, w); break;
                            default: throw new NotSupportedException("TDS packet type " + type + " is not supported");
                        }
                    }
                    catch (Exception ex) when (!(ex is IOException))
                    {
                        server.Journal(Entry("!! the stand-in could not handle a request: " + ex.GetType().Name + ": " + ex.Message));
                        w = new TdsWriter();
                        w.Message(0xAA, 50000, 16, "SQL Server stand-in: " + ex.Message, ServerName);
                        w.Done(Done, Error, 0, 0);
                    }
                    Send(w.ToArray());
                    if (nextPacketSize > 0) { packetSize = nextPacketSize; nextPacketSize = 0; }
                }
            }
            catch (Exception) { /* the client went away or the server is closing */ }
        }

        // ---- packets ----

        byte[] ReadMessage(out int type, out int status)
        {
            var header = new byte[8];
            var body = new MemoryStream();
            type = -1;
            status = 0;
            while (true)
            {
                int got = 0;
                while (got < 8)
                {
                    int n = stream.Read(header, got, 8 - got);
                    if (n == 0) return null;
                    got += n;
                }
                int length = (header[2] << 8) | header[3];
                var data = new byte[Math.Max(0, length - 8)];
                stream.ReadExactly(data, 0, data.Length);
                if (type < 0) { type = header[0]; status = header[1]; }
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) == 0) continue;
                if ((header[1] & 0x02) != 0) { body.SetLength(0); type = -1; continue; } // IGNORE: the client dropped this message
                return body.ToArray();
            }
        }

        void Send(byte[] payload)
        {
            int chunk = packetSize - 8, offset = 0;
            var all = new MemoryStream();
            do
            {
                int n = Math.Min(chunk, payload.Length - offset);
                bool last = offset + n >= payload.Length;
                all.WriteByte(0x04);
                all.WriteByte((byte)(last ? 0x01 : 0x00));
                all.WriteByte((byte)((n + 8) >> 8)); all.WriteByte((byte)(n + 8));
                all.WriteByte((byte)(spid >> 8)); all.WriteByte((byte)spid);
                all.WriteByte(++packetId); all.WriteByte(0);
                all.Write(payload, offset, n);
                offset += n;
            } while (offset < payload.Length);
            stream.Write(all.GetBuffer(), 0, (int)all.Length);
            stream.Flush();
        }

        // ---- login ----

        static TdsWriter PreLogin()
        {
            // option token, offset and length (big-endian), then the data: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS.
            byte[][] data = { new byte[] { 14, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 /* ENCRYPT_NOT_SUP */ }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            // The prelogin answer refuses encryption, so a client whose connection string requires
            // encryption cannot connect here as it could to an encrypting SQL Server.
            var w = new TdsWriter();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.Byte(i); w.Byte(offset >> 8); w.Byte(offset); w.Byte(data[i].Length >> 8); w.Byte(data[i].Length);
                offset += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] d in data) w.Bytes(d);
            return w;
        }

        void Login(byte[] m, TdsWriter w)
        {
            // No user name or password is read or checked, so every login succeeds, where SQL
            // Server would refuse a bad one with error 18456. Only the packet size and the
            // database are taken from the login.
            int asked = BitConverter.ToInt32(m, 8);
            int ib = BitConverter.ToUInt16(m, 68), cch = BitConverter.ToUInt16(m, 70);
            string db = cch > 0 ? Encoding.Unicode.GetString(m, ib, cch * 2) : "master";
            database = loginDatabase = db;
            int size = asked <= 0 ? 4096 : Math.Clamp(asked, 512, 32767);
            w.EnvChange(1, db, "master");
            w.EnvChange(7, TypeInfo.DefaultCollation, new byte[0]);
            w.EnvChange(4, size.ToString(), packetSize.ToString());
            w.LoginAck();
            w.Done(Done, 0, 0, 0);
            nextPacketSize = size; // the login answer itself still goes out in 4096-byte packets
        }

        // ---- SQL batch ----

        void Batch(byte[] m, TdsWriter w)
        {
            var r = new TdsReader(m);
            r.SkipAllHeaders();
            string text = Encoding.Unicode.GetString(m, r.Pos, m.Length - r.Pos);
            StringBuilder entry = Entry("SQL: " + text);

            Match fmt = FmtOnly.Match(text);
            if (fmt.Success && text.IndexOf("sp_tablecollations", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                BulkMetadata(fmt.Groups[1].Value.Trim(), entry, w);
                return;
            }
            Match bulk = InsertBulk.Match(text);
            if (bulk.Success)
            {
                bulkTable = bulk.Groups[1].Value.Trim();
                server.Journal(entry);
                w.Done(Done, 0, 0, 0);
                return;
            }
            Match use = Use.Match(text);
            if (use.Success)
            {
                server.Journal(entry);
                w.EnvChange(1, use.Groups[1].Value, database);
                database = use.Groups[1].Value;
                w.Done(Done, 0, 0, 0);
                return;
            }
            // Nothing in the batch text is run. Without a matching rule, the batch gets a DONE
            // with a count of zero and no error.
            Rule rule = server.Rules.Find(database, text);
            Answer(rule, entry, w, null, false, false, false);
            server.Journal(entry);
        }

        /// <summary>Writes the rule's answer: results, then (RPC) return status/values and DONEPROC, or (batch) the final DONE.</summary>
        void Answer(Rule rule, StringBuilder entry, TdsWriter w, List<Param> outputs, bool rpc, bool storedProcedure, bool more)
        {
            int moreBit = more ? More : 0;
            if (rule?.ErrorNumber != null)
            {
                entry.AppendLine("    -> error " + rule.ErrorNumber);
                w.Message(0xAA, rule.ErrorNumber.Value, rule.ErrorClass, rule.ErrorMessage, ServerName);
                w.Done(rpc ? DoneProc : Done, Error | moreBit, 0, 0);
                return;
            }
            var results = rule?.Results ?? new List<ResultSet>();
            foreach (ResultSet rs in results)
            {
                w.ColMetadata(rs.Columns);
                foreach (object[] row in rs.Rows) w.Row(rs.Columns, row);
                w.Done(rpc ? DoneInProc : Done, More | Count, CmdSelect, rs.Rows.Count);
            }
            if (!rpc)
            {
                bool counted = rule == null || rule.RowsAffected != null || results.Count == 0;
                w.Done(Done, counted ? Count : 0, CmdUpdate, rule?.RowsAffected ?? 0);
                return;
            }
            // A procedure's return status is always 0 here. Output parameters take their values
            // from the rule's output, or null when there is no rule or no such key, not from any
            // executed code.
            if (storedProcedure) w.ReturnStatus(0);
            foreach (Param p in outputs)
            {
                object value = null;
                if (rule != null) rule.TryGetOutput(p.Name, out value);
                w.ReturnValue(p.Ordinal, p.Name, p.Type, value);
            }
            w.Done(DoneProc, Count | moreBit, CmdExecute, rule?.RowsAffected ?? 0);
        }

        // ---- RPC ----

        sealed class Param
        {
            public int Ordinal;
            public string Name;
            public bool Output;
            public TypeInfo Type;
            public object Value;
        }

        void Rpc(byte[] m, TdsWriter w)
        {
            var r = new TdsReader(m);
            r.SkipAllHeaders();
            var calls = new List<(string Name, List<Param> Params)>();
            while (r.More)
            {
                int nameLength = r.UShort();
                string name;
                if (nameLength == 0xFFFF)
                {
                    int id = r.UShort();
                    name = id < ProcNames.Length ? ProcNames[id] : "procid " + id;
                }
                else name = r.Unicode(nameLength);
                r.UShort(); // option flags
                var ps = new List<Param>();
                while (r.More && r.Peek() != 0x80 && r.Peek() != 0xFF && r.Peek() != 0xFE) ps.Add(ReadParam(r, ps.Count));
                if (r.More) r.Byte(); // separator of batched RPCs
                calls.Add((name, ps));
            }
            for (int i = 0; i < calls.Count; i++)
            {
                string name = calls[i].Name;
                List<Param> ps = calls[i].Params;
                bool executeSql = name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
                int skip = executeSql ? Math.Min(2, ps.Count) : 0;
                string text = executeSql ? (ps.Count > 0 ? Codec.ToStr(ps[0].Value) : "") : name;
                StringBuilder entry = Entry(executeSql ? "SQL: " + text : "EXEC " + name);
                var outputs = new List<Param>();
                for (int j = skip; j < ps.Count; j++)
                {
                    Param p = ps[j];
                    if (p.Value is TvpValue tvp)
                    {
                        entry.AppendLine("    " + p.Name + " = TABLE " + tvp.TypeName);
                        foreach (object[] row in tvp.Rows) entry.AppendLine("        " + FormatRow(tvp.Columns, row));
                    }
                    else entry.AppendLine("    " + p.Name + " = " + Codec.Format(p.Value) + (p.Output ? " (output)" : ""));
                    if (p.Output && p.Type != null) outputs.Add(p);
                }
                Answer(server.Rules.Find(database, text, entry.ToString()), entry, w, outputs, true, !executeSql, i < calls.Count - 1);
                server.Journal(entry);
            }
        }

        Param ReadParam(TdsReader r, int ordinal)
        {
            var p = new Param { Ordinal = ordinal, Name = r.BVarChar() };
            p.Output = (r.Byte() & 0x01) != 0;
            if (r.Peek() == T.Tvp) p.Value = ReadTvp(r);
            else
            {
                p.Type = r.TypeInfo(false);
                p.Value = r.Value(p.Type, false);
            }
            return p;
        }

        TvpValue ReadTvp(TdsReader r)
        {
            r.Byte();
            r.BVarChar(); // database: always empty
            string schema = r.BVarChar(), type = r.BVarChar();
            var tvp = new TvpValue { TypeName = schema.Length > 0 ? schema + "." + type : type };
            int count = r.UShort();
            if (count != 0xFFFF)
            {
                for (int i = 0; i < count; i++)
                {
                    r.Int();
                    int flags = r.UShort();
                    TypeInfo ti = r.TypeInfo(false);
                    tvp.Columns.Add(new Column { Flags = flags, Type = ti, Name = r.BVarChar() });
                }
            }
            for (int token = r.Byte(); token != 0; token = r.Byte()) // TVP_ORDER_UNIQUE (0x10) / TVP_COLUMN_ORDERING (0x11)
            {
                int n = r.UShort();
                for (int j = 0; j < n; j++) { r.UShort(); if (token == 0x10) r.Byte(); }
            }
            while (r.Byte() == 0x01) // TVP_ROW ... TVP_END
            {
                var row = new object[tvp.Columns.Count];
                for (int j = 0; j < row.Length; j++)
                    row[j] = (tvp.Columns[j].Flags & 0x0200) != 0 ? null : r.Value(tvp.Columns[j].Type, false); // fDefault: no data
                tvp.Rows.Add(row);
            }
            // SqlClient sends TVP columns without names: take them from "tables" (by type name) when given there.
            List<Column> known = server.Rules.FindTable(tvp.TypeName);
            for (int j = 0; j < tvp.Columns.Count; j++)
                if (string.IsNullOrEmpty(tvp.Columns[j].Name))
                    tvp.Columns[j].Name = known != null && j < known.Count ? known[j].Name : "Column" + (j + 1);
            return tvp;
        }

        static string FormatRow(List<Column> cols, object[] row)
        {
            var parts = new string[cols.Count];
            for (int i = 0; i < cols.Count; i++) parts[i] = cols[i].Name + " = " + Codec.Format(row[i]);
            return string.Join(", ", parts);
        }

        // ---- SqlBulkCopy ----

        /// <summary>Answers SqlBulkCopy's "select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF exec ..sp_tablecollations_100 N'T'".</summary>
        void BulkMetadata(string table, StringBuilder entry, TdsWriter w)
        {
            List<Column> cols = server.Rules.FindTable(table);
            if (cols == null)
            {
                entry.AppendLine("    -> error 208");
                server.Journal(entry);
                w.Message(0xAA, 208, 16, "Invalid object name '" + table.Replace("[", "").Replace("]", "") + "'.", ServerName);
                w.Done(Done, Error, 0, 0);
                return;
            }
            server.Journal(entry);
            var tranCount = new List<Column> { new Column { Name = "", Type = TypeInfo.FromSql("int") } };
            w.ColMetadata(tranCount);
            // @@trancount is reported only as 1 or 0, never as the nesting depth SQL Server gives
            // after nested BEGIN TRANSACTION statements.
            w.Row(tranCount, new object[] { transaction != 0 ? 1L : 0L });
            w.Done(Done, More | Count, CmdSelect, 1);
            w.ColMetadata(cols);
            w.Done(Done, More, CmdSelect, 0);
            var collations = new List<Column>
            {
                new Column { Name = "colid", Type = TypeInfo.FromSql("int") },
                new Column { Name = "name", Type = TypeInfo.FromSql("nvarchar(128)") },
                new Column { Name = "tds_collation", Type = TypeInfo.FromSql("varbinary(5)") },
                new Column { Name = "collation_name", Type = TypeInfo.FromSql("nvarchar(128)") },
            };
            w.ColMetadata(collations);
            // collation_name NULL: SqlBulkCopy then adds no COLLATE clause to its "insert bulk" statement.
            for (int i = 0; i < cols.Count; i++) w.Row(collations, new object[] { (long)(i + 1), cols[i].Name, cols[i].Type.Collation, null });
            w.Done(Done, More | Count, CmdSelect, cols.Count);
            w.Done(Done, 0, 0, 0);
        }

        void BulkLoad(byte[] m, TdsWriter w)
        {
            var r = new TdsReader(m);
            if (r.Byte() != 0x81) throw new InvalidDataException("a bulk load must start with COLMETADATA");
            int count = r.UShort();
            var cols = new List<Column>();
            for (int i = 0; i < count; i++)
            {
                r.Int();
                int flags = r.UShort();
                TypeInfo ti = r.TypeInfo(true);
                cols.Add(new Column { Flags = flags, Type = ti, Name = r.BVarChar() });
            }
            StringBuilder entry = Entry("BULK INSERT " + (bulkTable ?? "(unknown table)"));
            long rows = 0;
            // Rows are only written to the journal and counted. They are not checked against the
            // table's columns or stored, so SQL Server's conversion and constraint errors never
            // occur here.
            while (r.More)
            {
                int token = r.Byte();
                if (token == 0xFD) break; // DONE
                if (token != 0xD1) throw new InvalidDataException("unexpected token 0x" + token.ToString("X2") + " in a bulk load");
                var row = new object[cols.Count];
                for (int i = 0; i < cols.Count; i++) row[i] = r.Value(cols[i].Type, true);
                entry.AppendLine("        " + FormatRow(cols, row));
                rows++;
            }
            server.Journal(entry);
            w.Done(Done, Count, CmdInsert, rows);
        }

        // ---- transactions (TM_BEGIN_XACT / TM_COMMIT_XACT / TM_ROLLBACK_XACT) ----

        void TransactionManager(byte[] m, TdsWriter w)
        {
            var r = new TdsReader(m);
            r.SkipAllHeaders();
            int request = r.UShort();
            byte[] none = new byte[0];
            // Begin, commit and rollback only change the transaction descriptor and write to the
            // journal. Nothing is undone on rollback, since no data is kept. Other request kinds
            // are only written to the journal and answered with a plain DONE.
            if (request == 5)
            {
                transaction = Interlocked.Increment(ref lastTransaction) + ((long)spid << 32);
                server.Journal(Entry("BEGIN TRANSACTION"));
                w.EnvChange(8, BitConverter.GetBytes(transaction), none);
            }
            else if (request == 7 || request == 8)
            {
                server.Journal(Entry(request == 7 ? "COMMIT TRANSACTION" : "ROLLBACK TRANSACTION"));
                w.EnvChange(request == 7 ? 9 : 10, none, BitConverter.GetBytes(transaction));
                transaction = 0;
            }
            else server.Journal(Entry("TRANSACTION MANAGER REQUEST " + request));
            w.Done(Done, 0, 0, 0);
        }

        StringBuilder Entry(string head) => new StringBuilder().AppendLine("[" + database + "] " + head);
    }
}

// Stand-in for SQL Server, where none can be had: it speaks only the part of TDS 7.4 that
// System.Data.SqlClient uses for this program's calls (login without TLS, SQL batches and
// sp_executesql RPCs) on 127.0.0.1, and hands each statement, with its parameters by name, on to
// SQLite through Microsoft.Data.Sqlite. Start: dotnet run --project stubs/SqlServerStandIn -- PORT FILE
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves each TDS client on its own task against one SQLite database file.
    /// </summary>
    public static class StandIn
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the port (0 takes a free one) for the database file.
        /// </summary>
        public static TcpListener Start(int port, string file)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, file));
                }
            });
            return listener;
        }

        private static void Serve(TcpClient client, string file)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var body = new MemoryStream();
                        var header = new byte[8];
                        do
                        {
                            stream.ReadExactly(header);
                            var part = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(part);
                            body.Write(part);
                        } while ((header[1] & 1) == 0);

                        var output = new MemoryStream();
                        var w = new BinaryWriter(output);
                        if (header[0] == 0x12)
                        {
                            // PRELOGIN: ENCRYPTION only, answered "not supported".
                            w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
                        }
                        else if (header[0] == 0x10)
                        {
                            // The login packet is never read, so any user name and password are
                            // accepted, unlike SQL Server, which checks them and rejects a bad
                            // login.
                            Login(w);
                        }
                        else
                        {
                            body.Position = 0;
                            Run(header[0], new BinaryReader(body), w, file);
                        }
                        Send(stream, output.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static void Send(Stream stream, byte[] data)
        {
            for (int at = 0, id = 1; ; id++)
            {
                var n = Math.Min(4088, data.Length - at);
                var last = at + n == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                stream.Write(data, at, n);
                at += n;
                if (last) return;
            }
        }

        private static void Login(BinaryWriter w)
        {
            const string name = "SqlServerStandIn";
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(w, name);
            w.Write(new byte[] { 1, 0, 0, 0 });
            Done(w, 0xFD, 0, 0, 0);
        }

        /// <summary>
        /// Runs a SQL batch (type 1) or an sp_executesql RPC on SQLite and writes its results.
        /// </summary>
        private static void Run(byte type, BinaryReader r, BinaryWriter w, string file)
        {
            r.ReadBytes(r.ReadInt32() - 4);
            // Each request opens its own SQLite connection, so temporary tables and open
            // transactions do not last from one batch to the next, as they would in a SQL Server
            // session.
            using var db = new SqliteConnection("Data Source=" + file);
            db.Open();
            var cmd = db.CreateCommand();
            if (type == 0x01)
            {
                cmd.CommandText = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
            }
            else
            {
                // FF FF, proc id 10 (sp_executesql), option flags; then the statement and the
                // parameter declarations, both unnamed, then the named parameters.
                r.ReadBytes(6);
                cmd.CommandText = (string)ReadParam(r).value;
                ReadParam(r);
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    var (name, value) = ReadParam(r);
                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
            }
            try
            {
                using var reader = cmd.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var types = new string[reader.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)types.Length);
                    for (var i = 0; i < types.Length; i++)
                    {
                        // Only SQLite columns whose declared type is INT, DATETIME or BIT keep a
                        // typed column; every other column is sent as Unicode text, unlike SQL
                        // Server, which reports each column's real type.
                        types[i] = reader.GetDataTypeName(i).ToUpperInvariant();
                        w.Write(0);
                        w.Write((ushort)1);
                        if (types[i] == "INT") w.Write(new byte[] { 0x26, 4 });
                        else if (types[i] == "DATETIME") w.Write(new byte[] { 0x6F, 8 });
                        else if (types[i] == "BIT") w.Write(new byte[] { 0x68, 1 });
                        else
                        {
                            types[i] = "";
                            w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                            w.Write(Collation);
                        }
                        BVarChar(w, reader.GetName(i));
                    }
                    var rows = 0;
                    while (reader.Read())
                    {
                        rows++;
                        w.Write((byte)0xD1);
                        for (var i = 0; i < types.Length; i++)
                        {
                            if (types[i] == "")
                            {
                                if (reader.IsDBNull(i))
                                {
                                    w.Write(ulong.MaxValue);
                                    continue;
                                }
                                var text = Encoding.Unicode.GetBytes(reader.GetString(i));
                                w.Write((ulong)text.Length);
                                if (text.Length > 0)
                                {
                                    w.Write(text.Length);
                                    w.Write(text);
                                }
                                w.Write(0);
                            }
                            else if (reader.IsDBNull(i)) w.Write((byte)0);
                            else if (types[i] == "INT")
                            {
                                w.Write((byte)4);
                                w.Write(reader.GetInt32(i));
                            }
                            else if (types[i] == "BIT")
                            {
                                w.Write((byte)1);
                                w.Write(reader.GetBoolean(i));
                            }
                            else
                            {
                                var date = new SqlDateTime(reader.GetDateTime(i));
                                w.Write((byte)8);
                                w.Write(date.DayTicks);
                                w.Write(date.TimeTicks);
                            }
                        }
                    }
                    Done(w, 0xFF, 0x11, 0xC1, rows);
                } while (reader.NextResult());
                Done(w, (byte)(type == 0x01 ? 0xFD : 0xFE), 0x10, 0, Math.Max(0, reader.RecordsAffected));
            }
            catch (Exception e)
            {
                // Every failure is reported with the same error number and class and the SQLite
                // message text, unlike SQL Server, whose errors carry their own numbers and text.
                w.BaseStream.SetLength(0);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * e.Message.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write(new byte[] { 0, 0 });
                w.Write(0);
                Done(w, 0xFD, 2, 0, 0);
            }
        }

        /// <summary>
        /// Reads one RPC parameter: NVARCHAR (plain or PLP), INTN 4, BITN or DATETIMN; null for NULL.
        /// </summary>
        private static (string name, object value) ReadParam(BinaryReader r)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
            r.ReadByte();
            var type = r.ReadByte();
            if (type == 0xE7)
            {
                var max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    var length = r.ReadUInt16();
                    return (name, length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length)));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return (name, null);
                var text = new MemoryStream();
                for (int n; (n = r.ReadInt32()) != 0; ) text.Write(r.ReadBytes(n));
                return (name, Encoding.Unicode.GetString(text.ToArray()));
            }
            r.ReadByte();
            if (r.ReadByte() == 0) return (name, null);
            if (type == 0x6F) return (name, new SqlDateTime(r.ReadInt32(), r.ReadInt32()).Value);
            if (type == 0x68) return (name, r.ReadByte() != 0);
            return (name, r.ReadInt32());
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter w, byte token, ushort status, ushort command, int rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write((ulong)rows);
        }
    }
}

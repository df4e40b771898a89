// Stand-in for Microsoft SQL Server: a TDS 7.4 listener on 127.0.0.1 that accepts any login and runs each SQL
// batch and sp_executesql call on a SQLite file (Mono.Data.Sqlite), after turning the T-SQL into SQLite's.
// Results go back as COLMETADATA/ROW/DONE tokens, typed from the declared column types; errors as ERROR tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// The TDS listener; tests start it in-process.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private const byte PacketReply = 0x04;
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private TcpListener _listener;
        private SqliteDatabase _database;
        private List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>Creates the server for the port and SQLite file; Start listens.</summary>
        public TdsServer(int port, string databaseFile)
        {
            // Listens only on the loopback address, unlike SQL Server, which can take connections
            // from other hosts.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _database = new SqliteDatabase(databaseFile);
        }

        /// <summary>Runs a T-SQL file (statements separated by ';' or GO lines) on the database.</summary>
        public void RunSqlFile(string path)
        {
            _database.Execute(File.ReadAllText(path), null);
        }

        /// <summary>Starts listening; each connection is served on a thread of its own.</summary>
        public void Start()
        {
            _listener.Start();
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Stops listening and closes the connections and the database.</summary>
        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
            }
            _database.Dispose();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    Thread thread = new Thread(() => Serve(client));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TokenWriter reply = new TokenWriter();
                        switch (type)
                        {
                            case 0x12:
                                WritePreLogin(reply);
                                break;
                            case 0x10:
                                // Any login is acknowledged without checking the user or password,
                                // unlike SQL Server, which rejects bad credentials.
                                WriteLoginAck(reply);
                                break;
                            case 0x01:
                                RunBatch(message, reply);
                                break;
                            case 0x03:
                                RunRpc(message, reply);
                                break;
                            default:
                                reply.Error("Unsupported TDS message type " + type);
                                reply.Done(0xFD, 0x0002, 0, 0);
                                break;
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            }
        }

        #region Packets
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] payload = new byte[length - 8];
                if (!ReadFully(stream, payload, payload.Length))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            }
            while (offset < data.Length);
            stream.Flush();
        }
        #endregion

        #region Login
        private static void WritePreLogin(TokenWriter reply)
        {
            // options: VERSION, ENCRYPTION (not supported); then their data
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 } };
            byte[] tokens = { 0x00, 0x01 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                reply.Byte(tokens[i]);
                reply.Byte((byte)(offset >> 8));
                reply.Byte((byte)offset);
                reply.Byte(0);
                reply.Byte((byte)data[i].Length);
                offset += data[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in data)
            {
                reply.Bytes(option);
            }
        }

        private static void WriteLoginAck(TokenWriter reply)
        {
            TokenWriter collation = new TokenWriter();
            collation.Byte(7);
            collation.Byte((byte)Collation.Length);
            collation.Bytes(Collation);
            collation.Byte(0);
            reply.Token(0xE3, collation);

            TokenWriter ack = new TokenWriter();
            ack.Byte(0x01);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            reply.Token(0xAD, ack);
            reply.Done(0xFD, 0, 0, 0);
        }
        #endregion

        #region Requests
        private void RunBatch(byte[] message, TokenWriter reply)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            // All clients share one SQLite connection, so a transaction begun by one session spans
            // the others, unlike SQL Server, where each session has its own.
            Run(sql, null, reply, false);
        }

        private void RunRpc(byte[] message, TokenWriter reply)
        {
            TokenReader reader = new TokenReader(message, BitConverter.ToInt32(message, 0));
            ushort nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? "#" + reader.UShort() : reader.Text(nameLength);
            reader.UShort();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd && reader.Peek() != 0xFF && reader.Peek() != 0x80)
            {
                string name = reader.Text(reader.Byte());
                reader.Byte();
                parameters.Add(new KeyValuePair<string, object>(name, reader.TypedValue()));
            }
            // Only the procedure with id 10 and at least one parameter is run; any other call, by
            // id or by name, gets a not-found error, whereas SQL Server runs every stored
            // procedure it holds.
            if (procedure != "#10" || parameters.Count == 0)
            {
                reply.Error("Could not find stored procedure '" + procedure + "'.");
                reply.Done(0xFE, 0x0002, 0, 0);
                return;
            }
            Dictionary<string, object> values = new Dictionary<string, object>();
            for (int i = 2; i < parameters.Count; i++)
            {
                values[parameters[i].Key] = parameters[i].Value;
            }
            Run((string)parameters[0].Value, values, reply, true);
        }

        private void Run(string sql, Dictionary<string, object> parameters, TokenWriter reply, bool inProcedure)
        {
            byte doneToken = (byte)(inProcedure ? 0xFF : 0xFD);
            try
            {
                foreach (SqliteDatabase.Result result in _database.Execute(sql, parameters))
                {
                    if (result.Columns != null)
                    {
                        WriteRows(result, reply);
                        reply.Done(doneToken, 0x0011, 0xC1, result.Rows.Count);
                    }
                    else
                    {
                        reply.Done(doneToken, 0x0011, 0xC3, result.RecordsAffected);
                    }
                }
                if (inProcedure)
                {
                    reply.Done(0xFE, 0, 0, 0);
                }
                else
                {
                    reply.Done(0xFD, 0, 0, 0);
                }
            }
            catch (Exception exception)
            {
                // A failure stops the rest of the batch and is sent with SQLite's message; SQL
                // Server sends its own error numbers and, after many statement errors, runs the
                // remaining statements.
                reply.Error(exception.Message);
                reply.Done(inProcedure ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
            }
        }

        private static void WriteRows(SqliteDatabase.Result result, TokenWriter reply)
        {
            reply.Byte(0x81);
            reply.UShort(result.Columns.Count);
            foreach (SqliteDatabase.Column column in result.Columns)
            {
                reply.Int(0);
                reply.UShort(0x0001);
                // Int columns always go out as 4-byte INTN and other non-date columns as
                // NVARCHAR(max), unlike SQL Server, which sends each column's declared type and
                // length.
                if (column.Type == SqliteDatabase.ColumnType.Int)
                {
                    reply.Byte(0x26);
                    reply.Byte(4);
                }
                else if (column.Type == SqliteDatabase.ColumnType.DateTime)
                {
                    reply.Byte(0x6F);
                    reply.Byte(8);
                }
                else
                {
                    reply.Byte(0xE7);
                    reply.UShort(0xFFFF);
                    reply.Bytes(Collation);
                }
                reply.BVarChar(column.Name);
            }
            foreach (object[] row in result.Rows)
            {
                reply.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    SqliteDatabase.ColumnType type = result.Columns[i].Type;
                    if (type == SqliteDatabase.ColumnType.Int)
                    {
                        if (value == null)
                        {
                            reply.Byte(0);
                        }
                        else
                        {
                            reply.Byte(4);
                            reply.Int(Convert.ToInt32(value));
                        }
                    }
                    else if (type == SqliteDatabase.ColumnType.DateTime)
                    {
                        if (value == null)
                        {
                            reply.Byte(0);
                        }
                        else
                        {
                            TimeSpan sinceBase = ((DateTime)value) - new DateTime(1900, 1, 1);
                            reply.Byte(8);
                            reply.Int(sinceBase.Days);
                            reply.Int((int)Math.Round((sinceBase - TimeSpan.FromDays(sinceBase.Days)).TotalMilliseconds * 0.3));
                        }
                    }
                    else if (value == null)
                    {
                        reply.Bytes(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        reply.Bytes(BitConverter.GetBytes((long)text.Length));
                        if (text.Length > 0)
                        {
                            reply.Int(text.Length);
                            reply.Bytes(text);
                        }
                        reply.Int(0);
                    }
                }
            }
        }
        #endregion
    }
}

// One client connection of the SQL Server stand-in: TDS 7.4 messages in, SQLite statements run,
// TDS token streams out (MS-TDS: packets, PRELOGIN, LOGIN7, SQLBatch, RPC, and the tokens
// LOGINACK, ENVCHANGE, COLMETADATA, ROW, ERROR and DONE).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsSession
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        const byte IntN = 0x26, BitN = 0x68, DateTimeN = 0x6F, FloatN = 0x6D, NVarChar = 0xE7, NChar = 0xEF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly SqliteConnection database;

        public TdsSession(TcpClient client, SqliteConnection database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Run()
        {
            using (client)
            {
                try
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(out type, out message))
                    {
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        switch (type)
                        {
                            case PreLogin: WritePreLogin(reply); break;
                            case Login7: WriteLoginAck(reply, message); break;
                            case SqlBatch: Execute(reply, Encoding.Unicode.GetString(message, Headers(message), message.Length - Headers(message)), new List<SqliteParameter>()); break;
                            case Rpc: ExecuteRpc(reply, message); break;
                            // Requests run to completion before the next one is read, so attention
                            // gets only its acknowledging DONE and nothing is cancelled, unlike
                            // SQL Server, which stops the running request.
                            case Attention: WriteDone(reply, DoneAttention, 0, 0); break;
                            // Transaction requests get a bare DONE: no transaction is begun,
                            // committed or rolled back, and no transaction descriptor comes back,
                            // unlike SQL Server.
                            case TransactionManager: WriteDone(reply, 0, 0, 0); break;
                            default: throw new InvalidDataException("TDS message type " + type + " is not served");
                        }
                        Send(((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException)
                {
                    Console.Error.WriteLine("Connection closed: " + e.Message);
                }
            }
        }

        bool ReadMessage(out byte type, out byte[] message)
        {
            var payload = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            do
            {
                if (!ReadExactly(header)) { message = null; return false; }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(body)) throw new IOException("connection ended inside a packet");
                payload.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            message = payload.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }

        /// <summary>
        /// Length of the ALL_HEADERS block that opens a batch or RPC request.
        /// </summary>
        static int Headers(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        /// <summary>
        /// Every PRELOGIN gets the same fixed options and the client's request is not read, whereas
        /// SQL Server settles encryption and MARS from what the client asks.
        /// </summary>
        static void WritePreLogin(BinaryWriter w)
        {
            // Options VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS, then their data.
            byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(tokens[i]);
                WriteBigEndian(w, (ushort)offset);
                WriteBigEndian(w, (ushort)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options) w.Write(option);
        }

        static void WriteBigEndian(BinaryWriter w, ushort value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }

        /// <summary>
        /// Any login is accepted, since the user name and password are never read. The requested
        /// database is reported as current without checking that it exists, where SQL Server
        /// refuses a wrong login or an unknown database.
        /// </summary>
        void WriteLoginAck(BinaryWriter w, byte[] login)
        {
            string databaseName = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            string name = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + 2 * name.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, name);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            WriteEnvChange(w, 1, Encoding.Unicode.GetBytes(databaseName), "master");
            WriteEnvChange(w, 7, Collation, null);
            // The packet size is fixed whatever size LOGIN7 asks for, whereas SQL Server grants
            // the requested size.
            WriteEnvChange(w, 4, Encoding.Unicode.GetBytes(PacketSize.ToString()), PacketSize.ToString());
            WriteDone(w, 0, 0, 0);
        }

        static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, string oldValue)
        {
            int charCount = type == 7 ? newValue.Length : newValue.Length / 2;
            oldValue = oldValue ?? "";
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + newValue.Length + 1 + 2 * oldValue.Length));
            w.Write(type);
            w.Write((byte)charCount);
            w.Write(newValue);
            WriteBVarChar(w, oldValue);
        }

        static void WriteBVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        static void WriteDone(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        /// <summary>
        /// An RPC request: sp_executesql with the statement, its declarations and the values.
        /// </summary>
        void ExecuteRpc(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = Headers(message);
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(2 * nameLength));
            // Any other procedure ends the connection, where SQL Server would run it or return an
            // error and keep the session.
            if (procedure != "#10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("RPC " + procedure + " is not served");
            r.ReadUInt16(); // option flags
            var values = new List<SqliteParameter>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte(); // status flags
                values.Add(new SqliteParameter(name, ReadValue(r) ?? DBNull.Value));
            }
            string sql = (string)values[0].Value;
            values.RemoveRange(0, Math.Min(2, values.Count));
            Execute(w, sql, values);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case IntN:
                case BitN:
                case DateTimeN:
                case FloatN:
                    r.ReadByte(); // maximum length
                    byte length = r.ReadByte();
                    if (length == 0) return null;
                    byte[] value = r.ReadBytes(length);
                    if (type == DateTimeN)
                        return BaseDate.AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(value, 4) * 10 / 3.0));
                    if (type == FloatN) return length == 8 ? BitConverter.ToDouble(value, 0) : BitConverter.ToSingle(value, 0);
                    long number = 0;
                    for (int i = length - 1; i >= 0; i--) number = number << 8 | value[i];
                    return length < 8 ? (long)(number << (64 - 8 * length)) >> (64 - 8 * length) : number;
                case NVarChar:
                case NChar:
                    ushort maximum = r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    if (maximum != 0xFFFF)
                    {
                        ushort size = r.ReadUInt16();
                        return size == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var text = new MemoryStream();
                    for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                        text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    throw new InvalidDataException("parameter type 0x" + type.ToString("X2") + " is not served");
            }
        }

        void Execute(BinaryWriter w, string sql, List<SqliteParameter> values)
        {
            // All sessions share one SQLite connection and run one statement at a time under this
            // lock, unlike SQL Server's concurrent sessions.
            lock (database)
            {
                try
                {
                    using (var command = database.CreateCommand())
                    {
                        command.CommandText = Program.Translate(sql);
                        command.Parameters.AddRange(values);
                        using (var reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount == 0) continue;
                                var columns = WriteColumns(w, reader);
                                long rows = 0;
                                for (; reader.Read(); rows++)
                                {
                                    w.Write((byte)0xD1);
                                    for (int i = 0; i < columns.Length; i++)
                                        WriteValue(w, columns[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                                }
                                WriteDone(w, DoneMore | DoneCount, 0xC1, rows);
                            } while (reader.NextResult());
                            reader.Close();
                            WriteDone(w, DoneCount, 0, Math.Max(reader.RecordsAffected, 0));
                        }
                    }
                }
                catch (SqliteException e)
                {
                    string message = e.Message;
                    w.Write((byte)0xAA);
                    w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4));
                    // Errors carry 50000 plus the SQLite error code, with fixed state, severity
                    // and line and no server or procedure name, instead of SQL Server's own error
                    // numbers.
                    w.Write(50000 + e.SqliteErrorCode);
                    w.Write((byte)1);
                    w.Write((byte)16);
                    w.Write((ushort)message.Length);
                    w.Write(Encoding.Unicode.GetBytes(message));
                    w.Write((byte)0);
                    w.Write((byte)0);
                    w.Write(1);
                    WriteDone(w, DoneError, 0, 0);
                }
            }
        }

        /// <summary>
        /// A result column's TDS type, from its declared type (or, with none, its first value).
        /// </summary>
        class Column
        {
            public byte Type;
            public int Length; // bytes; -1 for nvarchar(max)
        }

        static Column[] WriteColumns(BinaryWriter w, SqliteDataReader reader)
        {
            var columns = new Column[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                Match declared = Regex.Match(reader.GetDataTypeName(i).ToLowerInvariant(), @"^(\w+)\s*(?:\(\s*(-?\d+)\s*\))?");
                int size = declared.Groups[2].Success ? int.Parse(declared.Groups[2].Value) : -1;
                Column column;
                switch (declared.Groups[1].Value)
                {
                    case "int": column = new Column { Type = IntN, Length = 4 }; break;
                    case "smallint": column = new Column { Type = IntN, Length = 2 }; break;
                    case "tinyint": column = new Column { Type = IntN, Length = 1 }; break;
                    case "bigint":
                    case "integer": column = new Column { Type = IntN, Length = 8 }; break;
                    case "bit": column = new Column { Type = BitN, Length = 1 }; break;
                    case "datetime": column = new Column { Type = DateTimeN, Length = 8 }; break;
                    case "float":
                    // real is also sent as an 8-byte float, where SQL Server sends real as 4
                    // bytes.
                    case "real": column = new Column { Type = FloatN, Length = 8 }; break;
                    case "nchar": column = new Column { Type = NChar, Length = 2 * Math.Max(size, 1) }; break;
                    // Any other declared type, such as decimal or varchar, comes back as nvarchar
                    // text.
                    default: column = new Column { Type = NVarChar, Length = size > 0 && size <= 4000 ? 2 * size : -1 }; break;
                }
                columns[i] = column;
                w.Write(0); // user type
                // Every column is flagged nullable whatever its declaration says.
                w.Write((ushort)0x0001); // nullable
                w.Write(column.Type);
                if (column.Type == NVarChar || column.Type == NChar)
                {
                    w.Write((ushort)(column.Length < 0 ? 0xFFFF : column.Length));
                    w.Write(Collation);
                }
                else w.Write((byte)column.Length);
                WriteBVarChar(w, reader.GetName(i));
            }
            return columns;
        }

        static void WriteValue(BinaryWriter w, Column column, object value)
        {
            if (column.Type == NVarChar || column.Type == NChar)
            {
                string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                if (text != null && column.Type == NChar) text = text.PadRight(column.Length / 2);
                if (column.Length < 0)
                {
                    if (text == null) { w.Write(ulong.MaxValue); return; }
                    byte[] bytes = Encoding.Unicode.GetBytes(text);
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                    w.Write(0);
                }
                else if (text == null) w.Write((ushort)0xFFFF);
                else
                {
                    w.Write((ushort)(2 * text.Length));
                    w.Write(Encoding.Unicode.GetBytes(text));
                }
                return;
            }
            if (value == null) { w.Write((byte)0); return; }
            w.Write((byte)column.Length);
            switch (column.Type)
            {
                case DateTimeN:
                    DateTime time = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    w.Write((time.Date - BaseDate).Days);
                    w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case FloatN:
                    w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    for (int i = 0; i < column.Length; i++) w.Write((byte)(number >> (8 * i)));
                    break;
            }
        }
    }
}

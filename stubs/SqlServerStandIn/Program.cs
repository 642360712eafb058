// Stand-in for SQL Server, not Microsoft's server: a small TDS endpoint on 127.0.0.1 that speaks just
// the part of TDS 7.4 that System.Data.SqlClient uses for DB_MSSQL's calls (PRELOGIN, LOGIN7, SQL
// batches, RPC sp_executesql) and hands every statement on to PostgreSQL through Npgsql, logged in
// with the login's user, password and database. Start: SqlServerStandIn <port>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    public static class Program
    {
        const int PacketSize = 4096;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static void Main(string[] args)
        {
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port (0 takes a free one) and returns that port; every connection
        /// is served on a thread of its own.
        /// </summary>
        public static int Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Serve(TcpClient client)
        {
            NpgsqlConnection postgres = null;
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte[] request;
                    for (int type; (type = ReadMessage(stream, out request)) != 0;)
                    {
                        var reply = new BinaryWriter(new MemoryStream());
                        if (type == 0x12)
                            Prelogin(reply);
                        else if (type == 0x10)
                            postgres = Login(request, reply);
                        else if (type == 0x01)
                            Execute(postgres, Encoding.Unicode.GetString(request.AsSpan(AllHeadersEnd(request))), new List<NpgsqlParameter>(), reply);
                        else if (type == 0x03)
                            Rpc(postgres, request, reply);
                        else
                            Error(reply, 50000, 16, "Request type " + type + " is not supported");
                        Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                        if (type == 0x10 && postgres == null)
                            break;
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
                finally
                {
                    postgres?.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the packets of one request up to the one with the end-of-message bit; returns the
        /// packet type, or 0 when the client has closed the connection.
        /// </summary>
        static int ReadMessage(Stream stream, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            data = null;
            while (true)
            {
                if (stream.ReadAtLeast(header, header.Length, false) < header.Length)
                    return 0;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (stream.ReadAtLeast(body, body.Length, false) < body.Length)
                    return 0;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    break;
            }
            data = message.ToArray();
            return header[0];
        }

        static void Send(Stream stream, byte[] reply)
        {
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < reply.Length; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, reply.Length - offset);
                var last = offset + length >= reply.Length;
                var total = length + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(reply, offset, length);
            }
        }

        /// <summary>
        /// Answers with VERSION and ENCRYPTION = not supported, so the client does not start TLS.
        /// </summary>
        static void Prelogin(BinaryWriter reply)
        {
            reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
            reply.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 });
            reply.Write((byte)0x02);
        }

        static NpgsqlConnection Login(byte[] login, BinaryWriter reply)
        {
            var user = LoginText(login, 40);
            var password = LoginText(login, 44, true);
            NpgsqlConnection postgres = null;
            try
            {
                postgres = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
                {
                    Host = "127.0.0.1",
                    Port = 5432,
                    Username = user,
                    Password = password,
                    Database = LoginText(login, 68)
                }.ConnectionString);
                postgres.Open();
            }
            catch (Exception e)
            {
                postgres?.Dispose();
                Error(reply, 18456, 14, $"Login failed for user '{user}'. {e.Message}");
                return null;
            }
            // ENVCHANGE: the collation
            reply.Write((byte)0xE3);
            reply.Write((ushort)8);
            reply.Write((byte)7);
            reply.Write((byte)Collation.Length);
            reply.Write(Collation);
            reply.Write((byte)0);
            // LOGINACK: interface, TDS 7.4, program name and version
            var name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            reply.Write((byte)0xAD);
            reply.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            reply.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            reply.Write(name);
            reply.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(reply, 0, 0);
            return postgres;
        }

        /// <summary>
        /// A LOGIN7 field from its offset and length pair; the password's bytes are de-obfuscated
        /// (XOR 0xA5, then the two halves of the byte swapped).
        /// </summary>
        static string LoginText(byte[] login, int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2) * 2;
            var bytes = new byte[length];
            Array.Copy(login, offset, bytes, 0, length);
            if (password)
                for (int i = 0; i < length; i++)
                {
                    var b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)((b >> 4) | (b << 4));
                }
            return Encoding.Unicode.GetString(bytes);
        }

        static int AllHeadersEnd(byte[] request) => BitConverter.ToInt32(request, 0);

        /// <summary>
        /// sp_executesql: the statement, its declaration (not needed by PostgreSQL) and the
        /// parameters, whose names keep their '@'.
        /// </summary>
        static void Rpc(NpgsqlConnection postgres, byte[] request, BinaryWriter reply)
        {
            var reader = new BinaryReader(new MemoryStream(request));
            reader.BaseStream.Position = AllHeadersEnd(request);
            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16(); // option flags
            string statement = null;
            var parameters = new List<NpgsqlParameter>();
            try
            {
                // Only sp_executesql, by name or by procedure id 10, is served; any other
                // procedure gets error 50000, unlike SQL Server, which runs the procedure named.
                if (procedure != "10" && procedure != "sp_executesql")
                    throw new NotSupportedException("Procedure " + procedure + " is not supported");
                for (int i = 0; reader.BaseStream.Position < request.Length; i++)
                {
                    var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    reader.ReadByte(); // status flags
                    var value = ReadValue(reader);
                    if (i == 0)
                        statement = (string)value;
                    else if (i > 1)
                        parameters.Add(new NpgsqlParameter(name, value));
                }
            }
            catch (Exception e)
            {
                Error(reply, 50000, 16, e.Message);
                return;
            }
            Execute(postgres, statement, parameters, reply);
        }

        static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0xE7: // NVARCHAR
                    reader.ReadUInt16();
                    reader.ReadBytes(Collation.Length);
                    var length = reader.ReadUInt16();
                    return length == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(reader.ReadBytes(length));
                case 0x63: // NTEXT
                    reader.ReadInt32();
                    reader.ReadBytes(Collation.Length);
                    var textLength = reader.ReadInt32();
                    return textLength < 0 ? DBNull.Value : (object)Encoding.Unicode.GetString(reader.ReadBytes(textLength));
                case 0x26: // INTN
                case 0x6D: // FLTN
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 1: return (int)reader.ReadByte();
                        case 2: return (int)reader.ReadInt16();
                        case 4: return type == 0x26 ? reader.ReadInt32() : (object)(double)reader.ReadSingle();
                        default: return type == 0x26 ? reader.ReadInt64() : (object)reader.ReadDouble();
                    }
                default:
                    // Only NVARCHAR, NTEXT, INTN and FLTN parameters are read; any other type,
                    // such as a date or decimal, fails the whole request with error 50000, where
                    // SQL Server would accept it.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
            }
        }

        /// <summary>
        /// Runs the statement in PostgreSQL and writes its result sets, its row count, or its error.
        /// </summary>
        static void Execute(NpgsqlConnection postgres, string sql, List<NpgsqlParameter> parameters, BinaryWriter reply)
        {
            try
            {
                using (var command = new NpgsqlCommand(sql, postgres))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                Done(reply, DoneMore | DoneCount, WriteResult(reader, reply));
                        } while (reader.NextResult());
                        Done(reply, reader.RecordsAffected < 0 ? (ushort)0 : DoneCount, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure reaches the client as error number 50000, severity 16, with
                // PostgreSQL's message, unlike SQL Server, which reports each error under its own
                // number and severity.
                Error(reply, 50000, 16, e.Message);
            }
        }

        /// <summary>
        /// COLMETADATA and ROW tokens: int4 as INTN 4, int8 as INTN 8, float8 as FLTN 8, and every
        /// other type as NVARCHAR(MAX) text. Returns the number of rows.
        /// </summary>
        static long WriteResult(NpgsqlDataReader reader, BinaryWriter reply)
        {
            var types = new Type[reader.FieldCount];
            reply.Write((byte)0x81);
            reply.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = reader.GetFieldType(i);
                reply.Write(0u); // user type
                reply.Write((ushort)0x0001); // nullable
                if (types[i] == typeof(int) || types[i] == typeof(long))
                    reply.Write(new byte[] { 0x26, (byte)(types[i] == typeof(int) ? 4 : 8) });
                else if (types[i] == typeof(double))
                    reply.Write(new byte[] { 0x6D, 8 });
                else
                {
                    reply.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    reply.Write(Collation);
                }
                var name = reader.GetName(i);
                reply.Write((byte)name.Length);
                reply.Write(Encoding.Unicode.GetBytes(name));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    var value = reader.GetValue(i);
                    if (types[i] == typeof(int) || types[i] == typeof(long) || types[i] == typeof(double))
                    {
                        var bytes = value is DBNull ? new byte[0] : value is int number ? BitConverter.GetBytes(number)
                            : value is long big ? BitConverter.GetBytes(big) : BitConverter.GetBytes((double)value);
                        reply.Write((byte)bytes.Length);
                        reply.Write(bytes);
                    }
                    else if (value is DBNull)
                        reply.Write(ulong.MaxValue); // PLP null
                    else
                    {
                        // PLP: the whole length, one chunk, the terminating empty chunk
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        reply.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            reply.Write(text.Length);
                            reply.Write(text);
                        }
                        reply.Write(0);
                    }
                }
            }
            return rows;
        }

        static void Done(BinaryWriter reply, ushort status, long count)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write((ushort)0); // current command
            reply.Write(count);
        }

        /// <summary>
        /// An ERROR token (number, state, class, message, server, procedure, line) and the DONE
        /// with the error bit that ends the request.
        /// </summary>
        static void Error(BinaryWriter reply, int number, byte severity, string message)
        {
            var server = Encoding.Unicode.GetBytes("SqlServerStandIn");
            var text = Encoding.Unicode.GetBytes(message);
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            reply.Write(number);
            reply.Write((byte)1);
            reply.Write(severity);
            reply.Write((ushort)message.Length);
            reply.Write(text);
            reply.Write((byte)(server.Length / 2));
            reply.Write(server);
            reply.Write((byte)0); // procedure
            reply.Write(1); // line
            Done(reply, DoneError, 0);
        }
    }
}

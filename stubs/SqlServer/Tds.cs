// Stand-in for SQL Server: the TDS messages and tokens that the stand-in reads and writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Reads and writes TDS messages (packets with an 8-byte header, the last one marked end of message).</summary>
    static class Tds
    {
        public const byte SqlBatch = 0x01, TabularResult = 0x04, Login7 = 0x10, Sspi = 0x11, PreLogin = 0x12;

        public static byte[] Read(NetworkStream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(stream, length - 8);
                if (body == null)
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        public static void Write(NetworkStream stream, byte type, byte[] payload)
        {
            const int size = 4096 - 8;
            byte id = 1;
            for (int offset = 0; offset < payload.Length || offset == 0; offset += size)
            {
                int count = Math.Min(size, payload.Length - offset);
                bool last = offset + count >= payload.Length;
                var packet = new byte[count + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((count + 8) >> 8);
                packet[3] = (byte)(count + 8);
                // Bytes 4 and 5, the SPID, stay zero. SQL Server puts the session's process id
                // there.
                packet[6] = id++;
                Buffer.BlockCopy(payload, offset, packet, 8, count);
                stream.Write(packet, 0, packet.Length);
                if (last)
                    break;
            }
        }
    }

    /// <summary>A column of a result set: its name and TDS type (int, nvarchar, datetime or varbinary).</summary>
    class Column
    {
        public string Name;
        public Type Type;

        public Column(string name, Type type)
        {
            Name = name;
            Type = type;
        }
    }

    /// <summary>Builds a stream of TDS tokens.</summary>
    class Tokens
    {
        readonly MemoryStream data = new MemoryStream();
        readonly BinaryWriter writer;

        public Tokens()
        {
            writer = new BinaryWriter(data, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            return data.ToArray();
        }

        void Text1(string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        void Text2(string text)
        {
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>ENVCHANGE of a text value: 1 database, 4 packet size.</summary>
        public void EnvChange(byte type, string value, string old)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * (value.Length + old.Length)));
            writer.Write(type);
            Text1(value);
            Text1(old);
        }

        public void Collation(byte[] collation)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + collation.Length));
            writer.Write((byte)7);
            writer.Write((byte)collation.Length);
            writer.Write(collation);
            writer.Write((byte)0);
        }

        public void LoginAck(uint tdsVersion, string version)
        {
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + 2 * "Microsoft SQL Server".Length + 4));
            writer.Write((byte)1);
            writer.Write(new[] { (byte)(tdsVersion >> 24), (byte)(tdsVersion >> 16), (byte)(tdsVersion >> 8), (byte)tdsVersion });
            Text1("Microsoft SQL Server");
            writer.Write(VersionBytes(version));
        }

        /// <summary>Major, minor and build (big-endian) of a version such as 11.0.2100.60.</summary>
        public static byte[] VersionBytes(string version)
        {
            string[] parts = version.Split('.');
            int build = parts.Length > 2 ? int.Parse(parts[2]) : 0;
            return new[] { byte.Parse(parts[0]), parts.Length > 1 ? byte.Parse(parts[1]) : (byte)0, (byte)(build >> 8), (byte)build };
        }

        public void Sspi(byte[] token)
        {
            writer.Write((byte)0xED);
            writer.Write((ushort)token.Length);
            writer.Write(token);
        }

        /// <summary>ERROR (class 11 and up) or INFO message.</summary>
        public void Message(bool error, int number, byte state, byte severity, string text)
        {
            writer.Write((byte)(error ? 0xAA : 0xAB));
            writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * "standin".Length + 1 + 4));
            writer.Write(number);
            writer.Write(state);
            writer.Write(severity);
            Text2(text);
            // The server name is always "standin", the procedure name is empty and the line number
            // is fixed at 1. SQL Server reports its own instance name and the real line number.
            Text1("standin");
            writer.Write((byte)0);
            writer.Write(1);
        }

        public void ColumnMetadata(IList<Column> columns)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                writer.Write(0u);
                writer.Write((ushort)0x0001);
                if (column.Type == typeof(int))
                {
                    writer.Write((byte)0x26);
                    writer.Write((byte)4);
                }
                else if (column.Type == typeof(DateTime))
                {
                    writer.Write((byte)0x6F);
                    writer.Write((byte)8);
                }
                else if (column.Type == typeof(byte[]))
                {
                    writer.Write((byte)0xA5);
                    writer.Write((ushort)8000);
                }
                else
                {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)8000);
                    // String columns always carry these SQL_Latin1_General_CP1_CI_AS collation
                    // bytes, whatever collation the server file names. In SQL Server each column
                    // carries its own collation.
                    writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                Text1(column.Name);
            }
        }

        public void Row(IList<Column> columns, object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                object value = values[i];
                if (columns[i].Type == typeof(int) || columns[i].Type == typeof(DateTime))
                {
                    if (value == null)
                    {
                        writer.Write((byte)0);
                    }
                    else if (value is int)
                    {
                        writer.Write((byte)4);
                        writer.Write((int)value);
                    }
                    else
                    {
                        TimeSpan since = (DateTime)value - new DateTime(1900, 1, 1);
                        writer.Write((byte)8);
                        writer.Write(since.Days);
                        writer.Write((uint)((since.Ticks % TimeSpan.TicksPerDay) * 300 / TimeSpan.TicksPerSecond));
                    }
                }
                else
                {
                    byte[] bytes = value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes(value.ToString());
                    writer.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                    if (bytes != null)
                        writer.Write(bytes);
                }
            }
        }

        /// <summary>DONE: status 0x01 more results follow, 0x02 error, 0x10 count is valid.</summary>
        public void Done(ushort status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            // CurCmd is always 0xC1, the SELECT token, even after CREATE or DROP DATABASE. SQL
            // Server sends the token of the command that actually ran.
            writer.Write((ushort)0xC1);
            writer.Write(count);
        }
    }
}

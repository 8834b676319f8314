// A plain stand-in for Microsoft SQL Server, not a database engine: this file writes the few TDS
// server messages and tokens that the stand-in answers with.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// One column of a result: its name and its TDS type.
    /// </summary>
    public class Column
    {
        public Column(string name, byte type)
        {
            this.Name = name;
            this.Type = type;
        }

        public string Name { get; private set; }

        public byte Type { get; private set; }
    }

    /// <summary>
    /// Collects one server message and sends it as tabular-result packets.
    /// </summary>
    public class TdsResponse
    {
        public const byte IntN = 0x26;
        public const byte BitN = 0x68;
        public const byte FloatN = 0x6D;
        public const byte DateTimeN = 0x6F;
        public const byte NVarChar = 0xE7;

        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;

        private const int PacketSize = 4096;

        /// <summary>
        /// Latin1_General, case-insensitive, sort order 52 (code page 1252).
        /// </summary>
        private static readonly byte[] Collation = new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream data = new MemoryStream();
        private readonly BinaryWriter writer;

        private Column[] columns;

        public TdsResponse()
        {
            this.writer = new BinaryWriter(this.data, Encoding.Unicode);
        }

        /// <summary>
        /// Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), with offsets and
        /// lengths in network byte order.
        /// </summary>
        public void PreLogin(int majorVersion)
        {
            byte[][] options = new byte[][]
            {
                new byte[] { (byte)majorVersion, 0, 0, 0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0x00 }
            };
            byte[] tokens = new byte[] { 0x00, 0x01, 0x02, 0x04 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                this.writer.Write(tokens[i]);
                this.writer.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            this.writer.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                this.writer.Write(option);
            }
        }

        public void EnvChangeDatabase(string database)
        {
            this.writer.Write((byte)0xE3);
            this.writer.Write((ushort)(3 + database.Length * 2));
            this.writer.Write((byte)1);
            this.WriteBVarChar(database);
            this.WriteBVarChar(string.Empty);
        }

        /// <summary>
        /// Acknowledges the login as TDS 7.4, the version sent big-endian.
        /// </summary>
        public void LoginAck(int majorVersion)
        {
            string program = "Microsoft SQL Server";
            this.writer.Write((byte)0xAD);
            this.writer.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            this.writer.Write((byte)1);
            // Always acknowledges TDS 7.4 whatever the major version, whereas a real SQL Server
            // 2000 (version 8) acknowledges TDS 7.1 and 2008 (version 10) acknowledges 7.3.
            this.writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            this.WriteBVarChar(program);
            this.writer.Write(new byte[] { (byte)majorVersion, 0, 0, 0 });
        }

        public void Error(int number, byte severity, string message)
        {
            this.writer.Write((byte)0xAA);
            this.writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            this.writer.Write(number);
            this.writer.Write((byte)1);
            this.writer.Write(severity);
            this.writer.Write((ushort)message.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(message));
            this.WriteBVarChar(string.Empty);
            this.WriteBVarChar(string.Empty);
            this.writer.Write(1);
        }

        public void Columns(params Column[] columns)
        {
            this.columns = columns;
            this.writer.Write((byte)0x81);
            this.writer.Write((ushort)columns.Length);
            foreach (Column column in columns)
            {
                // User type 0, flags: nullable.
                this.writer.Write(0);
                this.writer.Write((ushort)0x0001);
                this.writer.Write(column.Type);
                if (column.Type == NVarChar)
                {
                    this.writer.Write((ushort)256);
                    // Every text column carries this one case-insensitive collation, even for
                    // databases whose own collation is _CS_; a real server sends each column's
                    // actual collation.
                    this.writer.Write(Collation);
                }
                else
                {
                    this.writer.Write(FixedLength(column.Type));
                }
                this.WriteBVarChar(column.Name);
            }
        }

        /// <summary>
        /// One row of the last Columns; null is sent as NULL.
        /// </summary>
        public void Row(params object[] values)
        {
            this.writer.Write((byte)0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                byte type = this.columns[i].Type;
                object value = values[i];
                if (type == NVarChar)
                {
                    if (value == null)
                    {
                        this.writer.Write((ushort)0xFFFF);
                        continue;
                    }
                    byte[] text = Encoding.Unicode.GetBytes((string)value);
                    this.writer.Write((ushort)text.Length);
                    this.writer.Write(text);
                    continue;
                }

                this.writer.Write(value == null ? (byte)0 : FixedLength(type));
                if (value == null)
                {
                    continue;
                }
                if (type == IntN)
                {
                    this.writer.Write(Convert.ToInt32(value));
                }
                else if (type == BitN)
                {
                    this.writer.Write((bool)value);
                }
                else if (type == FloatN)
                {
                    this.writer.Write(Convert.ToDouble(value));
                }
                else
                {
                    // Days since 1900-01-01, then the time of day in 1/300 seconds.
                    DateTime date = (DateTime)value;
                    this.writer.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                    this.writer.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                }
            }
        }

        public void Done(ushort status, long rowCount)
        {
            this.writer.Write((byte)0xFD);
            this.writer.Write(status);
            this.writer.Write((ushort)0xC1);
            this.writer.Write(rowCount);
        }

        /// <summary>
        /// Splits the message into packets of type 4 (tabular result), the last marked end of
        /// message.
        /// </summary>
        public void Send(Stream stream)
        {
            this.writer.Flush();
            byte[] bytes = this.data.ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, bytes.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == bytes.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // The SPID bytes of the header stay zero here, whereas a real server puts the
                // session's process id in them.
                packet[6] = packetId++;
                Array.Copy(bytes, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < bytes.Length);
        }

        private static byte FixedLength(byte type)
        {
            return type == IntN ? (byte)4 : type == BitN ? (byte)1 : (byte)8;
        }

        private void WriteBVarChar(string text)
        {
            this.writer.Write((byte)text.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}

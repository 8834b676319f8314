// A plain stand-in for Microsoft SQL Server, not a database engine: it speaks just enough TDS on
// 127.0.0.1 to log a SqlClient connection in with one SQL login and to answer the queries that
// MsSqlServerInfo sends, from a data file of databases. Anything else gets an error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each client on a thread of its own.
    /// </summary>
    public class StandInServer
    {
        private const byte SqlBatchPacket = 0x01;
        private const byte Login7Packet = 0x10;
        private const byte PreLoginPacket = 0x12;

        private const string VersionQuery = "select @@microsoftversion /0x01000000";

        /// <summary>
        /// The columns of the database list query, in the order of the data file's first fields.
        /// </summary>
        private static readonly Column[] ListColumns = new Column[]
        {
            new Column("Name", TdsResponse.NVarChar),
            new Column("Status", TdsResponse.IntN),
            new Column("CreateDate", TdsResponse.DateTimeN),
            new Column("Collation", TdsResponse.NVarChar),
            new Column("Owner", TdsResponse.NVarChar),
            new Column("CompatibilityLevel", TdsResponse.IntN),
            new Column("AutoClose", TdsResponse.IntN),
            new Column("AutoCreateStatistics", TdsResponse.IntN),
            new Column("AutoShrink", TdsResponse.IntN),
            new Column("AutoUpdateStatistics", TdsResponse.IntN)
        };

        private static readonly Column[] SizeColumns = new Column[]
        {
            new Column("CaseSensitive", TdsResponse.BitN),
            new Column("Size", TdsResponse.FloatN),
            new Column("DataSpaceUsage", TdsResponse.FloatN)
        };

        private readonly TcpListener listener;
        private readonly string loginName;
        private readonly string password;
        private readonly int majorVersion;

        /// <summary>
        /// The data file's lines, split into fields: the list columns, then SizePages and UsedPages.
        /// </summary>
        private readonly List<string[]> databases = new List<string[]>();

        /// <summary>
        /// Port 0 takes a free port; Port tells which once started.
        /// </summary>
        public StandInServer(int port, string loginName, string password, int majorVersion, string dataFile)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.loginName = loginName;
            this.password = password;
            this.majorVersion = majorVersion;
            foreach (string line in File.ReadAllLines(dataFile))
            {
                if (line.Length > 0 && line.StartsWith("#") == false)
                {
                    this.databases.Add(line.Split('|'));
                }
            }
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint)this.listener.LocalEndpoint).Port;
            }
        }

        public void Start()
        {
            this.listener.Start();
            Thread thread = new Thread(this.AcceptClients);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    Thread thread = new Thread(() => this.Serve(client));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (SocketException)
            {
                // Stop closes the listener, which ends the loop here.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    bool loggedIn = false;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TdsResponse response = new TdsResponse();
                        if (type == PreLoginPacket)
                        {
                            response.PreLogin(this.majorVersion);
                        }
                        else if (type == Login7Packet)
                        {
                            loggedIn = this.Login(message, response);
                        }
                        else if (type == SqlBatchPacket && loggedIn)
                        {
                            // TDS 7.2 and later put ALL_HEADERS, led by its total length, before
                            // the text.
                            int headers = BitConverter.ToInt32(message, 0);
                            this.Answer(Encoding.Unicode.GetString(message, headers, message.Length - headers), response);
                        }
                        else
                        {
                            return;
                        }

                        response.Send(stream);
                        if (type == Login7Packet && loggedIn == false)
                        {
                            return;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }

        /// <summary>
        /// Joins the packets of one message; null when the client closes the connection.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (ReadFully(stream, header) == false)
                {
                    return null;
                }

                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - header.Length];
                if (ReadFully(stream, body) == false)
                {
                    return null;
                }

                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read <= 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        private bool Login(byte[] login, TdsResponse response)
        {
            // LOGIN7 keeps offset and length (in characters) of the user name at 40 and of the
            // password at 44.
            string user = LoginField(login, 40, false);
            if (user == this.loginName && LoginField(login, 44, true) == this.password)
            {
                response.EnvChangeDatabase("master");
                response.LoginAck(this.majorVersion);
                response.Done(0, 0);
                return true;
            }

            response.Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
            response.Done(TdsResponse.DoneError, 0);
            return false;
        }

        private static string LoginField(byte[] login, int position, bool password)
        {
            int offset = BitConverter.ToUInt16(login, position);
            byte[] bytes = new byte[BitConverter.ToUInt16(login, position + 2) * 2];
            Array.Copy(login, offset, bytes, 0, bytes.Length);
            if (password)
            {
                // The client swaps the nibbles of each byte and XORs it with 0xA5; this undoes it.
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
                }
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// Answers the version query, the database list and the per-database size query; versions
        /// before 9 answer the sysdatabases and dbo.sysfiles forms, later ones the sys views.
        /// </summary>
        private void Answer(string sql, TdsResponse response)
        {
            string text = sql.Trim();
            bool version8 = this.majorVersion < 9;
            if (string.Equals(text, VersionQuery, StringComparison.OrdinalIgnoreCase))
            {
                response.Columns(new Column(string.Empty, TdsResponse.IntN));
                response.Row(this.majorVersion);
                response.Done(TdsResponse.DoneCount, 1);
            }
            else if (text.StartsWith("use [master]", StringComparison.OrdinalIgnoreCase)
                && text.EndsWith(version8 ? "from sysdatabases d" : "from sys.databases d", StringComparison.OrdinalIgnoreCase))
            {
                response.Columns(ListColumns);
                foreach (string[] database in this.databases)
                {
                    object[] values = new object[ListColumns.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = ToValue(database[i], ListColumns[i].Type);
                    }
                    response.Row(values);
                }
                response.Done(TdsResponse.DoneCount, this.databases.Count);
            }
            else if (text.StartsWith("use [", StringComparison.OrdinalIgnoreCase)
                && text.Contains("[CaseSensitive]") && text.Contains("[Size]") && text.Contains("[DataSpaceUsage]")
                && text.Contains(version8 ? "dbo.sysfiles" : "sys.database_files"))
            {
                string name = UsedDatabase(text);
                string[] database = this.databases.Find(d => d[0] == name);
                if (database == null)
                {
                    response.Error(911, 16, string.Format("Database '{0}' does not exist.", name));
                    response.Done(TdsResponse.DoneError, 0);
                    return;
                }

                // Like a server, only an online (Normal) database can be opened.
                if ((int.Parse(database[1], CultureInfo.InvariantCulture) & 1) == 0)
                {
                    response.Error(942, 14, string.Format("Database '{0}' cannot be opened because it is offline.", name));
                    response.Done(TdsResponse.DoneError, 0);
                    return;
                }

                // A _CS_ collation compares 'a' and 'A' as different; version 8 counts the size
                // in KB and has no data space figure.
                double pages = double.Parse(database[10], CultureInfo.InvariantCulture);
                double usedPages = double.Parse(database[11], CultureInfo.InvariantCulture);
                response.Columns(SizeColumns);
                response.Row(database[3].Contains("_CS_"), version8 ? pages * 8 : pages, version8 ? -1 : usedPages);
                response.Done(TdsResponse.DoneCount, 1);
            }
            else
            {
                response.Error(102, 15, "The SQL Server stand-in does not answer this batch.");
                response.Done(TdsResponse.DoneError, 0);
            }
        }

        /// <summary>
        /// The name inside "use [...]", where "]]" stands for "]".
        /// </summary>
        private static string UsedDatabase(string text)
        {
            StringBuilder name = new StringBuilder();
            for (int i = "use [".Length; i < text.Length; i++)
            {
                if (text[i] != ']')
                {
                    name.Append(text[i]);
                }
                else if (i + 1 < text.Length && text[i + 1] == ']')
                {
                    name.Append(']');
                    i++;
                }
                else
                {
                    break;
                }
            }
            return name.ToString();
        }

        private static object ToValue(string field, byte type)
        {
            if (field.Length == 0)
            {
                return null;
            }
            if (type == TdsResponse.IntN)
            {
                return int.Parse(field, CultureInfo.InvariantCulture);
            }
            if (type == TdsResponse.DateTimeN)
            {
                return DateTime.Parse(field, CultureInfo.InvariantCulture);
            }
            return field;
        }
    }
}

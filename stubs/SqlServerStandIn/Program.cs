// A plain stand-in for Microsoft SQL Server, not a database engine: this console program starts the
// TDS listener of StandInServer on 127.0.0.1 and serves until it is killed.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// Arguments: port, login name, password, data file and, optionally, the major version to
        /// report (10 when left out).
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn PORT LOGIN PASSWORD DATAFILE [MAJORVERSION]");
                return 2;
            }

            int majorVersion = args.Length > 4 ? int.Parse(args[4]) : 10;
            StandInServer server = new StandInServer(int.Parse(args[0]), args[1], args[2], majorVersion, args[3]);
            server.Start();
            Console.WriteLine("SQL Server stand-in, version {0}, listening on 127.0.0.1:{1}", majorVersion, server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

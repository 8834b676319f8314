/*
 * A console program that connects to a SQL Server through MsSqlServerInfo with the server, user
 * and password from its arguments. It prints the access method that Connect settled on, then one
 * line per database, then, if a fourth argument is given, the database looked up by that name. It
 * returns 2 on a usage error, 0 on success, and 1 when the library throws MsSqlServerInfoException
 * or ArgumentNullException.
 */
using System;
using MsSqlServerInfo;

namespace Example
{
    /// <summary>
    /// Uses the library the way a COM client does: connect, walk the databases, look one up,
    /// disconnect.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: server, user, password and, optionally, the name of a database to look up.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example SERVER USER PASSWORD [DATABASE]");
                return 2;
            }

            MsSqlServerInfo.MsSqlServerInfo info = new MsSqlServerInfo.MsSqlServerInfo();
            info.ServerName = args[0];
            info.UserName = args[1];
            info.Password = args[2];
            // The default is SMO only, and under it Connect fails with "can not load SMO" where
            // SMO is absent; false lets Connect try other methods.
            info.UseOnlySMO = false;
            try
            {
                info.Connect();
                Console.WriteLine("Method: {0}", info.Method);

                DatabaseInfos databases = info.DatabaseInfos;
                // GetNext hands out the items in order and throws ArgumentOutOfRangeException once
                // past the end, so MyCount bounds the loop.
                for (int i = 0; i < databases.MyCount; i++)
                {
                    Print(databases.GetNext());
                }

                if (args.Length > 3)
                {
                    Console.Write("Found: ");
                    // The lookup matches the exact, case-sensitive name: an unknown name throws
                    // MsSqlServerInfoException, and an empty one throws ArgumentNullException,
                    // which the second catch handles.
                    Print(info.GetDatabaseInfo(args[3]));
                }

                info.Disconnect();
                return 0;
            }
            catch (MsSqlServerInfoException err)
            {
                Console.WriteLine(err.Message);
            }
            catch (ArgumentNullException err)
            {
                Console.WriteLine(err.Message);
            }
            return 1;
        }

        private static void Print(IDatabaseInfo database)
        {
            Console.WriteLine("{0}; Status={1}; CreateDate={2:yyyy-MM-dd HH:mm:ss}; Collation={3}; Owner={4}; CompatibilityLevel={5}; AutoClose={6}; AutoCreateStatistics={7}; AutoShrink={8}; AutoUpdateStatistics={9}; CaseSensitive={10}; Size={11}; DataSpaceUsage={12}",
                database.Name, database.Status, database.CreateDate, database.Collation, database.Owner, database.CompatibilityLevel,
                database.AutoClose, database.AutoCreateStatistics, database.AutoShrink, database.AutoUpdateStatistics,
                database.CaseSensitive, database.Size, database.DataSpaceUsage);
        }
    }
}

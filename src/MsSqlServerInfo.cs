/*
 * Collects per-database details from a SQL Server instance for COM and .NET callers. Connect first
 * tries SMO through reflection, then, when UseOnlySMO is false, a SqlClient connection and finally
 * an OLE DB connection, and records which one succeeded in Method. The DatabaseInfos getter fills
 * the list once, on first use, from whichever source is set: SMO objects read by reflection, or
 * catalog queries run over the open ADO.NET connection. GetDatabaseInfo searches that cached list
 * by name. Connect must succeed before DatabaseInfos or GetDatabaseInfo is used, or they throw.
 */
using System;
using System.Collections;
using System.Reflection;

namespace MsSqlServerInfo
{
    /// <summary>
    /// The numbering follows the order in which Connect tries each source, and Method holds the one
    /// that connected.
    /// </summary>
    public enum MsSqlServerInfoMethod
    {
        SMO = 0,
        SqlClient = 1,
        OleDB = 2,
    };

    /// <summary>
    /// Names are built as "Version" plus the server's level number, so a level without a member
    /// here fails to parse and is reported as Version100.
    /// </summary>
    public enum CompatibilityLevel
    {
        Version60 = 60,
        Version65 = 65,
        Version70 = 70,
        Version80 = 80,
        Version90 = 90,
        Version100 = 100
    };

    /// <summary>
    /// The catalog queries below combine these values with bitwise OR, so one database can carry
    /// several flags, and Enum.Parse turns numbers or comma-joined names back into this type.
    /// </summary>
    [FlagsAttribute]
    public enum DatabaseStatus
    {
        /// <summary>
        /// Status cannot be determined
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Normal
        /// </summary>
        Normal = 1,
        /// <summary>
        /// Restoring
        /// </summary>
        Restoring = 2,
        /// <summary>
        /// Recovery Pending
        /// </summary>
        RecoveryPending = 4,
        /// <summary>
        /// Recovering
        /// </summary>
        Recovering = 8,
        /// <summary>
        /// Suspect
        /// </summary>
        Suspect = 16,
        /// <summary>
        /// Offline
        /// </summary>
        Offline = 32,
        /// <summary>
        /// Equals Restoring, RecoveryPending, Recovering, Suspect and Offline together
        /// (2+4+8+16+32); the SQL reader tests against it to skip databases it cannot open.
        /// </summary>
        Inaccessible = 62,
        /// <summary>
        /// Standby
        /// </summary>
        Standby = 64,
        /// <summary>
        /// Shutting Down
        /// </summary>
        Shutdown = 128,
        /// <summary>
        /// Emergency Mode
        /// </summary>
        EmergencyMode = 256,
        /// <summary>
        /// Auto Closed
        /// </summary>
        AutoClosed = 512
    };

    /// <summary>
    /// Fixed GUID for the COM interface; callers set the connection properties, call Connect, and
    /// then call GetDatabaseInfo.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("C3EC588F-713F-47C3-A5B2-D1A813757C29")]
    public interface IMsSqlServerInfo
    {
        string ServerName
        {
            get;
            set;
        }
        string UserName
        {
            get;
            set;
        }
        string Password
        {
            get;
            set;
        }
        int ConnectionTimeout
        {
            get;
            set;
        }
        bool UseOnlySMO
        {
            get;
            set;
        }

        MsSqlServerInfoMethod Method
        {
            get;
            set;
        }

        void Connect();
        void Disconnect();
        IDatabaseInfo GetDatabaseInfo(string name);
    }

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.GuidAttribute("F4DB00FA-0936-40C7-905A-64A52F9D867E")]
    public class MsSqlServerInfo : IMsSqlServerInfo
    {
        /// <summary>
        /// Name of server
        /// </summary>
        public string ServerName
        {
            get;
            set;
        }

        /// <summary>
        /// SQL user name
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// Password of SQL user
        /// </summary>
        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// Time that will wait for server response.
        /// </summary>
        public int ConnectionTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// If value true this COM component will use only SMO, otherwise it will try to use other method if it can.
        /// </summary>
        private bool _useOnlySMO = true;
        /// <summary>
        /// Defaults to true, so unless it is set to false, Connect stops with an error when SMO
        /// cannot be loaded instead of trying SqlClient and OLE DB.
        /// </summary>
        public bool UseOnlySMO
        {
            get
            {
                return _useOnlySMO;
            }
            set
            {
                _useOnlySMO = value;
            }
        }

        /// <summary>
        /// Set by whichever Connect step succeeded; Disconnect does not clear it.
        /// </summary>
        public MsSqlServerInfoMethod Method
        {
            get;
            set;
        }

        /// <summary>
        /// Contain databases information
        /// </summary>
        private DatabaseInfos _databaseInfos = new DatabaseInfos();

        /// <summary>
        /// Fills the list lazily, once per instance. The first read after Connect picks the source
        /// in the order SMO object, SqlClient connection, OLE DB connection, and later reads return
        /// the same list without querying again.
        /// </summary>
        public DatabaseInfos DatabaseInfos
        {
            get
            {
                if (isConnected == false)
                {
                    throw new MsSqlServerInfoException("Getting DatabaseInfos error: is not connected to server");
                }

                if (_isDatabaseInfosInitialized == false)
                {
                    if (serverSmo != null)
                    {
                        FillDatabaseInfosBySMO();
                    }
                    else if (connectionSqlClient != null)
                    {
                        FillDatabaseInfosWithoutSMO(connectionSqlClient.CreateCommand());
                    }
                    else if (connectionOleDB != null)
                    {
                        FillDatabaseInfosWithoutSMO(connectionOleDB.CreateCommand());
                    }

                    // Set even when no source was present, in which case the list stays empty; if
                    // a fill throws, the flag stays false and the exception reaches the caller.
                    _isDatabaseInfosInitialized = true;
                }

                return _databaseInfos;
            }
        }

        /// <summary>
        /// Reads each SMO Database object by reflection, so no compile-time reference to SMO is
        /// needed. After the loop the SMO connection is closed and the SMO fields are cleared,
        /// which is why Disconnect later finds serverSmo null.
        /// </summary>
        private void FillDatabaseInfosBySMO()
        {
            Type serverSMOType = serverSmo.GetType();
            Object context = serverSMOType.GetProperty("ConnectionContext").GetValue(serverSmo, null);
            PropertyInfo nonPooledConnection = context.GetType().GetProperty("NonPooledConnection");
            nonPooledConnection.SetValue(context, true, null);

            PropertyInfo databasesProperty = serverSMOType.GetProperty("Databases");
            ICollection databases = (ICollection)databasesProperty.GetValue(serverSmo, null);
            try
            {
                // Reading Count forces the collection to load. If that first attempt throws with
                // an inner exception, Count is read once more and a second failure propagates; an
                // exception without an inner exception is swallowed and the loop below still runs.
                int c = databases.Count;
            }
            catch (Exception err)
            {
                if (err.InnerException != null)
                {
                    //Try open of panding databases
                    int c = databases.Count;
                }
            }

            foreach (Object database in databases)
            {
                Type databaseType = database.GetType();

                DatabaseInfo databaseInfo = new DatabaseInfo();
                databaseInfo.Name = (string)databaseType.GetProperty("Name").GetValue(database, null);

                Object status = databaseType.GetProperty("Status").GetValue(database, null);
                // The status object's text is parsed by name, so a value like "Normal, AutoClosed"
                // maps to combined flags; a name that DatabaseStatus lacks makes Enum.Parse throw
                // and ends the fill.
                DatabaseStatus databaseStatus = (DatabaseStatus)Enum.Parse(typeof(DatabaseStatus), status.ToString());
                databaseInfo.Status = databaseStatus.ToString();
                // Only databases with the Normal flag have their other properties read; the rest
                // keep the constructor defaults apart from Name and Status.
                if ((databaseStatus & DatabaseStatus.Normal) == DatabaseStatus.Normal)
                {
                    databaseInfo.Collation = (string)databaseType.GetProperty("Collation").GetValue(database, null);

                    Object compatibilityLevel = databaseType.GetProperty("CompatibilityLevel").GetValue(database, null);
                    try
                    {
                        // The level object's text is parsed as a member name, and any text without
                        // a matching member falls back to Version100.
                        CompatibilityLevel compatibility = (CompatibilityLevel)Enum.Parse(typeof(CompatibilityLevel), compatibilityLevel.ToString());
                        databaseInfo.CompatibilityLevel = Enum.GetName(typeof(CompatibilityLevel), compatibility);
                    }
                    catch
                    {
                        databaseInfo.CompatibilityLevel = Enum.GetName(typeof(CompatibilityLevel), CompatibilityLevel.Version100);
                    }

                    databaseInfo.CreateDate = (DateTime)databaseType.GetProperty("CreateDate").GetValue(database, null);

                    // Reading Owner can throw or return an empty value, and both cases give
                    // "Unknown".
                    try
                    {
                        databaseInfo.Owner = (string)databaseType.GetProperty("Owner").GetValue(database, null);
                        if (string.IsNullOrEmpty(databaseInfo.Owner))
                        {
                            databaseInfo.Owner = "Unknown";
                        }
                    }
                    catch
                    {
                        databaseInfo.Owner = "Unknown";
                    }

                    databaseInfo.Size = (double)databaseType.GetProperty("Size").GetValue(database, null);

                    Object databaseOptions = databaseType.GetProperty("DatabaseOptions").GetValue(database, null);
                    Type databaseOptionsType = databaseOptions.GetType();
                    databaseInfo.AutoClose = (bool)databaseOptionsType.GetProperty("AutoClose").GetValue(databaseOptions, null);
                    databaseInfo.AutoCreateStatistics = (bool)databaseOptionsType.GetProperty("AutoCreateStatistics").GetValue(databaseOptions, null);
                    databaseInfo.AutoShrink = (bool)databaseOptionsType.GetProperty("AutoShrink").GetValue(databaseOptions, null);
                    databaseInfo.AutoUpdateStatistics = (bool)databaseOptionsType.GetProperty("AutoUpdateStatistics").GetValue(databaseOptions, null);

                    databaseInfo.CaseSensitive = (bool)databaseType.GetProperty("CaseSensitive").GetValue(database, null);
                    databaseInfo.DataSpaceUsage = (double)databaseType.GetProperty("DataSpaceUsage").GetValue(database, null);
                }

                // Every database is added, including those whose details were skipped above.
                _databaseInfos.Add(databaseInfo);
            }

            {
                // Disconnects the SMO connection context and drops the assembly and server
                // references, so after the first fill this instance holds no SMO state.
                MethodInfo disconnectMethod = context.GetType().GetMethod("Disconnect");
                disconnectMethod.Invoke(context, null);
                serverSmo = null;
                _smo = null;
                _connectionInfo = null;
            }
        }

        /// <summary>
        /// Each DBTo helper reads a column by name and converts it, returning a fixed default for
        /// DBNull: an empty string, the given default, 0, midnight of 1900-01-01, or false.
        /// </summary>
        private string DBToString(System.Data.IDataReader dr, string name)
        {
            Object o = dr[dr.GetOrdinal(name)];
            if (System.DBNull.Value.Equals(o) == false)
            {
                return Convert.ToString(o);
            }
            return string.Empty;
        }

        /// <summary>
        /// Used for CompatibilityLevel with the default "100", so a null level ends up as
        /// "Version100".
        /// </summary>
        private string DBToString(System.Data.IDataReader dr, string name, string def)
        {
            Object o = dr[dr.GetOrdinal(name)];
            if (System.DBNull.Value.Equals(o) == false)
            {
                return Convert.ToString(o);
            }

            return def;
        }

        private int DBToInt(System.Data.IDataReader dr, string name)
        {
            Object o = dr[dr.GetOrdinal(name)];
            if (System.DBNull.Value.Equals(o) == false)
            {
                return Convert.ToInt32(o);
            }
            return 0;
        }

        private double DBToDouble(System.Data.IDataReader dr, string name)
        {
            Object o = dr[dr.GetOrdinal(name)];
            if (System.DBNull.Value.Equals(o) == false)
            {
                return Convert.ToDouble(o);
            }
            return 0;
        }

        private DateTime DBToDateTime(System.Data.IDataReader dr, string name)
        {
            Object o = dr[dr.GetOrdinal(name)];
            if (System.DBNull.Value.Equals(o) == false)
            {
                return Convert.ToDateTime(o);
            }
            return new DateTime(1900, 1, 1, 0, 0, 0);
        }

        private bool DBToBool(System.Data.IDataReader dr, string name)
        {
            Object o = dr[dr.GetOrdinal(name)];
            if (System.DBNull.Value.Equals(o) == false)
            {
                return Convert.ToBoolean(o);
            }
            return false;
        }

        /// <summary>
        /// Builds one DatabaseInfo from the current row of the catalog query and appends it;
        /// AddDatabaseInfoEx fills CaseSensitive, Size and DataSpaceUsage later.
        /// </summary>
        private void AddDatabaseInfo(System.Data.IDataReader dr)
        {
            DatabaseInfo databaseInfo = new DatabaseInfo();

            //Name
            databaseInfo.Name = DBToString(dr, "Name");

            //Status
            int iStatus = DBToInt(dr, "Status");
            // Status 0 gives "Unknown"; any other number becomes flag names, so 544 (0x20|0x200)
            // gives "Offline, AutoClosed".
            if (iStatus != 0)
            {
                try
                {
                    DatabaseStatus databaseStatus = (DatabaseStatus)Enum.Parse(typeof(DatabaseStatus), iStatus.ToString());
                    databaseInfo.Status = databaseStatus.ToString();
                }
                catch
                {
                    databaseInfo.Status = "Unknown";
                }
            }
            else
            {
                databaseInfo.Status = "Unknown";
            }

            //CreateDate
            databaseInfo.CreateDate = DBToDateTime(dr, "CreateDate");

            //Collation
            databaseInfo.Collation = DBToString(dr, "Collation");

            //Owner
            databaseInfo.Owner = DBToString(dr, "Owner");

            // A null or empty owner is reported as "Unknown", matching the SMO reader.
            if (string.IsNullOrEmpty(databaseInfo.Owner))
            {
                databaseInfo.Owner = "Unknown";
            }

            //CompatibilityLevel
            string sCompatLevel = "Version" + DBToString(dr, "CompatibilityLevel", "100");
            // Level 80 gives "Version80" and the member Version80, while 110 has no member, so
            // Enum.Parse throws and Version100 is used.
            try
            {
                CompatibilityLevel compatibility = (CompatibilityLevel)Enum.Parse(typeof(CompatibilityLevel), sCompatLevel);
                databaseInfo.CompatibilityLevel = Enum.GetName(typeof(CompatibilityLevel), compatibility);
            }
            catch
            {
                databaseInfo.CompatibilityLevel = Enum.GetName(typeof(CompatibilityLevel), CompatibilityLevel.Version100);
            }

            //AutoClose
            databaseInfo.AutoClose = DBToBool(dr, "AutoClose");

            //AutoCreateStatistics
            databaseInfo.AutoCreateStatistics = DBToBool(dr, "AutoCreateStatistics");

            //AutoShrink
            databaseInfo.AutoShrink = DBToBool(dr, "AutoShrink");

            //AutoUpdateStatistics
            databaseInfo.AutoUpdateStatistics = DBToBool(dr, "AutoUpdateStatistics");

            _databaseInfos.Add(databaseInfo);
        }

        /// <summary>
        /// Copies the per-database extras from the single aggregate row of the size query onto an
        /// existing record instead of creating a new one.
        /// </summary>
        private void AddDatabaseInfoEx(System.Data.IDataReader dr, DatabaseInfo databaseInfo)
        {
            //CaseSensitive
            databaseInfo.CaseSensitive = DBToBool(dr, "CaseSensitive");

            //Size
            databaseInfo.Size = DBToDouble(dr, "Size");

            //DataSpaceUsage
            databaseInfo.DataSpaceUsage = DBToDouble(dr, "DataSpaceUsage");
        }

        /// <summary>
        /// Runs on an open SqlClient or OLE DB connection and reuses one command for three steps:
        /// the server's major version, a catalog query for all databases, and a size query inside
        /// each accessible database. The per-database "use" statements change the connection's
        /// current database, so the connection is left on the last one queried.
        /// </summary>
        private void FillDatabaseInfosWithoutSMO(System.Data.Common.DbCommand dbCommand)
        {
            // Integer division by 0x01000000 keeps the top byte of @@microsoftversion, the major
            // version number; the sysdatabases query text is used only when that number is 8.
            dbCommand.CommandText = "select @@microsoftversion /0x01000000";            
            int iSQLServerVersion = (int)dbCommand.ExecuteScalar();            
            if (iSQLServerVersion == 8)
            {
                // Maps the numeric status codes onto DatabaseStatus bits (1 Restoring 0x2, 2
                // Recovering 0x8, 3 RecoveryPending 0x4, 4 Suspect 0x10, 5 EmergencyMode 0x100, 6
                // Offline 0x20, any other code Normal 0x1) and ORs in AutoClosed 0x200 when the
                // shutdown property is null; code 6 with a null shutdown property yields 0x220,
                // which is 544.
                dbCommand.CommandText = @"use [master]
select
d.name Name
,case when DATABASEPROPERTY(d.name,'IsShutDown') is null then 0x200 
else 0 
end | 
case d.status 
when 1 then 0x2 
when 2 then 0x8 
when 3 then 0x4 
when 4 then 0x10 
when 5 then 0x100 
when 6 then 0x20 
else 1
end Status
,d.crdate CreateDate
,databasepropertyex(d.name, N'collation') Collation
,suser_sname(d.sid) Owner
,d.cmptlevel CompatibilityLevel
,databaseproperty(d.name, 'IsAutoClose') AutoClose
,databaseproperty(d.name, 'IsAutoCreateStatistics') AutoCreateStatistics
,databaseproperty(d.name, 'IsAutoShrink ') AutoShrink
,databaseproperty(d.name, 'IsAutoUpdateStatistics') AutoUpdateStatistics
from sysdatabases d";
            }
            else
            {
                // Applies the same mapping over sys.databases and also ORs in Standby 0x40 when
                // is_in_standby is 1 and Shutdown 0x80 when is_cleanly_shutdown is 1; code 0 with
                // standby set yields 0x41, which parses as "Normal, Standby".
                dbCommand.CommandText = @"use [master]
select
d.name Name
,case when DATABASEPROPERTY(d.name,'IsShutDown') is null then 0x200 
else 0 
end | 
case 
when 1 = d.is_in_standby then 0x40 
else 0 
end | 
case 
when 1 = d.is_cleanly_shutdown then 0x80 
else 0 
end | 
case d.state 
when 1 then 0x2 
when 2 then 0x8 
when 3 then 0x4 
when 4 then 0x10 
when 5 then 0x100 
when 6 then 0x20 
else 1
end Status
,d.create_date CreateDate
,d.collation_name Collation
,suser_sname(d.owner_sid) Owner
,d.compatibility_level CompatibilityLevel
,databaseproperty(d.name, 'IsAutoClose') AutoClose
,databaseproperty(d.name, 'IsAutoCreateStatistics') AutoCreateStatistics
,databaseproperty(d.name, 'IsAutoShrink ') AutoShrink
,databaseproperty(d.name, 'IsAutoUpdateStatistics') AutoUpdateStatistics
from sys.databases d";
            }

            // The reader is closed before the loop below reuses the command on the same
            // connection.
            using (System.Data.IDataReader dr = dbCommand.ExecuteReader())
            {
                while (dr.Read())
                {
                    AddDatabaseInfo(dr);
                }
            }
            
            //Add size information to each database
            foreach (DatabaseInfo dbInfo in _databaseInfos)
            {
                // A status of "Unknown" parses to 0 and is not skipped, so its size query still
                // runs.
                try
                {
                    // A database with any Inaccessible flag, alone or combined as in
                    // "Offline, AutoClosed", cannot be opened and is skipped.
                    DatabaseStatus databaseStatus = (DatabaseStatus)Enum.Parse(typeof(DatabaseStatus), dbInfo.Status);
                    if ((databaseStatus & DatabaseStatus.Inaccessible) != 0)
                    {
                        continue;
                    }

                }
                catch
                {
                    continue;
                }

                // Doubles any closing bracket so that the name stays one bracketed identifier: a]b
                // becomes [a]]b].
                string quotedName = dbInfo.Name.Replace("]", "]]");
                // On version 8 the query itself computes Size as pages times 8192/1024 and fixes
                // DataSpaceUsage at -1.
                if(iSQLServerVersion == 8) 
                {
                    dbCommand.CommandText = "use [" + quotedName + @"]
SELECT
CAST(case when 'a' <> 'A' then 1 else 0 end AS bit) AS [CaseSensitive],
sum(convert(float,size)) * (8192.0/1024.0) AS [Size],
-1 AS [DataSpaceUsage]
FROM dbo.sysfiles";
                }
                else
                {
                    // The text compare tests the current database's collation: 1 means
                    // case-sensitive. Size here is a plain page sum, converted to KB below as on
                    // version 8.
                    dbCommand.CommandText = "use [" + quotedName +@"]
SELECT
CAST(case when 'a' <> 'A' then 1 else 0 end AS bit) AS [CaseSensitive],
(SELECT SUM(CAST(df.size as float)) FROM sys.database_files AS df WHERE df.type in ( 0, 2, 4 ) ) AS [Size],
SUM(CASE WHEN a.type <> 1 THEN a.used_pages WHEN p.index_id < 2 THEN a.data_pages ELSE 0 END) AS [DataSpaceUsage]
FROM
sys.allocation_units AS a INNER JOIN sys.partitions AS p ON (a.type = 2 AND p.partition_id = a.container_id) OR (a.type IN (1,3) AND p.hobt_id = a.container_id)
";
                }

                // The aggregate query returns exactly one row, so AddDatabaseInfoEx runs once per
                // database.
                using (System.Data.IDataReader dr = dbCommand.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        AddDatabaseInfoEx(dr, dbInfo);
                    }
                }

                if (iSQLServerVersion != 8)
                {
                    // Converts the page sum to kilobytes, so 1280 pages become 10240;
                    // DataSpaceUsage is not scaled and stays a page count.
                    dbInfo.Size = dbInfo.Size * (8192.0 / 1024.0);
                }
            }
        }

        /// <summary>
        /// Microsoft.SqlServer.ConnectionInfo assembly
        /// </summary>
        private Assembly _connectionInfo = null;

        /// <summary>
        /// Microsoft.SqlServer.Smo assembly
        /// </summary>
        private Assembly _smo = null;

        /// <summary>
        /// Microsoft.SqlServer.Management.Smo.Server object, it is null if SMO cannot be loaded.
        /// </summary>
        private object serverSmo = null;

        /// <summary>
        /// An object of System.Data.SqlClient.SqlConnection type, it is null if MS SQL SMO has to be used
        /// </summary>
        private System.Data.SqlClient.SqlConnection connectionSqlClient = null;

        /// <summary>
        /// An object of System.Data.OleDb.OleDbConnection type, it is null if MS SQL SMO has to be used
        /// </summary>
        private System.Data.OleDb.OleDbConnection connectionOleDB = null;

        /// <summary>
        /// If value of variable true, connection to server was succesfull 
        /// </summary>
        private bool isConnected = false;

        /// <summary>
        /// If value of variable true, all databases loaded already
        /// </summary>
        private bool _isDatabaseInfosInitialized = false;


        /// <summary>
        /// Finds the SMO assemblies and stores them in _connectionInfo and _smo; any exception is
        /// returned through loadException together with false instead of being thrown.
        /// </summary>
        private bool TryLoadSMOAssemblies(out Exception loadException)
        {
            try
            {
                loadException = null;

                string assemblyNameFormat = "{0}, Version={1}, Culture=neutral, PublicKeyToken={2}";
                Type serverType = Type.GetTypeFromProgID("Microsoft.SqlServer.Management.Smo.Server");
                // When no COM ProgID is registered for the SMO Server type, it falls back to
                // loading whichever versions are found by partial name.
                if (serverType == null)
                {
                    _connectionInfo = Assembly.LoadWithPartialName("Microsoft.SqlServer.ConnectionInfo");
                    _smo = Assembly.LoadWithPartialName("Microsoft.SqlServer.Smo");
                }
                else
                {
                    // Takes the version as the text between "Version=" and the next comma, and the
                    // token as everything after "PublicKeyToken=", so both assemblies load with
                    // the same version and key as the registered Server type.
                    String assemblyName = serverType.Assembly.FullName;
                    string assemblyVersion = assemblyName.Substring(assemblyName.IndexOf("Version="));
                    assemblyVersion = assemblyVersion.Substring(assemblyVersion.IndexOf("=") + 1);
                    assemblyVersion = assemblyVersion.Substring(0, assemblyVersion.IndexOf(",")).Trim();

                    string assemblyPKey = assemblyName.Substring(assemblyName.IndexOf("PublicKeyToken="));
                    assemblyPKey = assemblyPKey.Substring(assemblyPKey.IndexOf("=") + 1).Trim();
                    _connectionInfo = Assembly.Load(string.Format(assemblyNameFormat, "Microsoft.SqlServer.ConnectionInfo", assemblyVersion, assemblyPKey));
                    _smo = Assembly.Load(string.Format(assemblyNameFormat, "Microsoft.SqlServer.Smo", assemblyVersion, assemblyPKey));
                }

                // A partial-name load gives null when SMO is not installed.
                return _connectionInfo != null && _smo != null;
            }
            catch (Exception err)
            {
                loadException = err;
                return false;
            }
        }

        /// <summary>
        /// Success here means the assemblies loaded and the ServerConnection and Server objects
        /// were built; exceptions from the reflection calls are not caught here and reach the
        /// private Connect.
        /// </summary>
        private bool ConnectBySMO(string serverName, string userName, string password, out Exception loadException)
        {
            if (TryLoadSMOAssemblies(out loadException) == false)
            {
                return false;
            }
                
            Type serverConnectionType = _connectionInfo.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");
            ConstructorInfo ctor; 
            object connection;
            // An empty user name selects the constructor that takes only the server name and sets
            // LoginSecure true, matching the integrated-security strings of the other two methods;
            // otherwise the SQL credentials are passed and LoginSecure is set false.
            if(string.IsNullOrEmpty(userName))
            {
               ctor = serverConnectionType.GetConstructor(
               BindingFlags.Public | BindingFlags.Instance, null,
               new Type[] { typeof(string) }, null);
               connection = ctor.Invoke(new object[] { serverName });

               PropertyInfo pinfo = serverConnectionType.GetProperty("LoginSecure");                                                   
               pinfo.SetValue(connection, true, null);
            }
            else
            {
                ctor = serverConnectionType.GetConstructor(
                        BindingFlags.Public | BindingFlags.Instance, null,
                        new Type[] { typeof(string), typeof(string), typeof(string) }, null);
                connection = ctor.Invoke(new object[] { serverName, userName, password });

                PropertyInfo pinfo = serverConnectionType.GetProperty("LoginSecure");
                pinfo.SetValue(connection, false, null);
            }

			// Passes ConnectionTimeout unchanged; Connect has already rejected negative values.
			PropertyInfo pTimeout = serverConnectionType.GetProperty("ConnectTimeout");
            pTimeout.SetValue(connection,this.ConnectionTimeout, null);

            Type serverType = _smo.GetType("Microsoft.SqlServer.Management.Smo.Server");
            ctor = serverType.GetConstructor(
            BindingFlags.Public | BindingFlags.Instance, null,
            new Type[] { serverConnectionType }, null);
            serverSmo = ctor.Invoke(new object[] { connection });
            Method = MsSqlServerInfoMethod.SMO;
            return true;
        }

        /// <summary>
        /// Opens a SqlClient connection to the master database; on success the open connection is
        /// kept for the DatabaseInfos getter and Method is set.
        /// </summary>
        private bool ConnectBySqlClient(string serverName, string userName, string password, out Exception loadException)
        {
            try
            {
                String connectionString;
                if (string.IsNullOrEmpty(userName))
                {
                    // An empty user name gives integrated Windows security; otherwise the user
                    // name and password are placed in the string as given.
                    connectionString = String.Format("Data Source={0};Initial Catalog=master;Integrated Security=SSPI;Connection Timeout={1};", serverName, this.ConnectionTimeout);
                }
                else
                {
                    connectionString = String.Format("Data Source={0};Initial Catalog=master;Persist Security Info=True;User ID={1};Password={2};Connection Timeout={3};", serverName, userName, password, this.ConnectionTimeout);
                }

                connectionSqlClient = new System.Data.SqlClient.SqlConnection(connectionString);
                connectionSqlClient.Open();
                Method = MsSqlServerInfoMethod.SqlClient;
                loadException = null;
                return true;
            }
            catch (Exception err)
            {
                // A connection that did not open must not be taken for the one to query.
                connectionSqlClient = null;
                loadException = err;
                return false;
            }
        }

        /// <summary>
        /// Works like ConnectBySqlClient but goes through the SQLOLEDB provider and sets Method to
        /// OleDB.
        /// </summary>
        private bool ConnectByOleDB(string serverName, string userName, string password, out Exception loadException)
        {
            try
            {
                String connectionString;
                if (String.IsNullOrEmpty(userName))
                {
                    connectionString = String.Format("Provider=SQLOLEDB;Data Source={0};Integrated Security=SSPI;Initial Catalog=master;Connect Timeout={1};", serverName, this.ConnectionTimeout);
                }
                else
                {
                    connectionString = String.Format("Provider=SQLOLEDB;Data Source={0};Persist Security Info=True;User ID={1};Password={2};Initial Catalog=master;Connect Timeout={3};", serverName, userName, password, this.ConnectionTimeout);
                }

                connectionOleDB = new System.Data.OleDb.OleDbConnection(connectionString);
                connectionOleDB.Open();
                Method = MsSqlServerInfoMethod.OleDB;
                loadException = null;
                return true;
            }
            catch (Exception err)
            {
                loadException = err;
                return false;
            }
        }

        /// <summary>
        /// Tries each source in turn and stops at the first success. Every failure calls Disconnect
        /// and surfaces as MsSqlServerInfoException, with any unexpected exception wrapped as the
        /// inner exception.
        /// </summary>
        private void Connect(string serverName, string userName, string password)
        {
            Exception err = null;
            try
            {
                bool connectionResult = ConnectBySMO(serverName, userName, password, out err);
                if (connectionResult)
                {
                    return;
                }

                if (UseOnlySMO)
                {
                    throw new MsSqlServerInfoException("Connect error: can not load SMO", err);
                }

                connectionResult = ConnectBySqlClient(serverName, userName, password, out err);
                if (connectionResult)
                {
                    return;
                }

                // Reached only after SqlClient has failed; a failed OLE DB attempt ends with its
                // error as the inner exception.
                connectionResult = this.ConnectByOleDB(serverName, userName, password, out err);
                if (connectionResult == false)
                {
                    throw new MsSqlServerInfoException("Connect error: can not get information by SMO, SqlClient, Ole DB", err);
                }
            }
            catch(MsSqlServerInfoException)
            {
                // The exception already carries its own message, so it is rethrown unchanged after
                // cleanup.
                Disconnect();
                throw;
            }
            catch (Exception err2)
            {
                Disconnect();

                // Combines the messages, so an earlier step's error "A" and this one "B" give
                // "A(B)"; without an earlier error the text is just "B".
                string prevError = string.Empty;
                if (err != null)
                {
                    prevError = err.Message + '(' + err2.Message + ')';
                }
                else
                {
                    prevError = err2.Message;
                }
                
                throw new MsSqlServerInfoException(string.Format("Connect error to server {0}: ", serverName) + prevError, err2);
            }
        }

        /// <summary>
        /// Checks the settings, turns null credentials into empty strings, and sets isConnected
        /// only after the private Connect returns, so a failed attempt leaves the instance
        /// disconnected.
        /// </summary>
        public void Connect()
        {
            if (string.IsNullOrEmpty(ServerName))
            {
                throw new MsSqlServerInfoException("Connect error: ServerName could not be empty");
            }

            string serverName = ServerName;
            string userName = UserName;
            string password = Password;
            if (string.IsNullOrEmpty(userName))
            {
                userName = "";
            }
            
            if (string.IsNullOrEmpty(password))
            {
                password = "";
            }

            // Zero passes this check and is handed unchanged to SMO or to the connection string.
            if (this.ConnectionTimeout < 0)
            {
                throw new MsSqlServerInfoException("Connect error: ConnectionTimeout could not be less zero");
            }

            this.Connect(serverName, userName, password);
            isConnected = true;
        }

        /// <summary>
        /// Closes at most one ADO.NET connection, and only when no SMO server object remains,
        /// because FillDatabaseInfosBySMO closes the SMO connection. The cached list and its loaded
        /// flag are kept, so after a later Connect the DatabaseInfos getter returns the same list
        /// without querying.
        /// </summary>
        public void Disconnect()
        {
            if (this.serverSmo == null)
            {
                if (this.connectionSqlClient != null && this.connectionSqlClient.State == System.Data.ConnectionState.Open)
                {
                    this.connectionSqlClient.Close();
                }
                else if (this.connectionOleDB != null && this.connectionOleDB.State == System.Data.ConnectionState.Open)
                {
                    this.connectionOleDB.Close();
                }
            }
            isConnected = false;
        }

        /// <summary>
        /// Reads DatabaseInfos, which loads the list on the first call and throws when not
        /// connected, then returns the first record whose name matches by case-sensitive ordinal
        /// comparison, so "Master" does not match "master".
        /// </summary>
        public IDatabaseInfo GetDatabaseInfo(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            DatabaseInfos databaseInfos = DatabaseInfos;
            foreach (DatabaseInfo databaseInfo in databaseInfos)
            {
                if (string.CompareOrdinal(databaseInfo.Name, name) == 0)
                {
                    return databaseInfo;
                }
            }

            // Reached when no record matches, including when the list is empty.
            throw new MsSqlServerInfoException(string.Format("GetDatabaseInfo error: database \"{0}\" doesn't exist on the server \"{1}\" or you haven't permissions", name, ServerName));
        }
    }
}

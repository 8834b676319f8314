/*
 * Holds one database's settings as a plain record that COM clients can read through a dual
 * interface, while .NET callers use the concrete class. The server-reading code creates an
 * instance with default values, overwrites the fields it can read, and adds it to a DatabaseInfos
 * list. Fields it cannot read keep the values set in the constructor. Status and
 * CompatibilityLevel carry enum names as text rather than the enum values themselves.
 */
using System;

namespace MsSqlServerInfo
{
    /// <summary>
    /// The fixed GUID gives COM clients a stable interface identity, and DatabaseInfo implements
    /// every member, so changing a member here also changes what COM clients see.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("AB240047-F1A8-44C8-8303-66310100069C")]
    public interface IDatabaseInfo
    {
        string Name
        {
            get;
            set;
        }
        string Status
        {
            get;
            set;
        }
        string Collation
        {
            get;
            set;
        }
        string CompatibilityLevel
        {
            get;
            set;
        }
        System.DateTime CreateDate
        {
            get;
            set;
        }
        string Owner
        {
            get;
            set;
        }
        double Size
        {
            get;
            set;
        }
        bool AutoClose
        {
            get;
            set;
        }
        bool AutoCreateStatistics
        {
            get;
            set;
        }
        bool AutoShrink
        {
            get;
            set;
        }
        bool AutoUpdateStatistics
        {
            get;
            set;
        }
        bool CaseSensitive
        {
            get;
            set;
        }
        double DataSpaceUsage
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Contain information about database
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.GuidAttribute("2F9C8434-B8F2-4C29-B6B6-95CF5C3D8F8C")]
    public class DatabaseInfo : IDatabaseInfo
    {
        /// <summary>
        /// Gives every field a defined value so that a database whose details are skipped still has
        /// no null strings; for example, the SMO reader leaves every field except Name and Status
        /// at these values when the Normal flag is missing.
        /// </summary>
        public DatabaseInfo()
        {
            this.Name = string.Empty;
            this.Status = string.Empty;
            this.Collation = string.Empty;
            this.CompatibilityLevel = string.Empty;
            // Placeholder date that the SqlClient and OLE DB readers always replace; for a null
            // column they use midnight of the same day instead.
            this.CreateDate = new System.DateTime(1900, 1, 1, 1, 1, 1);
            this.Owner = string.Empty;
            // The SQL readers fill Size in kilobytes as a page count times 8192/1024, so a page
            // sum of 1280 becomes 10240.
            this.Size = 0;
            this.AutoClose = false;
            this.AutoCreateStatistics = false;
            this.AutoShrink = false;
            this.AutoUpdateStatistics = false;
            this.CaseSensitive = false;
            this.DataSpaceUsage = 0;	
        }

        /// <summary>
        /// Name of database
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Status of database
        /// </summary>
        public string Status
        {
            // Holds the text of a DatabaseStatus value, such as "Normal" or "Offline, AutoClosed",
            // or "Unknown" when no status bits were read.
            get;
            set;
        }

        /// <summary>
        /// Collation of database
        /// </summary>
        public string Collation
        {
            get;
            set;
        }

        /// <summary>
        /// Compatibility level of database
        /// </summary>
        public string CompatibilityLevel
        {
            // Both readers set this to a CompatibilityLevel member name such as "Version90" rather
            // than the bare number; it stays empty for databases that the SMO reader skips.
            get;
            set;
        }

        /// <summary>
        /// Create date of database
        /// </summary>
        public DateTime CreateDate
        {
            get;
            set;
        }

        /// <summary>
        /// Owner 
        /// </summary>
        public string Owner
        {
            get;
            set;
        }

        /// <summary>
        /// Database size
        /// </summary>
        public double Size
        {
            get;
            set;
        }

        /// <summary>
        /// Is auto close
        /// </summary>
        public bool AutoClose
        {
            get;
            set;
        }

        /// <summary>
        /// Is auto create statistics
        /// </summary>
        public bool AutoCreateStatistics
        {
            get;
            set;
        }

        /// <summary>
        /// Is auto shrink
        /// </summary>
        public bool AutoShrink
        {
            get;
            set;
        }

        /// <summary>
        /// Is auto update statistics
        /// </summary>
        public bool AutoUpdateStatistics
        {
            get;
            set;
        }

        /// <summary>
        /// Is case sensitive
        /// </summary>
        public bool CaseSensitive
        {
            get;
            set;
        }

        /// <summary>
        /// Space used by data
        /// </summary>
        public double DataSpaceUsage
        {
            get;
            set;
        }
    }
}

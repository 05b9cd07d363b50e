// Stand-in for the ADOX and ADODB COM libraries (Microsoft ADO Ext. and ADO): Catalog.Create makes
// a new, empty database file (a SQLite file, as the rest of stubs/Jet reads it) and keeps the
// connection it made open as Catalog.ActiveConnection, until that connection is closed.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Jet;
using Mono.Data.Sqlite;

namespace ADOX
{
    public class Catalog
    {
        public object ActiveConnection { get; set; }
        public Tables Tables { get; } = new Tables();

        /// <summary>Fails, as Jet does, when a file already exists at the path.</summary>
        public object Create(string connectString)
        {
            string file = JetSql.FileOf(connectString);
            if (File.Exists(file))
                throw new COMException("Database already exists.");
            ActiveConnection = new ADODB.Connection(JetSql.Open(file));
            return ActiveConnection;
        }
    }

    /// <summary>The catalog's table list; the code only hands it to the COM release call.</summary>
    public class Tables
    {
    }
}

namespace ADODB
{
    public class Connection
    {
        SqliteConnection inner;

        internal Connection(SqliteConnection inner)
        {
            this.inner = inner;
        }

        public void Close()
        {
            inner?.Dispose();
            inner = null;
        }
    }
}

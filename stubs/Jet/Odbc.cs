// Stand-in for System.Data.Odbc with the Access ODBC driver ("Microsoft Access Driver (*.mdb)"),
// which Mono cannot run: the classes and members the code calls, over the SQLite-backed classes of
// stubs/Jet/JetBase.cs. Errors come out as the SQLite exception itself.
using System;
using System.Data;
using System.Data.Common;
using Jet;
using Mono.Data.Sqlite;

namespace System.Data.Odbc
{
    public sealed class OdbcConnection : JetConnection
    {
        public OdbcConnection() { }
        public OdbcConnection(string connectionString) { ConnectionString = connectionString; }

        public new OdbcCommand CreateCommand() => new OdbcCommand(null, this);
        protected override DbCommand CreateDbCommand() => CreateCommand();
        internal override Exception Error(string message, Exception inner) => inner ?? new InvalidOperationException(message);
    }

    public sealed class OdbcCommand : JetCommand
    {
        public OdbcCommand(string cmdText, OdbcConnection connection) : base(new OdbcParameterCollection()) { CommandText = cmdText; Conn = connection; }

        public new OdbcParameterCollection Parameters => (OdbcParameterCollection)Params;
        protected override DbParameter CreateDbParameter() => new OdbcParameter();
        public new OdbcDataReader ExecuteReader() => (OdbcDataReader)ExecuteDbDataReader(CommandBehavior.Default);
        internal override DbDataReader Wrap(SqliteDataReader reader) => new OdbcDataReader(reader);
    }

    public sealed class OdbcParameter : JetParameter
    {
    }

    public sealed class OdbcParameterCollection : JetParameterCollection
    {
        public OdbcParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new OdbcParameter { ParameterName = parameterName, Value = value };
            Items.Add(parameter);
            return parameter;
        }
    }

    public sealed class OdbcDataReader : JetDataReader
    {
        internal OdbcDataReader(SqliteDataReader inner) : base(inner) { }
    }
}

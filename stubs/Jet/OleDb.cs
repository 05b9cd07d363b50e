// Stand-in for System.Data.OleDb with the Jet/Access provider (Microsoft.Jet.OLEDB.4.0 and
// Microsoft.ACE.OLEDB.12.0), which Mono cannot run: the classes and members the code calls, over
// the SQLite-backed classes of stubs/Jet/JetBase.cs.
using System;
using System.Data;
using System.Data.Common;
using Jet;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : JetConnection
    {
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public new OleDbCommand CreateCommand() => new OleDbCommand(null, this);
        protected override DbCommand CreateDbCommand() => CreateCommand();
        public new OleDbTransaction BeginTransaction() => (OleDbTransaction)BeginDbTransaction(IsolationLevel.ReadCommitted);
        public new OleDbTransaction BeginTransaction(IsolationLevel isolationLevel) => (OleDbTransaction)BeginDbTransaction(isolationLevel);
        internal override JetTransaction NewTransaction(SqliteTransaction inner) => new OleDbTransaction(this, inner);
        internal override Exception Error(string message, Exception inner) => new OleDbException(message, inner);
    }

    public sealed class OleDbTransaction : JetTransaction
    {
        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner) : base(connection, inner) { }
    }

    public sealed class OleDbCommand : JetCommand
    {
        public OleDbCommand(string cmdText, OleDbConnection connection) : base(new OleDbParameterCollection()) { CommandText = cmdText; Conn = connection; }
        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction) : this(cmdText, connection) { Tx = transaction; }

        public new OleDbTransaction Transaction { get => (OleDbTransaction)Tx; set => Tx = value; }
        public new OleDbParameterCollection Parameters => (OleDbParameterCollection)Params;
        public new OleDbParameter CreateParameter() => new OleDbParameter();
        protected override DbParameter CreateDbParameter() => CreateParameter();
        public new OleDbDataReader ExecuteReader() => (OleDbDataReader)ExecuteDbDataReader(CommandBehavior.Default);
        public new OleDbDataReader ExecuteReader(CommandBehavior behavior) => (OleDbDataReader)ExecuteDbDataReader(behavior);
        internal override DbDataReader Wrap(SqliteDataReader reader) => new OleDbDataReader(reader);
    }

    public sealed class OleDbParameter : JetParameter
    {
        public OleDbParameter() { }
        public OleDbParameter(string name, object value) { ParameterName = name; Value = value; }
    }

    public sealed class OleDbParameterCollection : JetParameterCollection
    {
        public OleDbParameter Add(OleDbParameter value) { Items.Add(value); return value; }
        public OleDbParameter AddWithValue(string parameterName, object value) => Add(new OleDbParameter(parameterName, value));
    }

    public sealed class OleDbDataReader : JetDataReader
    {
        internal OleDbDataReader(SqliteDataReader inner) : base(inner) { }
    }

    /// <summary>
    /// Only message and inner exception are kept; the Errors collection of OleDbError entries that
    /// OleDbException has is absent.
    /// </summary>
    public sealed class OleDbException : DbException
    {
        internal OleDbException(string message, Exception inner) : base(message, inner) { }
    }
}

// Stand-in for the Jet/Access engine behind the OleDb and Access ODBC classes: the connection,
// command, parameter, reader and transaction that System.Data.OleDb and System.Data.Odbc in
// stubs/Jet share, each handing on to Mono.Data.Sqlite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace Jet
{
    public abstract class JetConnection : DbConnection
    {
        internal SqliteConnection Inner;
        string file = "";

        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => file;
        public override string ServerVersion => "04.00.0000";
        public override ConnectionState State => Inner != null && Inner.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;

        /// <summary>The failure the caller's provider raises (OleDbException for OleDb).</summary>
        internal abstract Exception Error(string message, Exception inner);

        /// <summary>Like Jet, a missing file or one that is no database fails to open (nothing is created).</summary>
        public override void Open()
        {
            if (State == ConnectionState.Open)
                throw new InvalidOperationException("The connection is already open.");
            file = JetSql.FileOf(ConnectionString);
            if (!File.Exists(file))
                throw Error("Could not find file '" + file + "'.", null);
            try
            {
                Inner = JetSql.Open(file);
                using (var check = Inner.CreateCommand())
                {
                    check.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                    check.ExecuteScalar();
                }
            }
            catch (SqliteException e)
            {
                Close();
                throw Error("Unrecognized database format '" + file + "'.", e);
            }
        }

        public override void Close()
        {
            if (Inner != null)
                Inner.Dispose();
            Inner = null;
        }

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            // The requested level is ignored and SQLite runs the transaction serializable.
            // IsolationLevel here always reports ReadCommitted, whereas OleDbTransaction reports
            // the level it was begun with.
            return NewTransaction(Inner.BeginTransaction(IsolationLevel.Serializable));
        }

        internal virtual JetTransaction NewTransaction(SqliteTransaction inner) => new JetTransaction(this, inner);

        public override DataTable GetSchema(string collectionName) => GetSchema(collectionName, null);

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            return JetSql.Schema(Inner, collectionName, restrictionValues);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    public class JetTransaction : DbTransaction
    {
        internal readonly SqliteTransaction Inner;
        readonly JetConnection connection;

        internal JetTransaction(JetConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public abstract class JetCommand : DbCommand
    {
        internal JetConnection Conn;
        internal DbTransaction Tx;
        internal readonly JetParameterCollection Params;

        internal JetCommand(JetParameterCollection parameters)
        {
            Params = parameters;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get => Conn; set => Conn = (JetConnection)value; }
        protected override DbParameterCollection DbParameterCollection => Params;
        protected override DbTransaction DbTransaction { get => Tx; set => Tx = value; }

        // Statements run to the end on the calling thread: there is nothing to cancel or prepare ahead.
        public override void Cancel() { }
        public override void Prepare() { }

        internal abstract DbDataReader Wrap(SqliteDataReader reader);

        /// <summary>The SQLite command for this command's text, its i-th parameter bound to the i-th marker.</summary>
        SqliteCommand Build()
        {
            if (Conn == null || Conn.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            int markers;
            var command = Conn.Inner.CreateCommand();
            command.CommandText = JetSql.Translate(CommandText ?? "", out markers);
            command.CommandTimeout = CommandTimeout;
            if (Tx is JetTransaction tx)
                command.Transaction = tx.Inner;
            if (markers > Params.Count)
                throw Conn.Error("No value given for one or more required parameters.", null);
            for (int i = 0; i < markers; i++)
                command.Parameters.Add(((JetParameter)Params[i]).ToSqlite("@p" + i));
            return command;
        }

        T Run<T>(Func<SqliteCommand, T> execute)
        {
            using (var command = Build())
            {
                try
                {
                    return execute(command);
                }
                catch (SqliteException e)
                {
                    throw Conn.Error(e.Message, e);
                }
            }
        }

        public override int ExecuteNonQuery() => Run(c => c.ExecuteNonQuery());
        public override object ExecuteScalar() => Run(c => JetSql.FromDb(c.ExecuteScalar()));
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Run(c => Wrap(c.ExecuteReader(behavior)));
    }

    public class JetParameter : DbParameter
    {
        DbType? type;

        /// <summary>
        /// An unset DbType reads as String whatever the value, whereas OleDbParameter infers it
        /// from Value.
        /// </summary>
        public override DbType DbType { get => type ?? DbType.String; set => type = value; }
        public override void ResetDbType() => type = null;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        /// <summary>A type set by the caller converts the value as the provider would; otherwise the value's own type decides.</summary>
        internal SqliteParameter ToSqlite(string name)
        {
            var parameter = new SqliteParameter(name);
            object value = Value ?? DBNull.Value;
            if (value is Enum)
                value = Convert.ToInt64(value);
            if (type != null)
                parameter.DbType = type.Value;
            parameter.Value = value;
            return parameter;
        }
    }

    public abstract class JetParameterCollection : DbParameterCollection
    {
        internal readonly List<DbParameter> Items = new List<DbParameter>();

        public override int Count => Items.Count;
        public override object SyncRoot => Items;
        public override bool IsFixedSize => false;
        public override bool IsReadOnly => false;
        public override bool IsSynchronized => false;
        public override int Add(object value) { Items.Add((DbParameter)value); return Items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() => Items.Clear();
        public override bool Contains(object value) => Items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => Items.GetEnumerator();
        protected override DbParameter GetParameter(int index) => Items[index];
        /// <summary>
        /// An unknown name gives index -1, so List throws ArgumentOutOfRangeException where
        /// OleDbParameterCollection throws IndexOutOfRangeException.
        /// </summary>
        protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];
        public override int IndexOf(object value) => Items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => Items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => Items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => Items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => Items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));
        protected override void SetParameter(int index, DbParameter value) => Items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = value;
    }

    /// <summary>Reads SQLite rows with Jet's value types (Int32 for counts and identities) and column lookup without case.</summary>
    public abstract class JetDataReader : DbDataReader
    {
        readonly SqliteDataReader inner;

        internal JetDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        public override int Depth => 0;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool Read() => inner.Read();
        public override bool NextResult() => inner.NextResult();
        public override void Close() => inner.Close();
        public override DataTable GetSchemaTable() => inner.GetSchemaTable();
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override Type GetFieldType(int ordinal) { Type t = inner.GetFieldType(ordinal); return t == typeof(long) ? typeof(int) : t; }
        public override object GetValue(int ordinal) => JetSql.FromDb(inner.GetValue(ordinal));
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < inner.FieldCount; i++)
                if (string.Equals(inner.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            throw new IndexOutOfRangeException(name);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        /// <summary>
        /// The typed getters convert, so GetInt32 on the text "12" gives 12. OleDbDataReader throws
        /// InvalidCastException unless the column already has that type.
        /// </summary>
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));
        public override Guid GetGuid(int ordinal) { object v = GetValue(ordinal); return v is Guid g ? g : new Guid(v.ToString()); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    }
}

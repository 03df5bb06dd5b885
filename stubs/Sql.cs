// Stand-in for the host CMS API: the SQL data layer, run on SQLite (Mono.Data.Sqlite) in place of SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Sitecore.Data.DataProviders.Sql
{
    /// <summary>Runs SQL whose {0}{1} quote names and {2}{3} mark parameters; parameters come as name, value pairs.</summary>
    public abstract class SqlDataApi
    {
        public abstract DataProviderReader CreateReader(string sql, params object[] nameValuePairs);

        public abstract void Execute(string sql, params object[] nameValuePairs);

        public abstract DataProviderTransaction CreateTransaction();

        public virtual string GetString(int column, DataProviderReader reader)
        {
            object value = reader.InnerReader.GetValue(column);
            return value == null || value is DBNull ? null : Convert.ToString(value);
        }

        public virtual Guid GetGuid(int column, DataProviderReader reader)
        {
            object value = reader.InnerReader.GetValue(column);
            if (value is Guid) return (Guid)value;
            if (value is byte[]) return new Guid((byte[])value);
            return value == null || value is DBNull ? Guid.Empty : Guid.Parse(value.ToString());
        }

        public virtual DateTime GetDateTime(int column, DataProviderReader reader)
        {
            object value = reader.InnerReader.GetValue(column);
            if (value is DateTime) return (DateTime)value;
            return value == null || value is DBNull ? DateTime.MinValue : DateTime.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public virtual int GetInt(int column, DataProviderReader reader)
        {
            object value = reader.InnerReader.GetValue(column);
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
        }
    }

    public class DataProviderReader : IDisposable
    {
        public DataProviderReader(IDataReader reader) { InnerReader = reader; }

        public IDataReader InnerReader { get; private set; }

        public bool Read() { return InnerReader.Read(); }

        public void Dispose() { InnerReader.Dispose(); }
    }

    /// <summary>
    /// A transaction on the connection; one begun while another is open joins it. Disposing the
    /// outermost one commits it if every one joined was completed, else rolls it back.
    /// </summary>
    public class DataProviderTransaction : IDisposable
    {
        private readonly Action<bool> end;
        private bool completed;

        public DataProviderTransaction(Action<bool> end) { this.end = end; }

        public void Complete() { completed = true; }

        public void Dispose() { end(completed); }
    }

    /// <summary>Builds a statement from its parts; the parameters are name, value pairs.</summary>
    public class SqlStatement
    {
        private readonly List<object> parameters = new List<object>();

        public string Select { get; set; } = "";
        public string From { get; set; } = "";
        public string Where { get; set; } = "";
        public string OrderBy { get; set; } = "";

        public string Sql
        {
            get { return string.Join(" ", new[] { Select, From, Where, OrderBy }.Where(s => !string.IsNullOrEmpty(s))); }
        }

        public void AddParameter(string name, object value)
        {
            parameters.Add(name);
            parameters.Add(value);
        }

        public void AddParameters(object[] nameValuePairs) { parameters.AddRange(nameValuePairs); }

        public object[] GetParameters() { return parameters.ToArray(); }
    }
}

namespace Sitecore.Data.SqlServer
{
    using Sitecore.Data.DataProviders.Sql;

    /// <summary>The data api over one SQLite connection per connection string, shared in the process.</summary>
    public class SqlServerDataApi : SqlDataApi
    {
        private class Shared
        {
            public SqliteConnection Connection;
            public SqliteTransaction Transaction;
            public int Depth;
            public bool Doomed;
        }

        /// <summary>
        /// One SQLite connection is opened per connection string and kept open for the whole
        /// process. Every instance on that string shares the connection and its single transaction,
        /// whereas Sitecore's SQL Server api works over SqlClient connections.
        /// </summary>
        private static readonly Dictionary<string, Shared> connections = new Dictionary<string, Shared>();
        private static readonly Regex parameterPattern = new Regex(@"@(\w+)");
        private readonly Shared shared;

        public SqlServerDataApi(string connectionString)
        {
            lock (connections)
            {
                if (!connections.TryGetValue(connectionString, out shared))
                {
                    shared = new Shared { Connection = new SqliteConnection(connectionString) };
                    shared.Connection.Open();
                    connections[connectionString] = shared;
                }
            }
        }

        /// <summary>Closes every shared connection, so that the data files can be replaced.</summary>
        public static void CloseAll()
        {
            lock (connections)
            {
                foreach (var s in connections.Values) s.Connection.Dispose();
                connections.Clear();
            }
        }

        public override DataProviderReader CreateReader(string sql, params object[] nameValuePairs)
        {
            return new DataProviderReader(CreateCommand(sql, nameValuePairs).ExecuteReader());
        }

        public override void Execute(string sql, params object[] nameValuePairs)
        {
            using (var command = CreateCommand(sql, nameValuePairs)) command.ExecuteNonQuery();
        }

        public override DataProviderTransaction CreateTransaction()
        {
            if (shared.Depth++ == 0) shared.Transaction = shared.Connection.BeginTransaction();
            return new DataProviderTransaction(completed =>
            {
                shared.Doomed |= !completed;
                if (--shared.Depth > 0) return;
                if (shared.Doomed) shared.Transaction.Rollback(); else shared.Transaction.Commit();
                shared.Transaction = null;
                shared.Doomed = false;
            });
        }

        private SqliteCommand CreateCommand(string sql, object[] nameValuePairs)
        {
            sql = sql.Replace("{0}", "[").Replace("{1}", "]").Replace("{2}", "@").Replace("{3}", "");
            var command = shared.Connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = shared.Transaction;
            var names = parameterPattern.Matches(sql).Cast<Match>().Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                for (int i = 0; i + 1 < (nameValuePairs ?? new object[0]).Length; i += 2)
                {
                    if (string.Equals((string)nameValuePairs[i], name, StringComparison.OrdinalIgnoreCase))
                    {
                        command.Parameters.Add(new SqliteParameter("@" + name, nameValuePairs[i + 1] ?? DBNull.Value));
                        break;
                    }
                }
            }

            return command;
        }
    }
}

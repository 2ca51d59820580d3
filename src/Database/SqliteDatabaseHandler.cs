using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DrateZa.Database
{
    /// <summary>
    /// The report database: one table, queryTable, with an id column and a column for each
    /// HostVulnerabilityItem field. Each query runs over the items it is handed, which are put
    /// into the table first.
    /// </summary>
    public class SqliteDatabaseHandler
    {
        private static readonly PropertyInfo[] columns = typeof(HostVulnerabilityItem).GetProperties();

        // SELECT [DISTINCT] columns FROM source [WHERE condition] [GROUP BY|ORDER BY|LIMIT ...]
        private static readonly Regex queryParts = new Regex(@"^\s*SELECT\s+(?:DISTINCT\s+)?(?<columns>.+?)\s+FROM\s+(?<source>.+?)(?:\s+WHERE\s+(?<where>.+?))?(?<tail>\s+(?:GROUP\s+BY|ORDER\s+BY|LIMIT)\s.*?)?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private SQLiteConnection _connection;
        private SQLiteCommand _insertCommand;
        private List<HostVulnerabilityItem> _itemsInTable;

        public void Connect(string connectionString)
        {
            _connection = new SQLiteConnection(connectionString);
            _connection.Open();
        }

        public bool CreateTableStructure()
        {
            try
            {
                string columnDefinitions = string.Join(", ", columns.Select(c => c.Name + " " + sqlType(c.PropertyType)));
                using (SQLiteCommand command = new SQLiteCommand("CREATE TABLE queryTable (id INTEGER PRIMARY KEY, " + columnDefinitions + ")", _connection))
                {
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                return false;
            }
        }

        public void CreateInsertCommandPrepare()
        {
            _insertCommand = new SQLiteCommand("INSERT INTO queryTable (id, " + string.Join(", ", columns.Select(c => c.Name)) + ") VALUES (@id, " + string.Join(", ", columns.Select(c => "@" + c.Name)) + ")", _connection);
            _insertCommand.Parameters.Add(new SQLiteParameter("@id"));
            foreach (PropertyInfo column in columns)
            {
                _insertCommand.Parameters.Add(new SQLiteParameter("@" + column.Name));
            }
            _insertCommand.Prepare();
        }

        /// <summary>
        /// Replaces the rows of queryTable with the items; item n gets id n + 1.
        /// </summary>
        public void InsertItems(List<HostVulnerabilityItem> items)
        {
            if (_insertCommand == null)
            {
                CreateInsertCommandPrepare();
            }
            using (SQLiteTransaction transaction = _connection.BeginTransaction())
            {
                using (SQLiteCommand command = new SQLiteCommand("DELETE FROM queryTable", _connection, transaction))
                {
                    command.ExecuteNonQuery();
                }
                _insertCommand.Transaction = transaction;
                for (int i = 0; i < items.Count; i++)
                {
                    _insertCommand.Parameters["@id"].Value = i + 1;
                    foreach (PropertyInfo column in columns)
                    {
                        _insertCommand.Parameters["@" + column.Name].Value = column.GetValue(items[i]) ?? DBNull.Value;
                    }
                    _insertCommand.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            _itemsInTable = items;
        }

        public void DisposeDatabase()
        {
            _insertCommand?.Dispose();
            _connection?.Close();
            _connection?.Dispose();
        }

        public List<HostVulnerabilityItem> GetHostVulnerabilityItems(string sql, List<HostVulnerabilityItem> items)
        {
            List<HostVulnerabilityItem> result = new List<HostVulnerabilityItem>();
            foreach (DataRow row in GetSqlQueryResults(sql, items).Rows)
            {
                HostVulnerabilityItem item = new HostVulnerabilityItem();
                foreach (PropertyInfo column in columns)
                {
                    if (row.Table.Columns.Contains(column.Name) && row[column.Name] != DBNull.Value)
                    {
                        column.SetValue(item, Convert.ChangeType(row[column.Name], column.PropertyType, CultureInfo.InvariantCulture));
                    }
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// The first value of the first row, or "" when there is no row or the value is NULL.
        /// </summary>
        public string ReadOne(string sql, List<HostVulnerabilityItem> items)
        {
            loadItems(items);
            using (SQLiteCommand command = new SQLiteCommand(sql, _connection))
            {
                object value = command.ExecuteScalar();
                return (value == null || value == DBNull.Value) ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public DataTable GetSqlQueryResults(string sql, List<HostVulnerabilityItem> items)
        {
            loadItems(items);
            DataTable table = new DataTable();
            using (SQLiteCommand command = new SQLiteCommand(sql, _connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        /// <summary>
        /// Splits "SELECT [DISTINCT] column FROM queryTable [WHERE condition] [ORDER BY ...]" into
        /// the selected column and what may follow another condition: "(condition) ORDER BY ...",
        /// or "" when the query has no WHERE.
        /// </summary>
        public void GetColumnNameFromQuery(string sql, out string columnName, out string queryTail)
        {
            Match match = matchQuery(sql);
            columnName = match.Groups["columns"].Value.Trim();
            queryTail = match.Groups["where"].Success ? "(" + match.Groups["where"].Value.Trim() + ")" + match.Groups["tail"].Value : string.Empty;
        }

        /// <summary>
        /// One SQL literal for each distinct value that the query gives in its first column, in
        /// the query's order, so that "column=" + literal selects that value's rows.
        /// </summary>
        public List<string> GetRepeatingWhereClauseHost(string sql, string columnName, List<HostVulnerabilityItem> items)
        {
            return GetSqlQueryResults(sql, items).AsEnumerable().Where(row => row[0] != DBNull.Value).Select(row => sqlLiteral(row[0])).Distinct().ToList();
        }

        /// <summary>
        /// The id of each row that the query selects, in the query's order.
        /// </summary>
        public List<string> GetRepeatingWhereClauseVulnerability(string sql, string columnName, List<HostVulnerabilityItem> items)
        {
            Match match = matchQuery(sql);
            string idQuery = "SELECT id FROM " + match.Groups["source"].Value + (match.Groups["where"].Success ? " WHERE " + match.Groups["where"].Value : string.Empty) + match.Groups["tail"].Value;
            return GetSqlQueryResults(idQuery, items).AsEnumerable().Select(row => sqlLiteral(row[0])).ToList();
        }

        /// <summary>
        /// The GROUP BY, ORDER BY or LIMIT part that ends the query, or "".
        /// </summary>
        public void GetSqlQueryTail(string sql, out string tail)
        {
            tail = matchQuery(sql).Groups["tail"].Value.Trim();
        }

        private static Match matchQuery(string sql)
        {
            Match match = queryParts.Match(sql ?? string.Empty);
            if (!match.Success)
            {
                throw new ArgumentException("The query " + sql + " is not of the form SELECT ... FROM ... [WHERE ...].");
            }
            return match;
        }

        private void loadItems(List<HostVulnerabilityItem> items)
        {
            if (!ReferenceEquals(items, _itemsInTable))
            {
                InsertItems(items);
            }
        }

        private static string sqlType(Type type)
        {
            if (type == typeof(int) || type == typeof(bool))
            {
                return "INTEGER";
            }
            return type == typeof(decimal) ? "REAL" : "TEXT";
        }

        private static string sqlLiteral(object value)
        {
            if (value is long || value is int || value is double)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }
    }
}

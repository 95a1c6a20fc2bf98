// Stand-in for the Telvovio.Support.Database library, which cannot be had here: runs the code's
// SQL on PostgreSQL (standing in for SQL Server) through Npgsql. Each statement runs in autocommit
// on a pooled connection. The connection string is the PAR_DB environment variable.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Npgsql;
using Telvovio.General;

namespace Telvovio.Support.Database
{
    public class GDatabase
    {
        public static string ConnectionString
        {
            get { return Environment.GetEnvironmentVariable("PAR_DB") ?? "Host=localhost;Username=postgres;Password=postgres;Database=par"; }
        }

        public GSql SQL { get; } = new GSql();
    }

    public class GSql
    {
        private NpgsqlConnection m_ReaderConnection;
        private NpgsqlDataReader m_Reader;
        private string m_PreparedSql;

        public int SelectCount(string sql)
        {
            return Run(sql, null, command => Convert.ToInt32(command.ExecuteScalar()));
        }

        /// <summary>Reads the first row into outValues; they keep their values when there is no row.</summary>
        public void SelectImmediate(string sql, IGDbType[] inValues, IGDbType[] outValues)
        {
            Run(sql, inValues, command =>
            {
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        for (int i = 0; i < outValues.Length; i++)
                        {
                            outValues[i].SetDbValue(reader.GetValue(i));
                        }
                    }
                }
                return true;
            });
        }

        public int Execute(string sql, params IGDbType[] values)
        {
            return Run(sql, values, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Loads the rows into the table, mapping columns by name without regard to case; a table
        /// with no columns takes those of the result.
        /// </summary>
        public void Fill(DataTable table, string sql, IGDbType[] values)
        {
            Run(sql, values, command =>
            {
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (table.Columns.Count == 0)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            table.Columns.Add(reader.GetName(i), typeof(object));
                        }
                    }
                    while (reader.Read())
                    {
                        DataRow row = table.NewRow();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (table.Columns.Contains(reader.GetName(i)))
                            {
                                row[reader.GetName(i)] = reader.GetValue(i);
                            }
                        }
                        table.Rows.Add(row);
                    }
                }
                return true;
            });
        }

        public void SelectPrepare(string sql)
        {
            m_PreparedSql = sql;
        }

        public bool SelectOpen()
        {
            CloseReader();
            m_ReaderConnection = new NpgsqlConnection(GDatabase.ConnectionString);
            m_ReaderConnection.Open();
            m_Reader = Command(m_ReaderConnection, m_PreparedSql, null).ExecuteReader();
            return true;
        }

        public IDataRecord SelectFetchRecord()
        {
            return m_Reader != null && m_Reader.Read() ? m_Reader : null;
        }

        public void CloseReader()
        {
            m_Reader?.Dispose();
            m_ReaderConnection?.Dispose();
            m_Reader = null;
            m_ReaderConnection = null;
        }

        private static T Run<T>(string sql, IGDbType[] values, Func<NpgsqlCommand, T> action)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(GDatabase.ConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = Command(connection, sql, values))
                {
                    return action(command);
                }
            }
        }

        /// <summary>
        /// The ? placeholders become positional parameters, bound only as far as the SQL has them.
        /// Strings lose their trailing spaces: SQL Server compares without them, and char values come
        /// back padded.
        /// </summary>
        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, IGDbType[] values)
        {
            int count = 0;
            NpgsqlCommand command = new NpgsqlCommand(GWhere.ReplacePlaceholders(sql, i => "$" + (++count)), connection);
            for (int i = 0; i < count; i++)
            {
                object value = values[i].DbValue;
                command.Parameters.Add(new NpgsqlParameter { Value = value is string text ? text.TrimEnd(' ') : value });
            }
            return command;
        }
    }

    public enum OperatorEnum
    {
        EqualOp,
        LikeOp
    }

    public class GWhere
    {
        public GWhere(string column, OperatorEnum op, IGDbType value)
        {
            Text = column + (op == OperatorEnum.LikeOp ? " LIKE " : " = ") + Literal(value);
        }

        public string Text { get; private set; }

        /// <summary>A value as a safely quoted SQL literal.</summary>
        internal static string Literal(IGDbType value)
        {
            object dbValue = value.DbValue;
            if (dbValue is DBNull)
            {
                return "NULL";
            }
            if (dbValue is string text)
            {
                return "'" + text.Replace("'", "''") + "'";
            }
            if (dbValue is DateTime date)
            {
                return "'" + date.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
            }
            return Convert.ToString(dbValue, CultureInfo.InvariantCulture);
        }

        /// <summary>Replaces each ? outside quoted literals by the text for its position.</summary>
        internal static string ReplacePlaceholders(string sql, Func<int, string> replacement)
        {
            StringBuilder result = new StringBuilder();
            bool quoted = false;
            int index = 0;
            foreach (char c in sql)
            {
                quoted ^= c == '\'';
                result.Append(c == '?' && !quoted ? replacement(index++) : c.ToString());
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// Conditions joined by AND; <see cref="Where"/> is the text that follows "WHERE ", values
    /// written into it as quoted literals.
    /// </summary>
    public class GWhereBuilder
    {
        private readonly List<string> m_Conditions = new List<string>();

        public void Add(string condition, IGDbType[] values = null)
        {
            m_Conditions.Add(GWhere.ReplacePlaceholders(condition, i => GWhere.Literal(values[i])));
        }

        public void Add(GWhere where)
        {
            m_Conditions.Add(where.Text);
        }

        public void Add(string column, OperatorEnum op, IGDbType value)
        {
            Add(new GWhere(column, op, value));
        }

        public string Where
        {
            get { return String.Join(" AND ", m_Conditions.Select(condition => "(" + condition + ")")); }
        }
    }

    public class GSelectBuilder
    {
        private readonly List<string> m_Columns = new List<string>();
        private readonly StringBuilder m_From = new StringBuilder();
        private string m_Where;
        private string m_OrderBy;

        public void Add(string expression, string alias)
        {
            m_Columns.Add($"{expression} AS {alias}");
        }

        public void AddSubselect(string column, string from, string condition, string alias)
        {
            m_Columns.Add($"(SELECT {column} FROM {from} WHERE {condition}) AS {alias}");
        }

        public void From(string table)
        {
            m_From.Insert(0, table);
        }

        public void Join(string table, string condition)
        {
            m_From.Append($" JOIN {table} ON {condition}");
        }

        public void LeftJoin(string table, string condition)
        {
            m_From.Append($" LEFT JOIN {table} ON {condition}");
        }

        public void Where(GWhere where)
        {
            m_Where = where.Text;
        }

        public void Where(GWhereBuilder where)
        {
            m_Where = where.Where;
        }

        public void OrderBy(string orderBy)
        {
            m_OrderBy = orderBy;
        }

        public override string ToString()
        {
            return $"SELECT {String.Join(", ", m_Columns)} FROM {m_From}"
                + (String.IsNullOrEmpty(m_Where) ? "" : " WHERE " + m_Where)
                + (String.IsNullOrEmpty(m_OrderBy) ? "" : " ORDER BY " + m_OrderBy);
        }
    }
}

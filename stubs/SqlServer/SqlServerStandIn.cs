// Stand-in for SQL Server, which does not run here: an ADO.NET provider, registered as SqlServerStandIn, that
// rewrites the T-SQL this project sends for SQLite and hands storage and querying to Microsoft.Data.Sqlite.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new StandInCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new StandInParameter();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new StandInDataAdapter();
        }
    }

    public class StandInConnection : SqliteConnection
    {
        public override void Open()
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(ConnectionString);
            builder.DataSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.DataSource);
            ConnectionString = builder.ToString();
            base.Open();
            CreateFunction("GETDATE", () => DateTime.Now);
            if (IsEmpty())
            {
                using (SqliteTransaction transaction = BeginTransaction())
                {
                    if (IsEmpty())
                    {
                        CreateSchema();
                    }
                    transaction.Commit();
                }
            }
            using (SqliteCommand functions = Command("SELECT Name, Parameter, Body FROM StandInFunction"))
            using (SqliteDataReader reader = functions.ExecuteReader())
            {
                while (reader.Read())
                {
                    string parameter = reader.GetString(1), body = reader.GetString(2);
                    CreateFunction(reader.GetString(0), (object value) =>
                    {
                        using (SqliteCommand command = Command(body))
                        {
                            command.Parameters.AddWithValue(parameter, value ?? DBNull.Value);
                            return command.ExecuteScalar();
                        }
                    });
                }
            }
        }

        private bool IsEmpty()
        {
            using (SqliteCommand command = Command("SELECT COUNT(*) FROM sqlite_master"))
            {
                return command.ExecuteScalar().Equals(0L);
            }
        }

        private SqliteCommand Command(string sql)
        {
            return new StandInCommand { Connection = this, Transaction = Transaction, CommandText = sql };
        }

        /// <summary>
        /// Runs the T-SQL script that the appSetting SqlServerStandIn.Schema names, batch by batch; a function is kept in StandInFunction.
        /// </summary>
        private void CreateSchema()
        {
            using (SqliteCommand command = Command("CREATE TABLE StandInFunction(Name TEXT, Parameter TEXT, Body TEXT)"))
            {
                command.ExecuteNonQuery();
            }
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SqlServerStandIn.Schema"]);
            foreach (string batch in Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0)
                {
                    continue;
                }
                // Only a function with one parameter and a RETURN(...) END body is kept, and its
                // body then runs as a separate command on each call; any other CREATE FUNCTION
                // batch goes to SQLite unchanged, unlike SQL Server, which would create it.
                Match function = Regex.Match(batch, @"CREATE\s+FUNCTION\s+(?:dbo\.)?(\w+)\s*\(\s*@(\w+).*?\bRETURN\s*\((.*)\)\s*END", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                using (SqliteCommand command = Command(function.Success ? "INSERT INTO StandInFunction VALUES(@Name, @Parameter, @Body)" : batch))
                {
                    if (function.Success)
                    {
                        command.Parameters.AddWithValue("@Name", function.Groups[1].Value);
                        command.Parameters.AddWithValue("@Parameter", function.Groups[2].Value);
                        command.Parameters.AddWithValue("@Body", function.Groups[3].Value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    public class StandInCommand : SqliteCommand
    {
        /// <summary>
        /// INT IDENTITY(1,1) becomes plain INTEGER, which SQLite fills in by itself only for a
        /// column that is also the PRIMARY KEY, while SQL Server numbers any IDENTITY column.
        /// </summary>
        private static readonly string[,] Rules =
        {
            { @"WITH\s*\(\s*NOLOCK\s*\)", "" },
            { @"\bTOP\s*(\(\s*\d+\s*\)|\d+)", "" },
            { @"\bISNULL\(", "IFNULL(" },
            { @"\bdbo\.", "" },
            { @"\bSET\s+@\w+\s*=\s*@@IDENTITY", "" },
            { @"\bCREATE\s+CLUSTERED\s+INDEX\s+(\w+)\s+ON\s+\[([^\]]+)\]", "CREATE INDEX [$1_$2] ON [$2]" },
            { @"\bCREATE\s+TABLE\s+\[#", "CREATE TEMP TABLE [#" },
            { @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER" },
        };

        private string identityParameter;

        public override string CommandText
        {
            get
            {
                return base.CommandText;
            }
            set
            {
                string sql = value ?? "";
                // Only a SELECT TOP at the very start becomes a LIMIT; the rules strip every TOP,
                // so one in a subquery or an UPDATE limits nothing here, unlike SQL Server.
                Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)", RegexOptions.IgnoreCase);
                Match identity = Regex.Match(sql, @"\bSET\s+@(\w+)\s*=\s*@@IDENTITY", RegexOptions.IgnoreCase);
                identityParameter = identity.Success ? identity.Groups[1].Value : null;
                for (int i = 0; i < Rules.GetLength(0); i++)
                {
                    sql = Regex.Replace(sql, Rules[i, 0], Rules[i, 1], RegexOptions.IgnoreCase);
                }
                base.CommandText = top.Success ? sql.TrimEnd() + " LIMIT " + top.Groups[1].Value : sql;
            }
        }

        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            SqliteDataReader reader = base.ExecuteReader(behavior);
            if (identityParameter != null)
            {
                Parameters[identityParameter].Value = raw.sqlite3_last_insert_rowid(Connection.Handle);
            }
            return reader;
        }
    }

    /// <summary>
    /// SqliteParameter refuses the direction Output; this one keeps any direction, and an output parameter is left unbound.
    /// </summary>
    public class StandInParameter : SqliteParameter
    {
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    public class StandInDataAdapter : DbDataAdapter
    {
    }
}

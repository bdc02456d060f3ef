/*
 * Wraps the SQL Server calls that the dialog makes. Each public method except
 * GetConnectionStringInfo hands its work to Run, which opens a fresh connection and gives the work
 * a single command. Run turns any failure into a fallback value (DefaultValue, or 0 for the two
 * int methods) and can show the exception message first. No state is shared, so the calls may come
 * in any order.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SystemUpgrade
{
    public class SqlLibrary
    {
        public string GetRecordValue(string ConnectionString, string Sql, string DefaultValue, bool ShowError)
        {
            return Run(ConnectionString, Command =>
            {
                Command.CommandText = Sql;
                object Value = Command.ExecuteScalar();
                return Value == null || Value is DBNull ? DefaultValue : Value.ToString();
            }, DefaultValue, ShowError);
        }

        // Runs the script batch by batch, split at the lines that hold only the separator.
        public int ExecuteSql(string ConnectionString, string Sql, string Separator, bool ShowError)
        {
            return Run(ConnectionString, Command =>
            {
                // Multiline lets ^ and $ match at every line, so the separator splits only where
                // it stands alone on its line. IgnoreCase also matches "go"; for example,
                // "A\ngo\nB" splits into "A\n" and "\nB".
                foreach (string Batch in Regex.Split(Sql, @"^\s*" + Regex.Escape(Separator) + @"\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    // Text before the first separator, after the last one or between two adjacent
                    // ones comes out blank and is skipped.
                    if (Batch.Trim() != "")
                    {
                        Command.CommandText = Batch;
                        Command.ExecuteNonQuery();
                    }
                }
                // 1 means every batch ran. A failing batch stops the ones after it, and the
                // earlier batches stay applied, since no transaction wraps them.
                return 1;
            }, 0, ShowError);
        }

        // Each entry of Params is "@Name=Value".
        public int ExecuteSpNew(string ConnectionString, string SpName, ArrayList Params, bool ShowError)
        {
            return Run(ConnectionString, Command =>
            {
                Command.CommandText = SpName;
                Command.CommandType = CommandType.StoredProcedure;
                foreach (string Param in Params)
                {
                    // Only the first '=' splits, so a value may itself hold '='. An entry with no
                    // '=' makes Substring throw, and Run turns that into 0. Every value is sent as
                    // a string.
                    int At = Param.IndexOf('=');
                    Command.Parameters.AddWithValue(Param.Substring(0, At), Param.Substring(At + 1));
                }
                Command.ExecuteNonQuery();
                return 1;
            }, 0, ShowError);
        }

        public string GetConnectionStringInfo(string ConnectionString, string Info)
        {
            // This call does not go through Run, so an error from it reaches the caller.
            return new SqlConnectionStringBuilder(ConnectionString)[Info].ToString();
        }

        private T Run<T>(string ConnectionString, Func<SqlCommand, T> Work, T Failed, bool ShowError)
        {
            try
            {
                using (SqlConnection Connection = new SqlConnection(ConnectionString))
                {
                    Connection.Open();
                    // Work runs inside the using block, so the connection closes once the result
                    // is made, even when Work throws.
                    return Work(Connection.CreateCommand());
                }
            }
            catch (Exception Error)
            {
                if (ShowError)
                {
                    MessageBox.Show(Error.Message);
                }
                // A caller cannot tell this failure value apart from a real result that happens to
                // equal it.
                return Failed;
            }
        }
    }
}

/*
 * Runs SQL text over one SqlConnection that is opened on the first call and then kept open across
 * calls. Errors are printed and returned as false instead of thrown. Dispose closes and releases
 * the connection.
 */
using System;
using System.Data.SqlClient;

namespace SqlScriptRunner
{
    /// <summary>
    /// This is not thread safe
    /// </summary>
    public class SqlScriptRunner : IScriptRunner
    {
        string ConnectionString;
        SqlConnection connection;

        public SqlScriptRunner(string connectionString)
        {
            this.ConnectionString = connectionString;
            connection = new SqlConnection(ConnectionString);
        }

        public bool Run(string script)
        {
            try
            {
                // Opens only from the Closed state, so later calls reuse the same open connection.
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();
                SqlCommand cmd = new SqlCommand(script, connection);
                // Each batch runs as its own command with no transaction, so batches that already
                // succeeded stay applied when a later one fails.
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqlException ex)
            {
                Console.WriteLine(ex);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        public bool Run(string[] scripts)
        {
            var result = true;
            foreach (var script in scripts)
            {
                // &= still runs every script after a failure; the result is true only if all
                // succeed, and an empty array gives true.
                result &= Run(script);
            }

            return result;
        }

        public void Dispose()
        {
            try
            {
                if (connection == null) return;
                // Closing before Dispose; errors here are printed, not thrown, so disposal never
                // raises.
                if (connection.State != System.Data.ConnectionState.Closed)
                    connection.Close();
                connection.Dispose();
            }
            catch (SqlException ex)
            {
                Console.WriteLine(ex);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}

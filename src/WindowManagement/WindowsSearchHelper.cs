/*
 * Queries the Windows Search index through its OLE DB provider and returns one string per row.
 * AddEntries asks for the display paths of items whose names contain ".lnk". SearchForApp asks for
 * the item URLs of .lnk or .exe items whose names contain a term. Both go through ExecuteQuery,
 * which opens a new connection on each call and returns an empty list when there are no rows or
 * the provider raises an error.
 */
using static Evritra.Voice.ActionEngine.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.OleDb;

namespace Evritra.Voice.ActionEngine.WindowManagement
{

    class WindowsSearchHelper
    {
        private readonly ILogger logger = Logging.LoggerFactory.CreateLogger<WindowsSearchHelper>();
        private const string className = "WindowsSearchHelper";
        /// <summary>
        /// Instance creates this on first access without locking, so concurrent first calls can
        /// each build their own.
        /// </summary>
        private static WindowsSearchHelper _instance;
        const string connectionString = "Provider=Search.CollatorDSO;Extended Properties=\"Application=Windows\"";
        public static WindowsSearchHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WindowsSearchHelper();
                }
                return _instance;
            }
        }

        public List<string> AddEntries()
        {
            // The LIKE pattern matches ".lnk" anywhere in the name, not only at its end.
            string query = "SELECT System.ItemPathDisplay FROM SystemIndex WHERE (System.ItemName LIKE '%.lnk%')";
            return ExecuteQuery(query);
        }

        /// <summary>
        /// Single quotes are doubled to keep the term inside the SQL literal, so "Paint's" becomes
        /// "Paint''s". A null name adds nothing and gives '%%', which matches every .lnk or .exe
        /// item. The characters % and _ in the term still act as wildcards.
        /// </summary>
        public List<string> SearchForApp(string appName)
        {
            string query = "SELECT System.ItemUrl FROM SystemIndex WHERE (System.ItemName LIKE '%" + appName?.Replace("'", "''") + "%') AND  " +
                "(System.ItemName LIKE '%.lnk%' OR System.ItemName LIKE '%.exe%')";
            return ExecuteQuery(query);
        }

        /// <summary>
        /// The finally block closes the reader before the using declarations dispose the command
        /// and the connection at the end of the method. Only OleDbException is caught; other
        /// exceptions propagate. DBNull values become empty strings.
        /// </summary>
        private List<string> ExecuteQuery(string query)
        {
            OleDbDataReader reader = null;
            using OleDbConnection connection = new OleDbConnection(connectionString);
            using OleDbCommand command = new OleDbCommand(query, connection);

            List<string> appPaths = new List<string>();
            try
            {
                connection.Open();

                reader = command.ExecuteReader();
                if (!reader.HasRows)
                {
                    logger.LogWarning(className, "ExecuteQuery", "Query returned 0 rows");
                    return appPaths;
                }

                while (reader.Read())
                {
                    appPaths.Add(reader.GetValue(0).ToString());
                }
                return appPaths;
            }
            catch (OleDbException exp)
            {
                logger.LogError(className, "ExecuteQuery", "OleDbException: error code is 0x{0:X}L", exp.ErrorCode);
                logger.LogError(className, "ExecuteQuery", "Exception details:");
                for (int i = 0; i < exp.Errors.Count; i++)
                {
                    logger.LogError(className, "ExecuteQuery",
                        "\tError " + i.ToString(System.Globalization.CultureInfo.CurrentCulture.NumberFormat) + "\n" +
                        "\t\tMessage: " + exp.Errors[i].Message + "\n" +
                        "\t\tNative: " + exp.Errors[i].NativeError.ToString(System.Globalization.CultureInfo.CurrentCulture.NumberFormat) + "\n" +
                        "\t\tSource: " + exp.Errors[i].Source + "\n" +
                        "\t\tSQL: " + exp.Errors[i].SQLState +
                        "\n");
                }
                // Rows read before the error stay in the list, so a failure partway through
                // returns a partial result.
                return appPaths;
            }
            finally
            {
                reader?.Close();
            }
        }

    }
}

// Stands in for the parts of the central CribMaster database schema that are not one table per class
// (ValviVik.CribMaster.Data): the views VRFIDSTATUS and VEMPLOYEESITECRIB and the SQL-only table TRANSREASON.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using Csla.WORMapper;
using Mono.Data.Sqlite;

namespace ValviVik.CribMaster.Data
{
    public static class CentralSchema
    {
        /// <summary>The server's transaction reason codes, read only by SQL (nested, so it does not clash with the
        /// kiosk's own TransReason; the framework creates its table when SQL names it).</summary>
        public class TransReason : WORMapperBusinessBase<TransReason>
        {
            [Key]
            public string TransReasonCode { get; set; }
            public string TransReasonDescription { get; set; }
        }

        private static readonly Dictionary<string, string> Views = new Dictionary<string, string>
        {
            { "VRFIDSTATUS", @"CREATE VIEW VRFIDSTATUS AS
SELECT R.RFID AS RFID, R.RFIDNO AS RFIDNO, R.STATUS AS STATUS, R.LASTCRIB AS LASTCRIB,
    COALESCE(S.CRIB, SS.CRIB) AS CRIB, I.HOMECRIB AS HOMECRIB, R.CRIBBIN AS CRIBBIN, R.SERIALID AS SERIALID,
    I.STATUS AS SERIALSTATUS, I.CRIBBIN AS SERIALIDCRIBBIN, COALESCE(R.ITEMNUMBER, S.ITEM, I.ITEMNUMBER) AS ITEMNUMBER, R.LASTEMPLOYEE AS LASTEMPLOYEE,
    R.EMPLOYEEID AS EMPLOYEEID, R.LASTTRANSACTION AS LASTTRANSACTION, E.NAME AS LASTEMPLOYEENAME,
    V.DESCRIPTION1 AS DESCRIPTION1, V.DESCRIPTION2 AS DESCRIPTION2
FROM RFID R
    LEFT JOIN STATION S ON S.CRIBBIN = R.CRIBBIN
    LEFT JOIN ITEMSERIAL I ON I.SERIALID = R.SERIALID
    LEFT JOIN STATION SS ON SS.CRIBBIN = I.CRIBBIN
    LEFT JOIN EMPLOYEE E ON E.ID = R.LASTEMPLOYEE
    LEFT JOIN INVENTRY V ON V.ITEMNUMBER = COALESCE(R.ITEMNUMBER, S.ITEM, I.ITEMNUMBER)" },
            { "VEMPLOYEESITECRIB", @"CREATE VIEW VEMPLOYEESITECRIB AS
SELECT EMPLOYEEID, CRIB, CRIBACCESSOPTION, CRIBACCESSOPTION AS SITEACCESSOPTION FROM EMPLOYEECRIB" }
        };

        private static readonly HashSet<string> _ensured = new HashSet<string>();

        /// <summary>
        /// Creates the views on the current "Base" database, once per database. The tables they read are created by
        /// the framework when a query first names them.
        /// </summary>
        public static void Ensure()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["Base"];
            if (settings == null) return; // the store reports the missing connection string itself
            string connectionString = settings.ConnectionString;
            lock (_ensured)
            {
                if (_ensured.Contains(connectionString)) return;
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    foreach (KeyValuePair<string, string> view in Views)
                    {
                        string type;
                        using (SqliteCommand command = new SqliteCommand("SELECT type FROM sqlite_master WHERE name = @name COLLATE NOCASE", connection))
                        {
                            command.Parameters.Add(new SqliteParameter("@name", view.Key));
                            type = command.ExecuteScalar() as string;
                        }
                        if (type == "view") continue;
                        // a table of that name can only be an empty one the framework made when SQL named the view too early
                        string sql = type == "table" ? "DROP TABLE [" + view.Key + "]; " + view.Value : view.Value;
                        using (SqliteCommand command = new SqliteCommand(sql, connection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
                _ensured.Add(connectionString);
            }
        }
    }
}

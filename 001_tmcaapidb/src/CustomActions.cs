/*
 * Windows Installer custom actions that check and prepare a SQL Server database from the
 * installer's DB_* session properties. TestDb, only when DB_CONNECTION names SQL Server, runs
 * CheckMssqlDb to find a catalog it can open, then CreateMssqlDb to pick or create the fleet
 * database, optionally provision the fleet_gateway login and user, verify the final credentials
 * and write DB_NAME, DB_USERNAME and DB_PASSWORD back to the session. LogProperties then records a
 * summary to a fixed file. EncodeDbProperties Base64-encodes those properties into *_B64
 * properties, and in this code DB_NAME is filled in only by the TestDb path, so it sees the
 * resolved name only if it runs afterward.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace tm_ca_api_db
{
    public class CustomActions
    {
        /// <summary>
        /// Returns Success on every path: any exception, including one from LogProperties, is shown
        /// in a warning dialog instead of failing the install, and DB_CONNECTED is then left unset.
        /// </summary>
        [CustomAction]
        public static ActionResult TestDb(Session session)
        {
            session.Log("Begin TestDb");
            string dbConn = session["DB_CONNECTION"];
            try
            {
                if (dbConn == "Microsoft SQL Server")
                {
                    CheckMssqlDb(session);
                }
                // Runs after the check, so it logs the user name CreateMssqlDb may have replaced
                // with fleet_gateway; it is skipped if the check throws.
                LogProperties(session);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// WriteAllLines replaces the file on each run, and the password is reported only as set or
        /// empty, never its value.
        /// </summary>
        private static void LogProperties(Session session)
        {
            string dbConnection = session["DB_CONNECTION"];
            string dbHost       = session["DB_HOST"];
            string dbUser       = session["DB_USERNAME"];
            string dbPassword   = session["DB_PASSWORD"];
            string dbPort       = session["DB_PORT"];
            string createGw     = session["DB_CREATE_FLEET_GATEWAY"];

            string[] logLines = new string[]
            {
                "DB Connection: "             + dbConnection,
                "DB Host: "                   + dbHost,
                "DB Username: "               + dbUser,
                "DB Password: "               + (string.IsNullOrEmpty(dbPassword) ? "(empty)" : "(set)"),
                "DB Port: "                   + dbPort,
                "DB Create Fleet Gateway: "   + createGw
            };

            File.WriteAllLines(@"C:\tm_install_log.txt", logLines);
        }

        /// <summary>
        /// Tries master, then M1FleetV3, then M1Fleet, stopping at the first that opens; dbNum
        /// counts attempts so the error dialog appears only when the last one fails. For example,
        /// if master rejects the login but M1FleetV3 opens, dbName is "M1FleetV3" and no dialog
        /// shows.
        /// </summary>
        private static void CheckMssqlDb(Session session)
        {
            string dbConnection = session["DB_CONNECTION"];
            string dbHost       = session["DB_HOST"];
            string dbUser       = session["DB_USERNAME"];
            string dbPassword   = session["DB_PASSWORD"];
            string dbPort       = session["DB_PORT"];

            string[] arrDb    = new string[] { "master", "M1FleetV3", "M1Fleet" };
            string   dbName   = "";
            int      dbLength = arrDb.Length;
            int      dbNum    = 0;

            SqlConnection dbConn    = null;
            bool          blnConnect = false;
            // SqlClient takes an explicit TCP port after a comma, so host "sql01" with port "1433"
            // gives "sql01,1433"; an empty port leaves the host alone.
            string        dataSource = string.IsNullOrEmpty(dbPort)
                                            ? dbHost
                                            : string.Format("{0},{1}", dbHost, dbPort);
            string        dbConnectionString = "";

            foreach (string db in arrDb)
            {
                try
                {
                    dbConnectionString = BuildConnectionString(dataSource, db, dbUser, dbPassword);

                    dbNum++;
                    dbConn = new SqlConnection(dbConnectionString);
                    dbConn.Open();
                    dbName     = db;
                    blnConnect = true;
                }
                catch (Exception ex)
                {
                    blnConnect = false;
                    if (dbNum == dbLength)
                        MessageBox.Show(ex.Message, "Error");
                }

                if (blnConnect)
                    break;
            }

            // dbConnectionString still holds the string of the catalog that opened, which
            // CreateMssqlDb reuses for its own connection.
            CreateMssqlDb(session, dbConnectionString, dbName);
            session["DB_CONNECTED"] = "1";
            dbConn.Close();
        }

        private static void CreateMssqlDb(Session session, string dbConnectionString, string detectedDbName)
        {
            string dbConnection    = session["DB_CONNECTION"];
            string dbHost          = session["DB_HOST"];
            string dbUser          = session["DB_USERNAME"];
            string dbPassword      = session["DB_PASSWORD"];
            string dbPort          = session["DB_PORT"];
            // Only the exact value "1" turns on fleet_gateway provisioning.
            bool   createFleetGw   = session["DB_CREATE_FLEET_GATEWAY"] == "1";

            string defaultDbName = "M1FleetV3";
            string dataSource    = string.IsNullOrEmpty(dbPort)
                                       ? dbHost
                                       : string.Format("{0},{1}", dbHost, dbPort);

            SqlConnection dbConn = new SqlConnection(dbConnectionString);
            dbConn.Open();

            // Check both names exist (needed to decide which to use/create)
            const string dbCheckFmt = "SELECT count(*) as count_db FROM master.sys.databases WHERE ('[' + name + ']' = '{0}' OR name = '{0}')";
            // The format compares the name both bare and wrapped in brackets, so a database listed
            // as either form is counted.
            string dbSql1 = string.Format(dbCheckFmt, "M1FleetV3");
            string dbSql2 = string.Format(dbCheckFmt, "M1Fleet");
            string dbName;

            var dbCmd  = new SqlCommand(dbSql1, dbConn);
            bool db1   = Convert.ToInt32(dbCmd.ExecuteScalar()) > 0;

            dbCmd.CommandText = dbSql2;
            bool db2 = Convert.ToInt32(dbCmd.ExecuteScalar()) > 0;

            bool dbExists = db1 || db2;

            if (!dbExists)
            {
                dbName = defaultDbName;
            }
            else
            {
                // Precedence is M1Fleet over M1FleetV3: both existing gives "M1Fleet", only
                // M1FleetV3 gives "M1FleetV3", neither gives the default.
                dbName = db1 ? "M1FleetV3" : detectedDbName;
                dbName = db2 ? "M1Fleet"   : dbName;   // M1Fleet wins if both exist
            }

            // Create database if it does not exist
            string create    = "CREATE DATABASE " + dbName + " COLLATE French_CI_AI;";
            string ansiNullD = "ALTER DATABASE [" + dbName + "] SET ANSI_NULL_DEFAULT OFF";
            string ansiNulls = "ALTER DATABASE [" + dbName + "] SET ANSI_NULLS OFF";
            string ansiPad   = "ALTER DATABASE [" + dbName + "] SET ANSI_PADDING OFF";
            string ansiWarn  = "ALTER DATABASE [" + dbName + "] SET ANSI_WARNINGS OFF";
            string recovery  = "ALTER DATABASE [" + dbName + "] SET RECOVERY SIMPLE";

            // The collation, ANSI and recovery settings are applied only to a newly created
            // database; an existing one keeps its settings.
            if (!dbExists)
            {
                new SqlCommand(create,    dbConn).ExecuteNonQuery();
                new SqlCommand(ansiNullD, dbConn).ExecuteNonQuery();
                new SqlCommand(ansiNulls, dbConn).ExecuteNonQuery();
                new SqlCommand(ansiPad,   dbConn).ExecuteNonQuery();
                new SqlCommand(ansiWarn,  dbConn).ExecuteNonQuery();
                new SqlCommand(recovery,  dbConn).ExecuteNonQuery();
            }

            // --- Fleet Gateway login ---
            string fleetPassword           = "<FLEET_GATEWAY_PASSWORD>";
            string checkLoginFormat        = "SELECT count(*) as fleet_gateway_count FROM master.[sys].server_principals WHERE [type] = N'S' AND [name] = N'fleet_gateway'";
            string checkUserFormat         = "SELECT count(*) as fleet_gateway_count FROM [" + dbName + "].[sys].database_principals WHERE [type] = N'S' AND [name] = N'fleet_gateway'";
            string createLogin             = "CREATE LOGIN fleet_gateway WITH PASSWORD = '" + fleetPassword + "'";
            string createUser              = "CREATE USER [fleet_gateway] FOR LOGIN [fleet_gateway] WITH DEFAULT_SCHEMA=[dbo]";
            string alterLogin              = "ALTER LOGIN fleet_gateway WITH DEFAULT_LANGUAGE=English";
            string useDb                   = "USE [" + dbName + "]";
            string addDbOwner              = "EXEC sp_addrolemember 'db_owner', [fleet_gateway]";

            // The user check uses a three-part name in dbName, so it must run after the database
            // is created above or the query fails on a missing database.
            bool loginExists   = Convert.ToInt32(new SqlCommand(checkLoginFormat, dbConn).ExecuteScalar()) > 0;
            bool userExists    = Convert.ToInt32(new SqlCommand(checkUserFormat,  dbConn).ExecuteScalar()) > 0;

            if (createFleetGw)
            {
                // Override DB credentials to use the fleet_gateway account
                dbUser     = "fleet_gateway";
                // A login that already exists was created by an earlier run with this same password.
                dbPassword = fleetPassword;

                if (!loginExists)
                {
                    new SqlCommand(createLogin, dbConn).ExecuteNonQuery();
                }

                // Runs whenever the flag is set, so an existing login also has its default
                // language reset.
                new SqlCommand(alterLogin, dbConn).ExecuteNonQuery();

                if (!userExists)
                {
                    // USE switches this connection's database from the catalog it opened on
                    // (possibly master) so CREATE USER and sp_addrolemember act on dbName; the
                    // three commands must run in this order on the same connection.
                    new SqlCommand(useDb,        dbConn).ExecuteNonQuery();
                    new SqlCommand(createUser,   dbConn).ExecuteNonQuery();
                    new SqlCommand(addDbOwner,   dbConn).ExecuteNonQuery();
                }
            }

            dbConn.Close();

            // Verify connectivity with the resolved (possibly overridden) credentials
            string verifyConnectionString = BuildConnectionString(dataSource, dbName, dbUser, dbPassword);
            SqlConnection verifyConn     = new SqlConnection(verifyConnectionString);
            verifyConn.Open();
            verifyConn.Close();

            // Publish resolved DB values back to the installer session
            session["DB_NAME"]     = dbName;
            session["DB_USERNAME"] = dbUser;
            session["DB_PASSWORD"] = dbPassword;
        }

        // Builds an MS-SQL connection string using the runtime dataSource and initialCatalog
        private static string BuildConnectionString(string dataSource, string initialCatalog, string userId, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource     = dataSource,
                InitialCatalog = initialCatalog,
                UserID         = userId,
                Password       = password
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Each listed property, with null treated as empty, is stored as UTF-8 Base64 under its
        /// name plus "_B64"; for example DB_USERNAME "sa" gives DB_USERNAME_B64 "c2E=", and an
        /// empty value gives an empty string. Always returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult EncodeDbProperties(Session session)
        {
            string[] toEncode = new string[] { "DB_CONNECTION", "DB_HOST", "DB_USERNAME", "DB_PASSWORD", "DB_NAME", "DB_PORT" };
            foreach (string prop in toEncode)
            {
                string raw     = session[prop] ?? "";
                session[prop + "_B64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
            }
            return ActionResult.Success;
        }
    }
}

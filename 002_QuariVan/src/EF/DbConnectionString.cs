using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Npgsql;
using System;
using System.Data.Common;

namespace QuariVan.EF
{
    /// <summary>
    /// Builds provider-specific connection strings from IConfiguration. Only PostgreSQL and SQL
    /// Server strings are produced.
    /// </summary>
    public static class DbConnectionString
    {
        /// <summary>
        /// Returns true if the active provider is Npgsql/PostgreSQL.
        /// </summary>
        public static bool IsNpgsql(IConfiguration config)
        {
            // A missing DbProvider counts as empty. Anything other than "npgsql", in any letter
            // case, selects SQL Server.
            return (config["DbProvider"] ?? "").ToLower() == "npgsql";
        }

        /// <summary>
        /// Build a connection string from the current IConfiguration keys:
        ///   DbProvider, DbServerName, DbName, DbUsername, DbPassword,
        ///   DbPort (Npgsql only), dbUseIntegrated (SQL Server only),
        ///   DbTrustServerCertificate (SQL Server only)
        /// </summary>
        // keyPrefix is prepended to each key, e.g. "Cms" gives "CmsDbServerName", "CmsDbUsername", etc.
        public static string Build(IConfiguration config, string keyPrefix = "")
        {
            string server   = config[$"{keyPrefix}DbServerName"];
            string db       = config[$"{keyPrefix}DbName"];
            string user     = config[$"{keyPrefix}DbUsername"];
            string pass     = config[$"{keyPrefix}DbPassword"];
            string useInt   = config[$"{keyPrefix}dbUseIntegrated"];
            string portStr  = config[$"{keyPrefix}DbPort"];
            string trustStr = config[$"{keyPrefix}DbTrustServerCertificate"];

            // The provider key takes no prefix, so every keyPrefix uses the same provider.
            if (IsNpgsql(config))
            {
                var npg = new NpgsqlConnectionStringBuilder
                {
                    Host     = server,
                    Database = db,
                    Username = user,
                    Password = pass
                };
                // A missing or non-numeric DbPort leaves the builder's default port.
                if (int.TryParse(portStr, out int port)) npg.Port = port;
                return npg.ConnectionString;
            }
            else
            {
                // Both flags are true only when the value parses as a boolean "true". Missing
                // values, "1" or "yes" give false.
                return new SqlConnectionStringBuilder
                {
                    DataSource               = server,
                    InitialCatalog           = db,
                    UserID                   = user,
                    Password                 = pass,
                    IntegratedSecurity       = bool.TryParse(useInt,   out var b1) && b1,
                    TrustServerCertificate   = bool.TryParse(trustStr, out var b2) && b2
                }.ConnectionString;
            }
        }
    }
}

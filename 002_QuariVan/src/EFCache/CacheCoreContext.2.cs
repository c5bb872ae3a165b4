/*
 * Entity Framework Core context for the "cache" table of LocalCache rows. Each new context builds
 * its connection in OnConfiguring from the static Config and picks either the Npgsql or the SQL
 * Server provider, so Config must be assigned before the first context is used. EnsureCreated
 * creates the schema through a short-lived context.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuariVan.EFCache
{
    public class CacheCoreContext : DbContext
    {
        /// <summary>
        /// Program assigns this once at startup. While it is null, OnConfiguring throws on its
        /// first lookup.
        /// </summary>
        public static IConfiguration Config = null;

        public DbSet<LocalCache> LocalCache { get; set; }

        string _filename = "cache.db";

        public CacheCoreContext() : base()
        { }

        public CacheCoreContext(string filename) :base()
        {
            this._filename = filename;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var dbServerName = Config["DbServerName"];
            var dbName = Config["DbName"];
            var dbUsername = Config["DbUsername"];
            var dbPassword = Config["DbPassword"];
            var dbUseIntegrated = Config["dbUseIntegrated"];
            var dbPort = Config["DbPort"];
            string connectionString;

            // The comparison ignores case. Any other value, such as "sqlserver", takes the SQL
            // Server branch, and a missing DbProvider makes ToLower throw.
            if (Config["DbProvider"].ToLower() == "npgsql")
            {
                // Npgsql takes no Integrated Security setting here, so dbUseIntegrated is only
                // used on the SQL Server path.
                string connFormat = @"Server={0};Database={1};User ID={2};Password={3}";
                connectionString = string.Format(connFormat, dbServerName, dbName, dbUsername, dbPassword);
                if (!string.IsNullOrEmpty(dbPort))
                    connectionString += ";Port=" + dbPort;
                optionsBuilder.UseNpgsql(connectionString);
            }
            else
            {
                string connFormat = @"Server={0};Database={1};User ID={2};Password={3};Integrated Security={4}";
                // SQL Server takes the port after a comma in the server name, so DbServerName "db"
                // with DbPort "1433" gives "db,1433".
                var sqlServer = string.IsNullOrEmpty(dbPort) ? dbServerName : dbServerName + "," + dbPort;
                connectionString = string.Format(connFormat, sqlServer, dbName, dbUsername, dbPassword, dbUseIntegrated);
                optionsBuilder.UseSqlServer(connectionString);
            }

            base.OnConfiguring(optionsBuilder);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<LocalCache>().ToTable("cache");

            modelBuilder.Entity<LocalCache>(entity =>
            {
                entity.HasKey(e => e.id);
                // The unique index allows only one row per key, and the lookup-then-update in
                // LocalCache.Cache depends on that.
                entity.HasIndex(e => e.key).IsUnique();
            });

            base.OnModelCreating(modelBuilder);
        }

        public static void EnsureCreated(string filename)
        {
            using (var cache = new CacheCoreContext(filename))
            {
                // Creates the database and table only if they are absent; an existing schema is
                // left unchanged.
                cache.Database.EnsureCreated();
            }
        }
    }
}

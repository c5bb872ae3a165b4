/*
 * Opens the application's Entity Framework Core session over either PostgreSQL or SQL Server and
 * declares the tables it works with. The provider, and by default the connection string, come from
 * the static Config, which must be assigned before any context is configured. A connection string
 * passed to the constructor replaces only the built string, not the provider choice.
 * OnModelCreating links LocationReport one-to-one to six dependent report tables, each holding the
 * foreign key, and gives link tables composite keys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Microsoft.Extensions.Configuration;

namespace QuariVan.EF
{
    public class CoreContext : DbContext
    {

        /// <summary>
        /// Shared by every instance and read inside OnConfiguring, even when an explicit connection
        /// string was given.
        /// </summary>
        public static IConfiguration Config;

        /// <summary>
        /// When set, OnConfiguring connects with this string instead of the one built from Config.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Leaves _connectionString null, so OnConfiguring builds the string from the Db* settings
        /// in Config.
        /// </summary>
        public CoreContext() { }

        public CoreContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Each set exposes one table, named by the [Table] attribute where the entity class
        /// carries one.
        /// </summary>
        public DbSet<Device> Devices { get; set; }
        public DbSet<LocationReport> LocationReports { get; set; }
        public DbSet<MainReport> MainReports { get; set; }
        public DbSet<InfoReport> InfoReports { get; set; }
        public DbSet<TripReport> TripReports { get; set; }
        public DbSet<CanbusReport> CanbusReports { get; set; }
        public DbSet<CanbusReportDetail> CanbusReportDetails { get; set; }
        public DbSet<CanbusParameter> CanbusParameters { get; set; }
        public DbSet<M2M_ReportCompact> M2M_ReportCompacts { get; set; }
        public DbSet<ExtendedReport> ExtendedReports { get; set; }
        public DbSet<OutboundSMS> OutboundSMS { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<UserGroup> UserGroups { get; set; }
        public DbSet<RL_UserGroup_Permission> RL_UserGroup_Permissions { get; set; }

        public DbSet<ObdDiagnostics> ObdDiagnostics { get; set; }
        public DbSet<ObdDtc> ObdDtc { get; set; }
        public DbSet<Zone> Zones { get; set; }
        public DbSet<RL_Zone_Device> ZoneDevices { get; set; }
        public DbSet<RL_Zone_LocationReport_Transaction> ZoneLocationReportTransactions { get; set; }

        public DbSet<CustomLandmark> CustomLandmarks { get; set; }
        public DbSet<RL_CustomLandmark_Device> RL_CustomLandmark_Devices { get; set; }

        public DbSet<Modem> Modems { get; set; }
        public DbSet<ControlCenter> ControlCenters { get; set; }


        /// <summary>
        /// Each of the six calls below makes LocationReport the principal of a one-to-one link
        /// whose dependent row stores the LocationReport key in its Report_ID or report_id column.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<LocationReport>()
            .HasOne(lr => lr.MainReportCore)
            .WithOne(mr => mr.LocationReportCore)
            .HasForeignKey<MainReport>(mr => mr.Report_ID);

            modelBuilder.Entity<LocationReport>()
            .HasOne(lr => lr.InfoReportCore)
            .WithOne(ir => ir.LocationReportCore)
            .HasForeignKey<InfoReport>(ir => ir.Report_ID);

            modelBuilder.Entity<LocationReport>()
            .HasOne(lr => lr.TripReportCore)
            .WithOne(tr => tr.LocationReportCore)
            .HasForeignKey<TripReport>(tr => tr.Report_ID);

            modelBuilder.Entity<LocationReport>()
            .HasOne(lr => lr.M2M_ReportCompactCore)
            .WithOne(tr => tr.LocationReportCore)
            .HasForeignKey<M2M_ReportCompact>(m2m => m2m.Report_ID);

            modelBuilder.Entity<LocationReport>()
            .HasOne(lr => lr.ExtendedReportCore)
            .WithOne(er => er.LocationReportCore)
            .HasForeignKey<ExtendedReport>(er => er.report_id);

            modelBuilder.Entity<LocationReport>()
            .HasOne(lr => lr.CanbusReportCore)
            .WithOne(ir => ir.LocationReportCore)
            .HasForeignKey<CanbusReport>(ir => ir.Report_ID);

            // The anonymous type names its members explicitly, giving RL_CustomLandmark_Device a
            // composite key of Device_ID and LD_ID.
            modelBuilder.Entity<RL_CustomLandmark_Device>().HasKey(e => new
            {
                Device_ID = e.Device_ID,
                LD_ID = e.LD_ID
            });

            // The other link tables are keyed the same way, by their pair of ids.
            modelBuilder.Entity<RL_UserGroup_Permission>().HasKey(e => new { e.UserGroup_ID, e.Access_ID });
            modelBuilder.Entity<RL_Zone_Device>().HasKey(e => new { e.ZoneID, e.DeviceID });



        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (_connectionString != null)
            {
                // The provider is still picked from Config, so Config must be set even on this
                // path.
                if (DbConnectionString.IsNpgsql(Config))
                    optionsBuilder.UseNpgsql(_connectionString);
                else
                    optionsBuilder.UseSqlServer(_connectionString);
                // Returning here keeps the Config-built string below from replacing the given one.
                return;
            }

            var dbServerName = Config["DbServerName"];
            var dbName = Config["DbName"];
            var dbUsername = Config["DbUsername"];
            var dbPassword = Config["DbPassword"];
            var dbUseIntegrated = Config["dbUseIntegrated"];

            // Throws if DbProvider is missing; any value other than npgsql, in any letter case,
            // selects SQL Server.
            if (Config["DbProvider"].ToLower() == "npgsql") {
                // The PostgreSQL string carries server, database, user and password only.
                var connectionString = String.Format("Server={0};Database={1};User ID={2};Password={3}", dbServerName, dbName, dbUsername, dbPassword);
                optionsBuilder.UseNpgsql(connectionString);
                
            } else
            {
                // dbUseIntegrated goes in as read; a missing setting leaves Integrated Security
                // empty, since String.Format writes null as an empty string.
                var connectionString = String.Format("Server={0};Database={1};User ID={2};Password={3};Integrated Security={4}", dbServerName, dbName, dbUsername, dbPassword, dbUseIntegrated);
                optionsBuilder.UseSqlServer(connectionString);
            }
        }
    }
}

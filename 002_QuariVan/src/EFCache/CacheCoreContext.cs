/*
 * Maps the cache table for Entity Framework and connects to PostgreSQL or SQL Server. The choice
 * comes from the static configuration, which must be assigned before any instance is configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace QuariVan.EFCache;

public class CacheCoreContext : DbContext
{
    /// <summary>
    /// Static and shared by every instance; OnConfiguring reads it, so a context used before it is
    /// assigned builds its connection string from null.
    /// </summary>
    public static IConfiguration Config;

    public DbSet<LocalCache> LocalCache { get; set; }

    private string _filename = "cache.db";
    public CacheCoreContext() { }
    public CacheCoreContext(string filename)
    {
        _filename = filename;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        var cs = QuariVan.EF.DbConnectionString.Build(Config, "");
        // When IsNpgsql is false, SQL Server is used, so SQL Server is the fallback for any other
        // setting.
        if (QuariVan.EF.DbConnectionString.IsNpgsql(Config))
            optionsBuilder.UseNpgsql(cs);
        else
            optionsBuilder.UseSqlServer(cs);

        base.OnConfiguring(optionsBuilder);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LocalCache>()
            .ToTable("cache");

        modelBuilder.Entity<LocalCache>(entity =>
        {
            entity.HasKey(e => e.id);
            // Unique index: a second row with the same key is rejected by the database.
            entity.HasIndex(e => e.key).IsUnique();
        });

        base.OnModelCreating(modelBuilder);
    }

    /// <summary>
    /// Creates the database and schema when absent; an existing database is left unchanged.
    /// </summary>
    public static void EnsureCreated(string filename)
    {
        using (var db = new CacheCoreContext(filename))
        {
            db.Database.EnsureCreated();
        }
    }
}

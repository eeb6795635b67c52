/*
 * Maps the engine's entities to PostgreSQL tables through Npgsql, reading the connection string
 * from a static property for every new context, and gives columns database-side defaults.
 */
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Action = HydraShared.Entities.Action;

namespace HydraShared.DB
{
    /// <summary>
    /// The engine's database (PostgreSQL). The schema is created at the start.
    /// </summary>
    public class HydraDbContext : DbContext
    {
        static HydraDbContext()
        {
            // the engine works with UTC values of any DateTimeKind
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        /// <summary>
        /// Must be set before the first context is created, since OnConfiguring reads it each time.
        /// </summary>
        public static string ConnectionString { get; set; }

        public DbSet<Action> Actions { get; set; }
        public DbSet<Job> Jobs { get; set; }
        public DbSet<Scene> Scenes { get; set; }
        public DbSet<RoleBasedAccess> RoleBasedAccesses { get; set; }
        public DbSet<HostPoolEntity> HostPools { get; set; }
        public DbSet<SessionHostEntity> SessionHosts { get; set; }
        public DbSet<UserSessionEntity> UserSessions { get; set; }
        public DbSet<AzResourceAutomation> AzResourceAutomations { get; set; }
        public DbSet<SystemNotification> SystemNotifications { get; set; }
        public DbSet<SystemState> SystemStates { get; set; }
        public DbSet<Script> Scripts { get; set; }
        public DbSet<ScriptCollection> ScriptCollections { get; set; }
        public DbSet<Log> Logs { get; set; }
        public DbSet<HostPoolStatistic> HostPoolStatistics { get; set; }
        public DbSet<LocalHostPoolStatisticDetail> LocalHostPoolStatisticDetails { get; set; }
        public DbSet<LocalSpReminder> LocalSpReminders { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // rows inserted by hand (psql, the web layer) get the engine's defaults
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entity.GetProperties())
                {
                    // Rules in this order: a Guid primary key gets gen_random_uuid(), a column
                    // named CreatedUtc gets the current UTC time, and any other non-nullable
                    // value-type column gets its CLR default, such as 0 for int and enums, false
                    // for bool, Guid.Empty for Guid. Keys of other types, like the enum key of
                    // SystemState, get no default.
                    if (property.IsPrimaryKey() && property.ClrType == typeof(Guid))
                        property.SetDefaultValueSql("gen_random_uuid()");
                    else if (property.Name == "CreatedUtc")
                        property.SetDefaultValueSql("now() at time zone 'utc'");
                    else if (!property.IsPrimaryKey() && property.ClrType.IsValueType && Nullable.GetUnderlyingType(property.ClrType) == null)
                        property.SetDefaultValue(Activator.CreateInstance(property.ClrType));
                }
            }
        }
    }
}

/*
 * EF Core context of the ABP Zero schema with the application's entities and the OpenIddict
 * stores. Model building first takes ABP's mappings, then adds a keyless IntReturn type for
 * reading returned Ids, composite indexes and a bigint conversion. Finally, only under the Npgsql
 * provider, it lowers every table, column, key, foreign key and index name. The lowering runs last
 * so it also covers ABP's names and the explicit ones given here.
 */
using System.Linq;
using Abp.OpenIddict.EntityFrameworkCore;
using Abp.OpenIddict.EntityFrameworkCore.Applications;
using Abp.OpenIddict.EntityFrameworkCore.Authorizations;
using Abp.OpenIddict.EntityFrameworkCore.Scopes;
using Abp.OpenIddict.EntityFrameworkCore.Tokens;
using Abp.Zero.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.MultiTenancy;

namespace quadavan.EntityFrameworkCore
{
    /// <summary>
    /// The generic arguments make ABP Zero map its tenant, role and user tables with the
    /// application's own entity classes.
    /// </summary>
    public class quadavanDbContext : AbpZeroDbContext<Tenant, Role, User, quadavanDbContext>, IOpenIddictDbContext
    {
        /// <summary>
        /// The Id column that raw inserts return (OUTPUT inserted.Id) and FromSqlRaw reads back.
        /// </summary>
        public class IntReturn
        {
            /// <summary>
            /// Mapped to a column named Id, so a raw query read into this type must return its
            /// value under that name; under PostgreSQL the name is lowered to id.
            /// </summary>
            public int Value { get; set; }
        }

        /// <summary>
        /// Every entity here joins the model, so the PostgreSQL lowering applies to its names as
        /// well.
        /// </summary>
        public virtual DbSet<Device> Devices { get; set; }
        public virtual DbSet<DeviceConfig> DeviceConfigs { get; set; }
        public virtual DbSet<DeviceConfigReg> DeviceConfigRegs { get; set; }
        public virtual DbSet<DeviceStatus> DeviceStatuses { get; set; }
        public virtual DbSet<Site> Sites { get; set; }
        public virtual DbSet<Region> Regions { get; set; }
        public virtual DbSet<RegionMap> RegionMaps { get; set; }
        public virtual DbSet<CustomMap> CustomMaps { get; set; }
        public virtual DbSet<MapElement> MapElements { get; set; }
        public virtual DbSet<ControllerAccessGroup> ControllerAccessGroups { get; set; }
        public virtual DbSet<UnifiedAccessGroup> UnifiedAccessGroups { get; set; }
        public virtual DbSet<MELLALIOMap> MELLALIOMaps { get; set; }
        public virtual DbSet<CredentialGroup> CredentialGroups { get; set; }
        public virtual DbSet<WmsCredential> Credentials { get; set; }
        public virtual DbSet<CardHolder> CardHolders { get; set; }
        public virtual DbSet<ConditionalAccessZoneMap> ConditionalAccessZoneMaps { get; set; }
        public virtual DbSet<WmsImportFile> WmsImportFiles { get; set; }
        public virtual DbSet<CardholderActivity> CardholderActivities { get; set; }
        public virtual DbSet<UserNumber> UserNumbers { get; set; }
        public virtual DbSet<Department> Departments { get; set; }
        public virtual DbSet<TimezoneHolidayLink> TimezoneHolidayLinks { get; set; }
        public virtual DbSet<CustomField> CustomFields { get; set; }
        public virtual DbSet<RequestQueue> RequestQueues { get; set; }
        public virtual DbSet<BlobData> BlobDatas { get; set; }
        public virtual DbSet<AutomationTrigger> AutomationTriggers { get; set; }
        public virtual DbSet<AutomationAction> AutomationActions { get; set; }
        public virtual DbSet<AlarmHeader> AlarmHeaders { get; set; }
        public virtual DbSet<AlarmTransaction> AlarmTransactions { get; set; }
        public virtual DbSet<AlarmResponse> AlarmResponses { get; set; }
        public virtual DbSet<EventCategory> EventCategories { get; set; }
        public virtual DbSet<Operator> Operators { get; set; }
        public virtual DbSet<HistoryLog> HistoryLogs { get; set; }
        public virtual DbSet<RawEvent> RawEvents { get; set; }
        public virtual DbSet<AreaMapping> AreaMapping { get; set; }
        // The services' access and occupancy reports (ReportService).
        public virtual DbSet<ControllerCredential> ControllerCredentials { get; set; }
        public virtual DbSet<ControllerAccessGroupMapping> ControllerAccessGroupMappings { get; set; }
        public virtual DbSet<ControllerCardMellalioGroupMap> ControllerCardMellalioGroupMaps { get; set; }
        public virtual DbSet<RegionOccupancy> RegionOccupancy { get; set; }
        // The privilege templates a user packet names (SendUserConfig.GetAccessGroups).
        public virtual DbSet<PrivilegeTemplate> PrivilegeTemplates { get; set; }
        public virtual DbSet<PrivilegeTemplateItem> PrivilegeTemplateItems { get; set; }
        // Smart switch relays and irrigation valves that the site's controller list counts (WmsSitesAppService).
        public virtual DbSet<DeviceRelay> DeviceRelays { get; set; }
        public virtual DbSet<IrrigationValveMap> IrrigationValveMaps { get; set; }

        public virtual DbSet<OpenIddictApplication> Applications { get; set; }
        public virtual DbSet<OpenIddictAuthorization> Authorizations { get; set; }
        public virtual DbSet<OpenIddictScope> Scopes { get; set; }
        public virtual DbSet<OpenIddictToken> Tokens { get; set; }

        /// <summary>
        /// The options carry the database provider that the check in OnModelCreating reads.
        /// </summary>
        public quadavanDbContext(DbContextOptions<quadavanDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Must come first: the loop in UseLowerCaseNames can only lower the names of entities
            // already configured.
            base.OnModelCreating(modelBuilder);

            // Keyless, so EF Core never tracks these rows; they can only be read through queries.
            modelBuilder.Entity<IntReturn>().HasNoKey().ToTable("IntReturn").Property(e => e.Value).HasColumnName("Id");

            modelBuilder.Entity<Device>(b =>
            {
                // An explicit name replaces the one EF Core would derive; under PostgreSQL it
                // becomes ix_umsdevice_devideuid_isdeleted.
                b.HasIndex(e => new { e.DeviceUid, e.IsDeleted }).HasDatabaseName("IX_UmsDevice_DevideUid_IsDeleted");
                b.HasIndex(e => new { e.ParentId, e.IsDeleted, e.Type });
            });
            // Column order matters: the index serves lookups by TenantId, or by TenantId and
            // StatusUid, but not by StatusUid alone.
            modelBuilder.Entity<DeviceStatus>().HasIndex(e => new { e.TenantId, e.StatusUid }).HasDatabaseName("IX_UmsDeviceStatus_StatusUid");
            modelBuilder.Entity<RegionMap>().HasIndex(e => new { e.MapType, e.PrimaryId });
            modelBuilder.Entity<RawEvent>().HasIndex(e => new { e.ServerId, e.EventPriority, e.Id });
            // A bigint column, as the AutomationNewFeatures migration made it.
            modelBuilder.Entity<AutomationTrigger>().Property(e => e.SpecificDaysOfMonth).HasConversion<long>();

            // An exact match on the provider name; any other provider keeps the names as
            // configured. EF Core caches the built model per context type by default, so the first
            // context built makes this choice.
            if (Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL")
            {
                UseLowerCaseNames(modelBuilder);
            }
        }

        /// <summary>
        /// PostgreSQL folds unquoted names to lower case, so the raw SQL of the services
        /// ("delete from UmsCustomMap where PrimaryId = ...") finds tables and columns only when
        /// they are stored in lower case.
        /// </summary>
        private static void UseLowerCaseNames(ModelBuilder modelBuilder)
        {
            // Goes over every entity type of the model, ABP's as well as the application's.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // Entity types mapped to no table return null here and are not renamed.
                var tableName = entity.GetTableName();
                if (tableName != null)
                {
                    entity.SetTableName(tableName.ToLowerInvariant());
                }

                foreach (var property in entity.GetProperties())
                {
                    // For example PrimaryId becomes primaryid, which is what PostgreSQL makes of
                    // an unquoted PrimaryId in raw SQL.
                    property.SetColumnName(property.GetColumnName().ToLowerInvariant());
                }

                foreach (var key in entity.GetKeys())
                {
                    // Covers primary and alternate key constraint names; the null-conditional
                    // leaves a missing name as null.
                    key.SetName(key.GetName()?.ToLowerInvariant());
                }

                foreach (var foreignKey in entity.GetForeignKeys())
                {
                    // Foreign key constraint names are lowered the same way, so raw SQL naming a
                    // constraint unquoted finds it.
                    foreignKey.SetConstraintName(foreignKey.GetConstraintName()?.ToLowerInvariant());
                }

                foreach (var index in entity.GetIndexes())
                {
                    // Covers the names given explicitly above and those EF Core derived.
                    index.SetDatabaseName(index.GetDatabaseName()?.ToLowerInvariant());
                }
            }
        }
    }
}

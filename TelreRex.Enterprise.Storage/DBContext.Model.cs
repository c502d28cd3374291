/*
 * Maps the enterprise storage model onto the database with Entity Framework Core. Provider setup
 * is handed to a callback supplied by the caller, and a logger factory is attached when one is
 * given. OnModelCreating declares unique indexes, relationships with their delete behaviour,
 * discriminator-based hierarchies and enum-to-string conversions. Details of several user-action
 * types and the arguments of handled events are written as JSON into jsonb columns through value
 * converters. Those converters use two shared static JsonSerializerOptions: one set up for
 * NodaTime types, the other with a polymorphic contract for IEventArgs. The discriminator strings
 * are stored in rows, so changing one leaves existing data unreadable.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;
using NodaTime.Serialization.SystemTextJson;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using Microsoft.Extensions.Logging;

namespace TelreRex.Enterprise.Storage
{
    public class DBContext : DbContext
    {
        /// <summary>
        /// Name given to the composite primary key of RoleEntryDTO in OnModelCreating; it is
        /// internal so other code in the assembly can refer to the same name.
        /// </summary>
        internal const string EventsHandlingRolesConstraintName = "PK_EventsHandlingRolesEntries";

        /// <summary>
        /// Nullable: OnConfiguring attaches the factory only when it is present.
        /// </summary>
        private readonly ILoggerFactory? _loggerFactory;
        /// <summary>
        /// Runs on every OnConfiguring call and must pick the provider and connection, because no
        /// options are passed to the base constructor.
        /// </summary>
        private readonly Action<DbContextOptionsBuilder> _configure;

        /// <summary>
        /// Serializer settings for the Details columns, which resolve time zones from the TZDB
        /// provider; one static instance is shared by every converter built in
        /// DeclareDetailsColumn.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptionsForNodaTime
            = new JsonSerializerOptions()
                .ConfigureForNodaTime(DateTimeZoneProviders.Tzdb);

        /// <summary>
        /// Serializer settings for HandlingEventHistoryDTO.Args. The modifier runs for every type
        /// contract the resolver builds, and only IEventArgs gets polymorphism options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptionsForEventsArgs
            = new JsonSerializerOptions()
            {
                TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers =
                    {
                        delegate (JsonTypeInfo typeInfo)
                        {
                            // Only the interface itself is polymorphic, so a discriminator is
                            // written only when a value is serialized with IEventArgs as its
                            // declared type.
                            if (typeInfo.Type == typeof(IEventArgs))
                            {
                                // Each listed type is written with its label under the default
                                // "$type" property, so a LineEventArgs comes out with
                                // "$type":"Line". A runtime type missing from the list is written
                                // using the IEventArgs contract with no label. When reading, an
                                // unknown label throws instead of being ignored. Labels are stored
                                // in rows, so renaming one breaks existing data.
                                typeInfo.PolymorphismOptions = new()
                                {
                                    IgnoreUnrecognizedTypeDiscriminators = false,
                                    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToBaseType,
                                    DerivedTypes =
                                    {
                                        new(typeof(MotionDetectedEventArgs), "Motion"),
                                        new(typeof(LineEventArgs), "Line"),
                                        new(typeof(IntrusionEventArgs), "Intrusion"),
                                        new(typeof(SpeedEventArgs), "Speed"),
                                        new(typeof(FaceIdentifiedEventArgs), "Face"),
                                        new(typeof(WagonNumberRecognizedEventArgs), "Wagon"),
                                        new(typeof(ObjectDetectedEventArgs), "ObjectDetected"),
                                        new(typeof(ZoneEventArgs), "Zone"),
                                        new(typeof(DeviceEventArgs), "Device"),
                                        new(typeof(QrVerificationEventArgs), "Qr"),
                                        new(typeof(ValueViolatedEventArgs), "ValueViolated"),
                                        new(typeof(LicensePlateRecognitionEventArgs), "LicensePlate"),
                                        new(typeof(ObjectViolatedEventArgs), "ObjectViolated"),
                                        new(typeof(CodeRecognizedEventArgs), "Code"),
                                        new(typeof(GestureReactionEventArgs), "Gesture"),
                                        new(typeof(ClassViolatedEventArgs), "ClassViolated"),
                                        new(typeof(ClassCountingNotifyEventArgs), "ClassCountingNotify"),
                                        new(typeof(ClassCountingAlarmEventArgs), "ClassCountingAlarm"),
                                        new(typeof(PoseDetectedEventArgs), "Pose"),
                                        new(typeof(HumanLoiteringEventArgs), "Loitering"),
                                        new(typeof(NoProtectionDetectedEventArgs), "NoProtection"),
                                    }
                                };
                            }
                        }
                    }
                }
            };

        /// <summary>
        /// Entity sets queried by the rest of the storage layer; each declared set also registers
        /// its type in the model.
        /// </summary>
        public DbSet<UserDTO> Users { get; set; }
        public DbSet<ServerPermissionDTO> ServerPermissions { get; set; }
        public DbSet<AnalyticsServerPermissionDTO> AnalyticsServerPermissions { get; set; }
        public DbSet<NvrServerPermissionDTO> NvrServerPermissions { get; set; }
        public DbSet<ChannelPermissionDTO> ChannelPermissions { get; set; }
        public DbSet<ServerConfigurationDTO> ServerConfigurations { get; set; }
        public DbSet<AnalyticsServerConfigurationDTO> AnalyticsServerConfigurations { get; set; }
        public DbSet<NvrServerConfigurationDTO> NvrServerConfigurations { get; set; }
        public DbSet<GroupDTO> Groups { get; set; }
        public DbSet<RoleDTO> Roles { get; set; }
        public DbSet<ReservationHistoryDTO> ReservationHistories { get; set; }
        public DbSet<ReservingChannelDTO> ReservingChannels { get; set; }
        public DbSet<ChannelReplacementDTO> ChannelsReplacement { get; set; }
        public DbSet<UserActionDTO> UserActions { get; set; }
        public DbSet<EventsHandlingConfigGroupDTO> EventsHandlingConfigGroups { get; set; }
        public DbSet<RoleEntryDTO> EventsHandlingRolesEntries { get; set; }
        public DbSet<TriggerDTO> EventsHandlingTriggers { get; set; }
        public DbSet<ChannelsDTO> EventsHandlingTriggersChannels { get; set; }
        public DbSet<ToDoListDTO> EventsHandlingToDoLists { get; set; }
        public DbSet<HandlingEventHistoryDTO> EventsHandlingHistory { get; set; }
        public DbSet<HistoryActionBaseDTO> EventsHandlingHistoryActions { get; set; }

        /// <summary>
        /// No options reach the base class, so all configuration happens in OnConfiguring through
        /// the callback.
        /// </summary>
        public DBContext(Action<DbContextOptionsBuilder> configure, ILoggerFactory loggerFactory)
        {
            _configure = configure;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// The callback runs first and the logger factory second, so a factory set here replaces
        /// any the callback may have set.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            _configure(optionsBuilder);

            if (_loggerFactory != null)
                optionsBuilder.UseLoggerFactory(_loggerFactory);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Logins must be unique; inserting a duplicate fails at the database.
            modelBuilder.Entity<UserDTO>().HasIndex(r => r.Login).IsUnique();
            // Many-to-many between users and roles, stored in a join table named RolesOfUser.
            modelBuilder.Entity<UserDTO>().HasMany(r => r.Roles).WithMany(s => s.Users).UsingEntity(
                j => j.ToTable("RolesOfUser"));

            // InternalId is unique per server configuration, and the salt column is limited to 16
            // characters.
            modelBuilder.Entity<ServerConfigurationDTO>().HasIndex(r => r.InternalId).IsUnique();
            modelBuilder.Entity<ServerConfigurationDTO>().Property(x => x.Salt).HasMaxLength(16);
            // Deleting a role deletes its server permissions, and through the next rule the
            // channel permissions under those as well.
            modelBuilder.Entity<ServerPermissionDTO>().HasOne(w => w.Role).WithMany(e => e.ServerPermissions)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<ChannelPermissionDTO>().HasOne(w => w.ServerPermission).WithMany(e => e.ChannelPermissions)
                .OnDelete(DeleteBehavior.Cascade);

            // Analytics servers are unique both by Url and by InternalId, so two entries cannot
            // point at the same address.
            modelBuilder.Entity<AnalyticsServerConfigurationDTO>().HasIndex(r => r.Url).IsUnique();
            modelBuilder.Entity<AnalyticsServerConfigurationDTO>().HasIndex(r => r.InternalId).IsUnique();
            modelBuilder.Entity<AnalyticsServerConfigurationDTO>().Property(x => x.Salt).HasMaxLength(16);

            // The enum is stored as its member name. Enum.Parse throws on a name it does not know,
            // so renaming an enum member breaks reading existing rows.
            modelBuilder.Entity<AnalyticsServerPermissionDTO>()
                .Property(r => r.AnalyticsServerPermissions)
                .HasConversion(r => r.ToString(), r => Enum.Parse<AnalyticsServerPermissions>(r));

            modelBuilder.Entity<AnalyticsServerPermissionDTO>().HasOne(w => w.Role).WithMany(e => e.AnalyticsServerPermissions)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<NvrServerConfigurationDTO>().HasIndex(r => r.InternalId).IsUnique();
            modelBuilder.Entity<NvrServerConfigurationDTO>().Property(x => x.Salt).HasMaxLength(16);
            // Same name-as-text storage for the NVR role, with the same sensitivity to renamed
            // members.
            modelBuilder.Entity<NvrServerPermissionDTO>()
                .Property(r => r.RoleOnServer)
                .HasConversion(r => r.ToString(), r => Enum.Parse<NvrServerRole>(r));

            modelBuilder.Entity<NvrServerPermissionDTO>().HasOne(w => w.Role).WithMany(e => e.NvrServersPermissions)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<GroupDTO>().HasIndex(r => r.Name).IsUnique();
            modelBuilder.Entity<RoleDTO>().HasIndex(r => r.Name).IsUnique();
            // Self-referencing many-to-many: Roles are the child roles and ParentRoles the inverse
            // side, linked through the RoleGraph table.
            modelBuilder.Entity<RoleDTO>().HasMany(r => r.Roles)
                .WithMany(s => s.ParentRoles)
                .UsingEntity(j => j.ToTable("RoleGraph"));

            // Index on ServerTime, referenced by property name, for queries over user actions by
            // time.
            modelBuilder.Entity<UserActionDTO>().HasIndex(nameof(UserActionDTO.ServerTime));

            // These action types are registered with no extra columns configured.
            modelBuilder.Entity<FailedToLogin>();
            modelBuilder.Entity<LoggedIn>();
            modelBuilder.Entity<LoggedOut>();
            // Each action type below gets its Details property stored as JSON; several action
            // types share one details class.
            DeclareDetailsColumn<WatchedChannelsInRealtime, ChannelsDetails>(modelBuilder);
            DeclareDetailsColumn<WatchedChannelsInArchive, ChannelsAndRangeDetails>(modelBuilder);
            DeclareDetailsColumn<ExportedChannels, ChannelsAndRangeDetails>(modelBuilder);
            DeclareDetailsColumn<RotatedCamera, ChannelDetails>(modelBuilder);
            DeclareDetailsColumn<SwitchedOutPin, SwitchedOutPinDetails>(modelBuilder);
            DeclareDetailsColumn<RanEvent, RanEventDetails>(modelBuilder);
            DeclareDetailsColumn<GotServersLog, RangeDetails>(modelBuilder);
            DeclareDetailsColumn<TookSnapshoot, SnapshootDetails>(modelBuilder);

            // Config group names are unique.
            modelBuilder.Entity<EventsHandlingConfigGroupDTO>().HasIndex(g => g.Name).IsUnique();

            // Deleting a config group deletes its role entries.
            modelBuilder.Entity<EventsHandlingConfigGroupDTO>()
                .HasMany(g => g.Roles)
                .WithOne(r => r.Group)
                .HasForeignKey(r => r.GroupId)
                .OnDelete(DeleteBehavior.Cascade);

            // Deleting a config group keeps its triggers and sets their GroupId to null instead.
            modelBuilder.Entity<EventsHandlingConfigGroupDTO>()
                .HasMany(g => g.Triggers)
                .WithOne(t => t.Group)
                .HasForeignKey(r => r.GroupId)
                .OnDelete(DeleteBehavior.SetNull);

            // Composite key, so a role can appear only once per group.
            modelBuilder.Entity<RoleEntryDTO>()
                .HasKey(r => new { r.GroupId, r.RoleId })
                .HasName(EventsHandlingRolesConstraintName);

            // The four escalation times go into short columns named after the severity level.
            modelBuilder.Entity<RoleEntryDTO>()
                .Property(r => r.LowSeverityEscalateTime)
                .HasColumnName("Low");

            modelBuilder.Entity<RoleEntryDTO>()
                .Property(r => r.MediumSeverityEscalateTime)
                .HasColumnName("Medium");

            modelBuilder.Entity<RoleEntryDTO>()
                .Property(r => r.HighSeverityEscalateTime)
                .HasColumnName("High");

            modelBuilder.Entity<RoleEntryDTO>()
                .Property(r => r.CriticalSeverityEscalateTime)
                .HasColumnName("Critical");

            // Both trigger kinds share one table, told apart by the Discriminator column values
            // "Analytics" and "External".
            modelBuilder.Entity<TriggerDTO>()
                .HasDiscriminator<string>("Discriminator")
                .HasValue<AnalyticsEventTriggerDTO>("Analytics")
                .HasValue<ExternalSignalEventTriggerDTO>("External");

            // Severity is stored as the enum member name.
            modelBuilder.Entity<TriggerDTO>()
                .Property(t => t.Severity)
                .HasConversion(r => r.ToString(), r => Enum.Parse<HandlingEventSeverity>(r));

            // Trigger channels have no navigation back to the trigger and are deleted together
            // with it.
            modelBuilder.Entity<TriggerDTO>()
                .HasMany(t => t.Channels)
                .WithOne()
                .HasForeignKey(c => c.TriggerId)
                .OnDelete(DeleteBehavior.Cascade);

            // NoAction: deleting a to-do list that triggers still reference is not cascaded, and
            // the foreign key constraint is left to reject it.
            modelBuilder.Entity<TriggerDTO>()
                .HasOne(t => t.ToDoList)
                .WithMany()
                .HasForeignKey(t => t.ToDoListId)
                .OnDelete(DeleteBehavior.NoAction);

            // EventKind and Expression are named explicitly in both sibling trigger types, so the
            // two share single columns in the shared table instead of each getting a column of its
            // own.
            modelBuilder.Entity<AnalyticsEventTriggerDTO>()
                .Property(t => t.EventKind)
                .HasColumnName(nameof(AnalyticsEventTriggerDTO.EventKind));

            modelBuilder.Entity<AnalyticsEventTriggerDTO>()
                .Property(t => t.Expression)
                .HasColumnName(nameof(AnalyticsEventTriggerDTO.Expression))
                .HasColumnType("jsonb");

            // nameof on the Analytics type keeps this column name identical to the one used by the
            // sibling type above.
            modelBuilder.Entity<ExternalSignalEventTriggerDTO>()
                .Property(t => t.EventKind)
                .HasColumnName(nameof(AnalyticsEventTriggerDTO.EventKind));

            modelBuilder.Entity<ExternalSignalEventTriggerDTO>()
                .Property(t => t.Expression)
                .HasColumnName(nameof(AnalyticsEventTriggerDTO.Expression))
                .HasColumnType("jsonb");

            // Analytics-server and video-server channel sets live in one table with the
            // discriminator values "Analytics" and "Video".
            modelBuilder
                .Entity<ChannelsDTO>()
                .ToTable("EventsHandlingTriggersChannels")
                .HasDiscriminator<string>("Discriminator")
                .HasValue<AnalyticsServerChannelsDTO>("Analytics")
                .HasValue<VideoServerChannelsDTO>("Video");

            modelBuilder.Entity<ToDoListDTO>();

            // Only one history subtype is mapped; its rows carry the discriminator "A".
            modelBuilder.Entity<HandlingEventHistoryDTO>()
                .HasDiscriminator<string>("Discriminator")
                .HasValue<AnalyticsServerHandlingEventHistoryDTO>("A");

            // Index on TimeStamp for queries over event history by time.
            modelBuilder.Entity<HandlingEventHistoryDTO>()
                .HasIndex(h => h.TimeStamp);

            // Deleting a trigger is not cascaded to the history entries that reference it.
            modelBuilder.Entity<HandlingEventHistoryDTO>()
                .HasOne(h => h.Trigger)
                .WithMany()
                .HasForeignKey(h => h.TriggerId)
                .OnDelete(DeleteBehavior.NoAction);

            DeclareEventArgsColumn(modelBuilder);

            // Each history action type is stored in one table under a short discriminator; these
            // values are persisted, so changing them orphans existing rows.
            modelBuilder.Entity<HistoryActionBaseDTO>()
                .HasDiscriminator<string>("Discriminator")
                .HasValue<EventMarkedAsFalseActionDTO>("False")
                .HasValue<EventMarkedAsDoubleActionDTO>("Double")
                .HasValue<EventCapturedActionDTO>("Captured")
                .HasValue<EventReleasedActionDTO>("Released")
                .HasValue<EventProcessingActionDTO>("Process")
                .HasValue<EventHandledActionDTO>("Handled")
                .HasValue<EventReleasedBecauseOfExpiredActionDTO>("Expired")
                .HasValue<EventEscalatedActionDTO>("Escalated");

            // Removing a history entry deletes all of its actions.
            modelBuilder.Entity<HistoryActionBaseDTO>()
                .HasOne(a => a.HistoryEntry)
                .WithMany(h => h.Actions)
                .HasForeignKey(a => a.HistoryEntryId)
                .OnDelete(DeleteBehavior.Cascade);

            // The base implementation runs after all explicit configuration.
            base.OnModelCreating(modelBuilder);
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);
            // Convention-level mapping: every EncryptMethod property in the model is stored as its
            // integer value.
            configurationBuilder.Properties<EncryptMethod>().HaveConversion<int>();
        }

        /// <summary>
        /// Maps the property named "Details" on TEntity to a jsonb column of the same name. The
        /// name is given as a string, so the entity must have a property called Details.
        /// </summary>
        private static void DeclareDetailsColumn<TEntity, TDetails>(ModelBuilder modelBuilder)
            where TEntity : class
            where TDetails : new()
        {
            // Converts in both directions with the NodaTime-aware options. If the JSON reads back
            // as null (the literal null), a fresh TDetails is used instead, which is why the new()
            // constraint is needed.
            var detailsConverter = new ValueConverter<TDetails, string>(
                v => JsonSerializer.Serialize(v, JsonSerializerOptionsForNodaTime),
                v => JsonSerializer.Deserialize<TDetails>(v, JsonSerializerOptionsForNodaTime) ?? new TDetails());

            modelBuilder
                .Entity<TEntity>()
                .Property("Details")
                .HasColumnType("jsonb")
                .HasColumnName("Details")
                .HasConversion(detailsConverter);
        }

        /// <summary>
        /// Stores HandlingEventHistoryDTO.Args as polymorphic JSON in a jsonb column named Args.
        /// </summary>
        private static void DeclareEventArgsColumn(ModelBuilder modelBuilder)
        {
            // v is typed as IEventArgs, so the generic Serialize call uses the interface contract
            // and writes the discriminator label. A null value is stored as an empty string, and
            // an empty or null string reads back as null.
            var eventArgsConverter = new ValueConverter<IEventArgs, string>(
                v => v == null ? string.Empty : JsonSerializer.Serialize(v, JsonSerializerOptionsForEventsArgs),
                v => string.IsNullOrEmpty(v) ? null : JsonSerializer.Deserialize<IEventArgs>(v, JsonSerializerOptionsForEventsArgs));

            modelBuilder
                .Entity<HandlingEventHistoryDTO>()
                .Property(t => t.Args)
                .HasColumnType("jsonb")
                .HasColumnName(nameof(HandlingEventHistoryDTO.Args))
                .HasConversion(eventArgsConverter);
        }
    }
}

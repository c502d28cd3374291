/*
 * Entity Framework Core context for PostgreSQL, accessed through Npgsql with NodaTime date and
 * time types. It exposes sets for video, analytics and NVR servers, user groups, users, alarm
 * triggers, event history and channel reservations. OnModelCreating pins column names to property
 * names and stores structured properties as JSON text. It saves trigger severity as its enum name
 * and maps channel reservations and history actions as discriminated type hierarchies. Deleting a
 * video server or a history event also deletes its channels or actions.
 */
using Microsoft.EntityFrameworkCore;

using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Expressions.Mapping;
using TelreRex.Enterprise.Expressions.Refactoring;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.ChannelsReserving;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UsersConfig;
using TelreRex.Enterprise.Storage.Shared;
using NodaTime;
using NodaTime.Serialization.SystemTextJson;

using System.Text.Json;

namespace TelreRex.Enterprise.Storage;

public sealed class DBContext : DbContext
{
    public DBContext()
    {
    }

    public DBContext(DbContextOptions options) : base(options)
    {
    }

    /// <summary>
    /// Builds options for the given connection string with the Npgsql NodaTime plugin, so NodaTime
    /// values map to PostgreSQL date and time columns. The context is returned to the caller, which
    /// is responsible for disposing it.
    /// </summary>
    public static DBContext Create(string connectionString)
    {
        DbContextOptionsBuilder optionsBuilder = new DbContextOptionsBuilder();

        optionsBuilder.UseNpgsql(connectionString, options =>
        {
            options = options.UseNodaTime();
        });

        return new DBContext(optionsBuilder.Options);
    }

    /// <summary>
    /// EF Core assigns these set properties when the context is constructed. The default!
    /// initializer only satisfies nullable analysis.
    /// </summary>
    public DbSet<VideoServerDTO> VideoServers { get; set; } = default!;

    public DbSet<AnalyticsServerDTO> AnalyticsServers { get; set; } = default!;

    public DbSet<NvrServerDTO> NvrServers { get; set; } = default!;

    public DbSet<GroupDTO> Groups { get; set; } = default!;

    public DbSet<UserDTO> Users { get; set; } = default!;

    #region Триггеры тревожных событий
    public DbSet<TriggerDTO> EventsHandlingTriggers { get; set; } = default!;
    #endregion

    #region Журнал тревожных событий
    public DbSet<HandlingEventHistoryDTO> EventsHandlingHistory { get; set; } = default!;
    #endregion

    #region Зарезервированные видеоканалы
    public DbSet<ChannelReservingBaseDTO> ChannelsReserving { get; set; } = default!;
    #endregion

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        PropertyRefactor videoChannelsOnVideoRefactor = new PropertyRefactor(typeof(VideoChannelDTO), nameof(VideoChannelDTO.Parent), typeof(VideoServerDTO));

        modelBuilder.Entity<VideoServerDTO>(b =>
        {
            b.Property(e => e.Host).HasColumnName(nameof(VideoServerDTO.Host));
            b.Property(e => e.Port).HasColumnName(nameof(VideoServerDTO.Port));

            b.Property(e => e.HttpProtocol).HasColumnName(nameof(VideoServerDTO.HttpProtocol));
            b.Property(e => e.HttpHost).HasColumnName(nameof(VideoServerDTO.HttpHost));
            b.Property(e => e.HttpPort).HasColumnName(nameof(VideoServerDTO.HttpPort));
            b.Property(e => e.HttpRewritePolicy).HasColumnName(nameof(VideoServerDTO.HttpRewritePolicy));
            // The rewrite rule sets are kept in one text column as JSON, written and read with the
            // shared serializer options from DataContext.
            b.Property(e => e.HttpRewriteRules)
             .HasConversion(v => JsonSerializer.Serialize(v, DataContext.jsonSerializerOptions),
                            v => JsonSerializer.Deserialize<VideoServerRewriteRuleSet[]>(v, DataContext.jsonSerializerOptions)!)
             .HasColumnName(nameof(VideoServerDTO.HttpRewriteRules));

            b.Property(e => e.LastModifyStamp).HasColumnName(nameof(VideoServerDTO.LastModifyStamp));

            // Removing a video server removes its channels along with it.
            b.HasMany(n => n.VideoChannels)
             .WithOne(n => n.Parent)
             .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<VideoChannelDTO>(b =>
        {
            b.Property(e => e.DisplayName).HasColumnName(nameof(VideoChannelDTO.DisplayName));
            b.Property(e => e.ChannelId).HasColumnName(nameof(VideoChannelDTO.ChannelId));
        });

        modelBuilder.Entity<AnalyticsServerDTO>(b =>
        {
            b.Property(e => e.Host).HasColumnName(nameof(AnalyticsServerDTO.Host));
            b.Property(e => e.Port).HasColumnName(nameof(AnalyticsServerDTO.Port));

            b.Property(e => e.LastModifyStamp).HasColumnName(nameof(AnalyticsServerDTO.LastModifyStamp));
        });

        modelBuilder.Entity<NvrServerDTO>(b =>
        {
            b.Property(e => e.Host).HasColumnName(nameof(NvrServerDTO.Host));
            b.Property(e => e.Port).HasColumnName(nameof(NvrServerDTO.Port));

            b.Property(e => e.LastModifyStamp).HasColumnName(nameof(NvrServerDTO.LastModifyStamp));
        });

        modelBuilder.Entity<GroupDTO>(b =>
        {
            b.Property(e => e.Name).HasColumnName(nameof(GroupDTO.Name));
        });

        modelBuilder.Entity<UserDTO>(b =>
        {
            b.Property(e => e.Login).HasColumnName(nameof(UserDTO.Login));
            b.Property(e => e.PasswordHash).HasColumnName(nameof(UserDTO.PasswordHash));
            b.Property(e => e.DisplayName).HasColumnName(nameof(UserDTO.DisplayName));
        });

        modelBuilder.Entity<TriggerDTO>(b =>
        {
            b.Property(e => e.Name).HasColumnName(nameof(TriggerDTO.Name));

            // Severity is written as the enum member name, at most 20 characters. When a row is
            // materialized, any stored text that matches no member makes Enum.Parse throw.
            b.Property(e => e.Severity)
             .HasConversion(v => v.ToString(),
                            v => (HandlingEventSeverity)Enum.Parse(typeof(HandlingEventSeverity), v))
             .HasMaxLength(20)
             .HasColumnName(nameof(TriggerDTO.Severity));
        });

        // All reservation kinds share one table, and the Type column selects the subclass. Marking
        // the discriminator complete tells EF that every row holds one of the mapped values, so
        // queries add no filter on it.
        modelBuilder.Entity<ChannelReservingBaseDTO>(b =>
        {
            b.HasDiscriminator(e => e.Type); // не круто, но как есть

            b.DiscriminatorIsComplete();
        });

        // Each subclass must be registered here to become part of the reservation hierarchy.
        modelBuilder.Entity<ChannelReservingByTimerangeDTO>()
                    .Property(e => e.Time);

        // Reservation areas are stored as JSON text. The deserialized array may be null.
        modelBuilder.Entity<ChannelReservingAreasDTO>()
                    .Property(e => e.Areas)
                    .HasConversion(v => JsonSerializer.Serialize(v, DataContext.jsonSerializerOptions),
                                   v => JsonSerializer.Deserialize<ChannelReservingActualistion.Area[]?>(v, DataContext.jsonSerializerOptions));

        modelBuilder.Entity<ChannelReservingByInsertDTO>();

        // Deleting an event history row removes its actions as well.
        modelBuilder.Entity<HandlingEventHistoryDTO>(b =>
        {
            b.Property(e => e.BeginTime);

            b.HasMany(e => e.Actions)
             .WithOne(e => e.Parent)
             .OnDelete(DeleteBehavior.Cascade);
        });

        // History actions use the same single-table mapping as reservations, with the Type column
        // as discriminator.
        modelBuilder.Entity<HistoryActionBaseDTO>(b =>
        {
            b.HasDiscriminator(e => e.Type); // не круто, но как есть
            b.DiscriminatorIsComplete();

            b.Property(e => e.TimeStamp);
        });

        // These four registrations are the action subclasses the complete discriminator covers.
        modelBuilder.Entity<BeginHistoryActionDTO>();

        modelBuilder.Entity<AttachVideoChannelHistoryActionDTO>();

        modelBuilder.Entity<DetachVideoChannelHistoryActionDTO>();

        modelBuilder.Entity<EndHistoryActionDTO>();
    }
}

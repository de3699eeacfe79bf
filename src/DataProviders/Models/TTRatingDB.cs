/*
 * Entity Framework Core context for a MySQL database, exposing one DbSet per entity type and
 * connecting with the connection string given to the constructor. OnConfiguring runs when the
 * context is first used and chooses the provider and logging. OnModelCreating declares the joins,
 * keys, unique indexes, delete behaviors and value conversions that conventions would not infer.
 * Some properties are turned into text on each save and parsed again on each load. A few
 * navigations are loaded automatically with every query of their owner.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ALDENO.Tournaments;

namespace ALDENO.DataProviders.Models
{
    public class TTRatingDB : DbContext
    {
        /// <summary>
        /// Passed to EF only when IsDebug is true at the moment OnConfiguring runs.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Only stores settings; nothing connects here, and the server version is read later when
        /// the context is configured.
        /// </summary>
        public TTRatingDB(ILoggerFactory loggerFactory, string connectionString, bool isDebug = false)
        {
            IsDebug = isDebug;
            ConnectionString = connectionString;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Read once by OnConfiguring, so changing it after the context's first use does not change
        /// logging for this instance.
        /// </summary>
        public bool IsDebug { get; set; }
        public string ConnectionString { get; }
        /// <summary>
        /// Each property calls Set&lt;T&gt;() on every read instead of caching it in a field;
        /// PlayersChatsModel has no set here but is still in the model through its configuration
        /// below.
        /// </summary>
        public DbSet<AccountRemovalModel> AccountRemovals => Set<AccountRemovalModel>();
        public DbSet<HandModel> Hands => Set<HandModel>();
        public DbSet<PlayerModel> Players => Set<PlayerModel>();
        public DbSet<GameModel> Games => Set<GameModel>();
        public DbSet<ExternalTournamentModel> ExternalTournaments => Set<ExternalTournamentModel>();
        public DbSet<ImageModel> Images => Set<ImageModel>();
        public DbSet<ImportModel> Imports => Set<ImportModel>();
        public DbSet<ChatModel> Chats => Set<ChatModel>();
        public DbSet<DialogModel> Dialogs => Set<DialogModel>();
        public DbSet<RefreshTokenModel> RefreshTokens => Set<RefreshTokenModel>();
        public DbSet<PasswordResetTokenModel> PasswordResetTokens => Set<PasswordResetTokenModel>();
        public DbSet<EmailConfirmationTokenModel> EmailConfirmationTokens => Set<EmailConfirmationTokenModel>();
        public DbSet<PlayerSessionModel> PlayerSessions => Set<PlayerSessionModel>();
        public DbSet<TelegramTokenModel> TelegramTokens => Set<TelegramTokenModel>();
        public DbSet<FcmTokenModel> FcmTokens => Set<FcmTokenModel>();
        public DbSet<PrivateMessagesModel> PrivateMessages => Set<PrivateMessagesModel>();
        public DbSet<ExceptionLogModel> ExceptionLogs => Set<ExceptionLogModel>();
        public DbSet<SecurityAuditLogModel> SecurityAuditLogs => Set<SecurityAuditLogModel>();
        public DbSet<TournamentModel> Tournaments => Set<TournamentModel>();
        public DbSet<TournamentParticipantModel> TournamentParticipants => Set<TournamentParticipantModel>();
        public DbSet<TournamentMatchModel> TournamentMatches => Set<TournamentMatchModel>();
        public DbSet<TournamentRoundModel> TournamentRounds => Set<TournamentRoundModel>();
        public DbSet<TournamentParticipationTokenModel> TournamentParticipationTokens => Set<TournamentParticipationTokenModel>();
        public DbSet<ConfirmationMessageModel> ConfirmationMessages => Set<ConfirmationMessageModel>();
        public DbSet<ConfirmationMessageGameModel> ConfirmationMessageGames => Set<ConfirmationMessageGameModel>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // UseNetTopologySuite() enables MySQL spatial types (GEOMETRY, POINT, etc.).
            //
            // Sensitive data logging (parameter values) is intentionally disabled even in debug mode.
            // It logs plaintext passwords, tokens, and emails to console/application logs.
            optionsBuilder.UseMySql(
                    ConnectionString,
                    ServerVersion.AutoDetect(ConnectionString),
                    options => options.UseNetTopologySuite())
                .EnableSensitiveDataLogging(false);

            // With IsDebug set, EF's SQL and diagnostic messages go to the supplied logger
            // factory, while parameter values stay hidden because of the setting above.
            if (IsDebug)
            {
                optionsBuilder
                    .UseLoggerFactory(_loggerFactory);
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Admins is a many-to-many link stored in a join table named ChatsAdmins with shadow
            // columns PlayersId and ChatsId; deleting a chat or a player removes its rows there.
            modelBuilder.Entity<ChatModel>()
                .HasMany(c => c.Admins)
                .WithMany(a => a.AdminChats)
                .UsingEntity<Dictionary<string, object>>("ChatsAdmins", j =>
                    j.HasOne<PlayerModel>().WithMany().HasForeignKey("PlayersId").OnDelete(DeleteBehavior.Cascade),
                            j => j.HasOne<ChatModel>().WithMany().HasForeignKey("ChatsId").OnDelete(DeleteBehavior.Cascade)
                );
            // LastMessagePlayer is a separate one-way reference to a player, kept apart from
            // Admins and PlayersChats, and players have no collection for it.
            modelBuilder.Entity<ChatModel>()
            .HasOne(ch => ch.LastMessagePlayer)
            .WithMany();

            // Membership uses an explicit join entity keyed by the pair, so a player can be in a
            // given chat at most once.
            modelBuilder.Entity<PlayersChatsModel>()
                    .HasKey(pc => new { pc.PlayersId, pc.ChatsId });

            modelBuilder.Entity<PlayersChatsModel>()
                .HasOne(pc => pc.Player)
                .WithMany(p => p.PlayersChats)
                .HasForeignKey(pc => pc.PlayersId);
            modelBuilder.Entity<PlayersChatsModel>()
                .HasOne(pc => pc.Chat)
                .WithMany(c => c.PlayersChats)
                .HasForeignKey(pc => pc.ChatsId);

            // MySQL computes IsValuable and EF does not write it. It is 1 only if both
            // confirmations are set and DiscardedById is NULL. For example, IsConfirmed1=1,
            // IsConfirmed2=1 and DiscardedById=NULL give 1, while IsConfirmed2=0 or any discarder
            // gives 0. EF reads the value back after inserts and updates.
            modelBuilder.Entity<GameModel>()
            .Property(g => g.IsValuable)
            .HasComputedColumnSql("((0 <> `IsConfirmed1`) and (0 <> `IsConfirmed2`) and (`DiscardedById` is null))");

            // Restrict stops deleting an external tournament, or a tournament in the next block,
            // while games still refer to it.
            modelBuilder.Entity<GameModel>()
            .HasOne(g => g.ExternalTournament)
            .WithMany()  // no navigation back from ExternalTournamentModel
            .HasForeignKey(g => g.ExternalTournamentId)
            .OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<GameModel>()
            .HasOne(g => g.Tournament)
            .WithMany()  // no navigation back from TournamentModel
            .HasForeignKey(g => g.TournamentId)
            .OnDelete(DeleteBehavior.Restrict);

            //Telegram
            modelBuilder.Entity<TelegramTokenModel>()
                .Property(e => e.Token)
                .HasConversion(
                    v => v.ToString(),
                    v => Guid.Parse(v)
                );

            // AdditionalInfo is serialized with default JsonSerializer options into a native json
            // column. Because a dictionary can be changed in place, the comparer compares
            // serialized text and takes snapshots as deep copies made by a JSON round trip, so
            // edits inside the dictionary are detected on SaveChanges. After loading, the values
            // are JsonElement instances, not their original CLR types.
            modelBuilder.Entity<ExceptionLogModel>(entity =>
            {
                // Store AdditionalInfo as a MySQL native JSON column.
                entity.Property(e => e.AdditionalInfo)
                    .HasColumnType("json")
                    .HasConversion(
                        v => v == null ? null : JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                        v => v == null ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(v, (JsonSerializerOptions)null))
                    .Metadata.SetValueComparer(
                        new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<Dictionary<string, object>>(
                            (c1, c2) => JsonSerializer.Serialize(c1, (JsonSerializerOptions)null) == JsonSerializer.Serialize(c2, (JsonSerializerOptions)null),
                            c => c == null ? 0 : JsonSerializer.Serialize(c, (JsonSerializerOptions)null).GetHashCode(),
                            c => c == null ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(
                                    JsonSerializer.Serialize(c, (JsonSerializerOptions)null),
                                    (JsonSerializerOptions)null)));
            });

            // The schema and the plan are stored as JSON text.
            modelBuilder.Entity<TournamentModel>(entity =>
            {
                // Schema and Plan get no value comparer, so unless TournamentSchema defines its
                // own equality, EF notices a change only when the property is given a different
                // instance, not when a loaded object is changed in place.
                entity.Property(t => t.Schema).HasConversion(
                    v => v == null ? null : JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                    v => v == null ? null : JsonSerializer.Deserialize<TournamentSchema>(v, (JsonSerializerOptions)null));
                entity.Property(t => t.Plan).HasConversion(
                    v => v == null ? null : JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                    v => v == null ? null : JsonSerializer.Deserialize<TournamentSchema>(v, (JsonSerializerOptions)null));
            });

            // A player can join a given tournament only once, and a second row for the same pair
            // is rejected by the database.
            modelBuilder.Entity<TournamentParticipantModel>()
                .HasIndex(p => new { p.TournamentId, p.PlayerId })
                .IsUnique();
            // Both participant slots are optional. Deleting a participant empties the slot and
            // leaves the match in place.
            modelBuilder.Entity<TournamentMatchModel>()
                .HasOne(m => m.Participant1)
                .WithMany()
                .HasForeignKey(m => m.Participant1Id)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<TournamentMatchModel>()
                .HasOne(m => m.Participant2)
                .WithMany()
                .HasForeignKey(m => m.Participant2Id)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            // NextMatch and LoserNextMatch link rows of the same table into a chain. Deleting a
            // target match sets the links pointing to it to null instead of deleting the earlier
            // matches.
            modelBuilder.Entity<TournamentMatchModel>()
                .HasOne(m => m.NextMatch)
                .WithMany()
                .HasForeignKey(m => m.NextMatchId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<TournamentMatchModel>()
                .HasOne(m => m.LoserNextMatch)
                .WithMany()
                .HasForeignKey(m => m.LoserNextMatchId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.SetNull);
            // Deleting the referenced record clears SubmittedById, ConfirmedById and
            // WalkoverWinnerId below, and the match row stays.
            modelBuilder.Entity<TournamentMatchModel>()
                .HasOne(m => m.SubmittedBy)
                .WithMany()
                .HasForeignKey(m => m.SubmittedById)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<TournamentMatchModel>()
                .HasOne(m => m.ConfirmedBy)
                .WithMany()
                .HasForeignKey(m => m.ConfirmedById)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<TournamentMatchModel>()
                .HasOne(m => m.WalkoverWinner)
                .WithMany()
                .HasForeignKey(m => m.WalkoverWinnerId)
                .OnDelete(DeleteBehavior.SetNull);
            // Round numbers are unique within a tournament, so adding a second round 1 to the same
            // tournament fails.
            modelBuilder.Entity<TournamentRoundModel>()
                .HasIndex(r => new { r.TournamentId, r.RoundNumber })
                .IsUnique();
            // Deleting a participant also deletes its tokens. The Restrict rules below mean a
            // player or tournament cannot be deleted while tokens still point to it, so those
            // tokens must be removed first, directly or through the participant.
            modelBuilder.Entity<TournamentParticipationTokenModel>()
                .HasOne(t => t.Participant)
                .WithMany()
                .HasForeignKey(t => t.ParticipantId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<TournamentParticipationTokenModel>()
                .HasOne(t => t.Player)
                .WithMany()
                .HasForeignKey(t => t.PlayerId)
                .OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<TournamentParticipationTokenModel>()
                .HasOne(t => t.Tournament)
                .WithMany()
                .HasForeignKey(t => t.TournamentId)
                .OnDelete(DeleteBehavior.Restrict);
            // Token values are unique across all tournaments, so a lookup by token returns at most
            // one row.
            modelBuilder.Entity<TournamentParticipationTokenModel>()
                .HasIndex(t => t.Token)
                .IsUnique();

            // The composite key lets a game appear in a given confirmation message only once.
            modelBuilder.Entity<ConfirmationMessageGameModel>()
                .HasKey(cg => new { cg.ConfirmationMessageId, cg.GameId });

            modelBuilder.Entity<ConfirmationMessageGameModel>()
                .HasOne(cg => cg.ConfirmationMessage)
                .WithMany(m => m.Games)
                .HasForeignKey(cg => cg.ConfirmationMessageId);

            // Both foreign keys are part of the key, which makes the links required. With no
            // OnDelete given, EF's default cascade removes these rows when either the message or
            // the game is deleted.
            modelBuilder.Entity<ConfirmationMessageGameModel>()
                .HasOne(cg => cg.Game)
                .WithMany()
                .HasForeignKey(cg => cg.GameId);

            // Auto-included navigations are joined into every query of the owner unless the query
            // calls IgnoreAutoIncludes. Games bring their Chat, memberships bring their Chat, and
            // hands bring their Player.
            modelBuilder.Entity<GameModel>()
            .Navigation(i => i.Chat)
            .AutoInclude();

            modelBuilder.Entity<PlayersChatsModel>()
            .Navigation(ch => ch.Chat)
            .AutoInclude();

            modelBuilder.Entity<HandModel>()
            .Navigation(r => r.Player)
            .AutoInclude();

        }
    }
}

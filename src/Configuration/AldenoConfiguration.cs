using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Types;

namespace ALDENO.Configuration
{
    /// <summary>
    /// ALDENO specific configuration options
    /// </summary>
    public class AldenoConfiguration
    {
        /// <summary>
        /// Default rating type which will be used on start.
        /// </summary>
        /// <remarks>Can be overriden in chat settings</remarks>
        public HandType DefaultRatingType { get; init; }

        /// <summary>
        /// If <see langword="true"/>, league will be started normally right after third time zero result confirmed (first zero result was annonced).
        /// This option can only be used if league was created with default days of week and single game per day options
        /// </summary>
        /// <remarks>Mostly usefull when testing</remarks>
        public bool AllowStartWithoutConfirmation { get; init; }

        /// <summary>
        /// Divides winner points calculation - the less, the more winner will be rewarded
        /// </summary>
        /// <remarks>Default is 2</remarks>
        public int WinsDivider { get; init; } = 2;

        /// <summary>
        /// Default player rating at start or after manual soft reset
        /// </summary>
        public int StartRatingElo { get; init; } = 1000;

        /// <summary>
        /// Days count which till <seealso cref="InactiveQualificationWarningDays"/> defines a warning period before removing points for inactive player.
        /// <seealso cref="InactiveQualificationDays"/> itself should not be the days when rating points or qualification are taken
        /// </summary>
        public int InactiveQualificationDays { get; init; } = 178;
        /// <summary>
        /// The day after which no games with subsequent players taken into account for points or qualification
        /// </summary>
        public int InactiveQualificationWarningDays { get; init; } = 148;
        /// <summary>
        /// Points for subsequent inactive game
        /// </summary>
        public int InactiveQualificationPoints { get; init; } = 6;

        /// <summary>
        /// Leaderboard default interval in chats
        /// </summary>
        /// <remarks>Default is <see cref="TopInterval.Monthly"/></remarks>
        public TopInterval TopIntervalInChat { get; init; } = TopInterval.Monthly;

        /// <summary>
        /// Leaderboard default players count returned in chats
        /// </summary>
        /// <remarks>Default is 20</remarks>
        public int TopLimitInChat { get; init; } = 20;

        /// <summary>
        /// Leaderboard maximum players count returned in personal messages
        /// </summary>
        /// <remarks>Default is 100</remarks>
        public int TopLimitInPM { get; init; } = 100;

        /// <summary>
        /// Maximal allowed items in "Top chats" command response
        /// </summary>
        /// <remarks>Should be small number. Default is 7</remarks>
        public int TopLimitChats { get; init; } = 7;

        /// <summary>
        /// Base url for web-app links in API endpoints.
        /// </summary>
        /// <remarks>Can be overriden in Chat settings. Default is "https://webapp.example"</remarks>
        public string WebAppUrl { get; init; } = "https://webapp.example";

        /// <summary>
        /// Time given to confirm a game result
        /// </summary>
        /// <remarks>Default is 3 days</remarks>
        public TimeSpan ConfirmTimeout { get; init; } = TimeSpan.FromDays(3);

        /// <summary>
        /// Interval between reminders about unconfirmed results
        /// </summary>
        /// <remarks>Default is 20 hours</remarks>
        public TimeSpan ConfirmReminderInterval { get; init; } = TimeSpan.FromHours(20);

        /// <summary>
        /// Time window for tournament import
        /// </summary>
        /// <remarks>Default is 14 days</remarks>
        public TimeSpan TournamentImportTimeout { get; init; } = TimeSpan.FromDays(14);

        /// <summary>
        /// Interval between chat updates
        /// </summary>
        /// <remarks>Default is 1 day</remarks>
        public TimeSpan ChatUpdateInterval { get; init; } = TimeSpan.FromDays(1);

        /// <summary>
        /// Qualification timeout
        /// </summary>
        /// <remarks>Default is 30 days</remarks>
        public TimeSpan QualificationTimeout { get; init; } = TimeSpan.FromDays(30);

        /// <summary>
        /// Rating 400 timeout
        /// </summary>
        /// <remarks>Default is 15 days</remarks>
        public TimeSpan Rating400Timeout { get; init; } = TimeSpan.FromDays(15);

        /// <summary>
        /// Daily score limit
        /// </summary>
        /// <remarks>Default is 100</remarks>
        public decimal DailyScoreLimit { get; init; } = 100m;

        /// <summary>
        /// Minimal chat member count
        /// </summary>
        /// <remarks>Default is 20</remarks>
        public int MinimalChatMemberCount { get; init; } = 20;

        /// <summary>
        /// Days during which a result can be reverted
        /// </summary>
        /// <remarks>Default is 1</remarks>
        public int RevertTimeoutDays { get; init; } = 1;

        /// <summary>
        /// Maximal allowed score
        /// </summary>
        /// <remarks>Default is 30</remarks>
        public int MaxAllowedScore { get; init; } = 30;

        /// <summary>
        /// Super administrator user id
        /// </summary>
        public long SuperAdmin { get; init; } = 123456789L;

        /// <summary>
        /// Language code of the super administrator
        /// </summary>
        public string SuperAdminLanguageCode { get; init; } = "ru";

        /// <summary>
        /// Maximal games count per message
        /// </summary>
        /// <remarks>Default is 20</remarks>
        public int MaxGamesPerMessage { get; init; } = 20;

        /// <summary>
        /// Dialog timeout
        /// </summary>
        /// <remarks>Default is 5</remarks>
        public int DialogTimeout { get; init; } = 5;

        /// <summary>
        /// Geo search precision in meters
        /// </summary>
        /// <remarks>Default is 500</remarks>
        public int GeoSearchPrecisionInMeters { get; init; } = 500;

        /// <summary>
        /// Interval between avatar updates
        /// </summary>
        /// <remarks>Default is 15 days</remarks>
        public TimeSpan AvatarUpdateInterval { get; set; } = TimeSpan.FromDays(15);

        /// <summary>
        /// Path where avatars are stored
        /// </summary>
        public string AvatarsPath { get; init; } = "Images/Avatars";

        /// <summary>
        /// Maximal avatar size
        /// </summary>
        /// <remarks>Default is 256</remarks>
        public int AvatarMaxSize { get; init; } = 256;

        /// <summary>
        /// Whether ephemeral messages are enabled
        /// </summary>
        /// <remarks>Default is <see langword="true"/></remarks>
        public bool EphemeralEnabled { get; init; } = true;

        /// <summary>
        /// Players difference
        /// </summary>
        public static int RttfPlayersDifference { get; set; } = 100;

        /// <summary>
        /// Elo qualification points
        /// </summary>
        public static short EloQualificationPoints { get; set; } = 10;

        /// <summary>
        /// Elo qualification coefficient
        /// </summary>
        public static int EloQualificationCoefficient { get; set; } = 170;

        /// <summary>
        /// Default language code
        /// </summary>
        public static string LanguageCode { get; set; } = "en";

        /// <summary>
        /// Maximal message length
        /// </summary>
        public static int MaxMessageLength { get; set; } = 4096;

        /// <summary>
        /// Page size
        /// </summary>
        public static int PageSize { get; set; } = 10;
    }
}

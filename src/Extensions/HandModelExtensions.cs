using System.Globalization;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;

namespace ALDENO.Extensions;

/// <summary>
/// Qualification, names and links of a hand.
/// </summary>
public static class HandModelExtensions
{
    /// <summary>
    /// The hand has not yet reached the qualification points, and was never rated.
    /// </summary>
    public static bool IsNotQualified(this HandModel hand) =>
        !hand.IsRated && hand.QualificationPoints < AldenoConfiguration.EloQualificationPoints;

    public static string ToHistoryLink(this HandModel hand, string botName) =>
        LinkHelper.HistoryLink(botName, hand.PlayerId, hand.Player?.GetDisplayName() ?? hand.Name);

    /// <summary>
    /// A mention of the hand's player; a mention reads the same in any forum topic.
    /// </summary>
    public static string ToUserLink(this HandModel hand, int? topicId = null) =>
        hand.Player?.ToUserLink() ?? hand.Name;

    /// <summary>
    /// The display name isolated from the text around it, so a right-to-left name keeps its place.
    /// </summary>
    public static string GetDisplayNameRTL(this HandModel hand) =>
        $"\u2068{hand.Player?.GetDisplayName() ?? hand.Name}\u2069";

    public static CultureInfo GetCultureInfo(this HandModel hand, string? chatLanguage = null) =>
        CultureInfoHelper.GetCultureInfo(hand, chatLanguage);
}

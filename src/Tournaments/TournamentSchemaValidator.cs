namespace ALDENO.Tournaments;

/// <summary>
/// A schema as the validator left it, and the fields it had to correct.
/// </summary>
public sealed record SchemaValidation(TournamentSchema Schema, IReadOnlyList<string> Corrections)
{
    public bool IsChanged => Corrections.Count > 0;
}

/// <summary>
/// The one place that turns an entered schema into one the schedulers and estimates can use.
/// </summary>
public static class TournamentSchemaValidator
{
    private const byte MinSets = 1;
    private const byte MaxSets = 5;

    /// <summary>
    /// Corrects the schema for <paramref name="participantCount"/> players: an unknown format
    /// becomes the suggested one, set counts are held to 1..5, a group format gets a valid split
    /// (GroupBy "count" or "size") and fields of a stage the format lacks are cleared.
    /// </summary>
    /// <param name="forStart">The schema is played now by exactly these players: the group count,
    /// the group size and Advance are also fitted to them (every group at least two players, at
    /// least one player of each group out). Without it the count may still change, so only
    /// impossible values are corrected.</param>
    /// <param name="isPlan">The schema is stored as a plan: ForN records the participant count.</param>
    public static SchemaValidation Validate(TournamentSchema schema, int participantCount, bool forStart, bool isPlan)
    {
        var corrections = new List<string>();
        int n = Math.Max(2, participantCount);
        var s = schema;

        string? type = TournamentFormatCatalog.Normalize(s.Type);
        if (type is null)
        {
            type = SchemaCalculator.SuggestFormat(n);
            corrections.Add(nameof(TournamentSchema.Type));
        }
        s = s with { Type = type };
        FormatFlags flags = TournamentFormatCatalog.GetFlags(type)!.Value;

        s = s with
        {
            Sets = ClampSets(s.Sets, nameof(TournamentSchema.Sets), corrections),
            SetsGroups = ClampSets(s.SetsGroups, nameof(TournamentSchema.SetsGroups), corrections),
            SetsBracket = ClampSets(s.SetsBracket, nameof(TournamentSchema.SetsBracket), corrections),
        };

        s = flags.Groups
            ? ValidateGroups(s, flags, n, forStart, corrections)
            : ClearGroups(s, corrections);

        if (isPlan && s.ForN != participantCount)
            s = s with { ForN = participantCount };

        return new SchemaValidation(s, corrections);
    }

    private static TournamentSchema ValidateGroups(TournamentSchema s, FormatFlags flags, int n, bool forStart, List<string> corrections)
    {
        bool byCount = string.Equals(s.GroupBy, SchemaGeometry.ByCount, StringComparison.OrdinalIgnoreCase);
        bool bySize = string.Equals(s.GroupBy, SchemaGeometry.BySize, StringComparison.OrdinalIgnoreCase);
        if (!byCount && !bySize)
        {
            byCount = s.GroupCount > 0 && !(s.GroupSize > 0);
            corrections.Add(nameof(TournamentSchema.GroupBy));
        }

        int? count = null, size = null;
        if (byCount)
        {
            count = Math.Max(1, s.GroupCount ?? 0);
            if (forStart)
                count = Math.Clamp(count.Value, 1, Math.Max(1, n / 2));
            if (count != s.GroupCount)
                corrections.Add(nameof(TournamentSchema.GroupCount));
        }
        else
        {
            size = s.GroupSize is > 0 ? Math.Max(2, s.GroupSize.Value) : SchemaGeometry.DefaultGroupSize;
            if (forStart)
                size = Math.Clamp(size.Value, 2, n);
            if (size != s.GroupSize)
                corrections.Add(nameof(TournamentSchema.GroupSize));
        }

        byte advance = Math.Max((byte)1, s.Advance);
        if (forStart && !s.AdvanceAll)
        {
            int smallest = SchemaGeometry.GroupSplit(n, byCount ? SchemaGeometry.ByCount : SchemaGeometry.BySize, count, size).Min();
            advance = (byte)Math.Clamp(advance, 1, Math.Max(1, smallest - 1));
        }
        if (advance != s.Advance)
            corrections.Add(nameof(TournamentSchema.Advance));

        bool carry = s.Carry && flags.FinalRr;
        if (carry != s.Carry)
            corrections.Add(nameof(TournamentSchema.Carry));

        return s with
        {
            GroupBy = byCount ? SchemaGeometry.ByCount : SchemaGeometry.BySize,
            GroupCount = count,
            GroupSize = size,
            Advance = advance,
            Carry = carry,
        };
    }

    private static TournamentSchema ClearGroups(TournamentSchema s, List<string> corrections)
    {
        if (s.GroupBy is null && s.GroupCount is null && s.GroupSize is null && !s.AdvanceAll && !s.Carry)
            return s;
        corrections.Add(nameof(TournamentSchema.GroupBy));
        return s with { GroupBy = null, GroupCount = null, GroupSize = null, AdvanceAll = false, Carry = false };
    }

    private static byte ClampSets(byte sets, string field, List<string> corrections)
    {
        byte clamped = Math.Clamp(sets, MinSets, MaxSets);
        if (clamped != sets)
            corrections.Add(field);
        return clamped;
    }
}

/*
 * Estimates match counts, durations, table needs and per-player match ranges for a tournament
 * schema with n participants. Estimate reads the format flags and builds a list of Stage records:
 * group stages with a final round robin, two finals or a playoff, a bracket on its own, or a one-
 * or two-circle round robin. Aggregate turns these stages into totals, a recommended table count,
 * an average wait and warnings. Each stage lasts the longer of its table-limited time and its
 * sequential rounds, and consecutive stages are separated by 8 minutes. SchemaSummary repeats the
 * flag lookup and group split to describe the schema as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALDENO.Types;

namespace ALDENO.Tournaments;

public static class SchemaCalculator
{
    /// <summary>Число матчей и раундов сетки и пределы матчей на участника.</summary>
    private readonly record struct BracketResult(int Matches, int Rounds, int PpMin, int PpMax);

    /// <summary>
    /// Bracket size for m players. With m = 6, rounds = ceil(log2 6) = 3.
    /// </summary>
    private static BracketResult BracketStats(int m, PlacementMode placement)
    {
        // Fewer than two players form no bracket, so every count is zero.
        if (m < 2) return new BracketResult(0, 0, 0, 0);
        int rounds = (int)Math.Ceiling(Math.Log2(m));
        // For m = 6, Third gives 5 + 1 = 6 matches and None gives 5. All gives 3 * (6 / 2) = 9
        // matches, and every player plays all 3 rounds.
        return placement switch
        {
            PlacementMode.Third => new BracketResult(m - 1 + (m >= 4 ? 1 : 0), rounds, 1, rounds),
            PlacementMode.All => new BracketResult(rounds * (m / 2), rounds, rounds, rounds),
            _ => new BracketResult(m - 1, rounds, 1, rounds),
        };
    }

    /// <summary>
    /// Minutes a stage takes on the given number of tables. It can run no faster than its rounds
    /// played one after another.
    /// </summary>
    private static int StageDuration(SchemaCalculator.Stage s, int tables)
    {
        // Tables beyond the stage's parallel limit give no gain, and at least one table is
        // assumed.
        int usable = Math.Max(1, Math.Min(tables, s.Parallel));
        int td = SchemaGeometry.MatchMinutes(s.Sets);
        // With 28 matches of 20 minutes on 4 tables, the spread gives 140. Seven rounds give 7 *
        // 20 = 140, so the result is 140.
        return Math.Max((int)Math.Ceiling(s.Matches * (double)td / usable), s.Rounds * td);
    }

    private static int StageTables(SchemaCalculator.Stage s)
    {
        // Average matches per round, for example 28 matches over 7 rounds is 4, capped by the
        // stage's parallel limit.
        int perRound = s.Rounds > 0 ? (int)Math.Ceiling(s.Matches / (double)s.Rounds) : s.Parallel;
        return Math.Max(1, Math.Min(s.Parallel, perRound));
    }

    /// <summary>Полная оценка для данных участников, числа столов и сохранённой схемы.</summary>
    public static SchemaEstimate Estimate(int n, int tablesCount, int targetDurationMinutes, TournamentSchema schema)
        => Estimate(n, tablesCount, targetDurationMinutes, schema, null);

    public static SchemaEstimate Estimate(int n, int tablesCount, int targetDurationMinutes, TournamentSchema schema, DateTime? startTime)
    {
        // Fewer than two participants are treated as two. A target of zero or less falls back to
        // 180 minutes.
        if (n < 2) n = 2;
        int target = targetDurationMinutes > 0 ? targetDurationMinutes : 180;
        // An unknown or missing type falls back to the round-robin flags.
        FormatFlags flags = TournamentFormatCatalog.GetFlags(schema.Type ?? TournamentFormatCatalog.RoundRobin)
            ?? TournamentFormatCatalog.GetFlags(TournamentFormatCatalog.RoundRobin)!.Value;

        var stages = new List<Stage>();
        int ppMin, ppMax;
        // Group formats take precedence over the bracket flag.
        if (flags.Groups)
        {
            BuildGroupStages(n, schema, flags, stages, out ppMin, out ppMax);
        }
        else if (flags.Bracket)
        {
            var b = BracketStats(n, schema.Placement);
            stages.Add(new Stage { Key = "bracket", Label = "Сетка", Matches = b.Matches, Sets = schema.Sets, Rounds = b.Rounds, Parallel = Math.Max(1, n / 2) });
            ppMin = b.PpMin; ppMax = b.PpMax;
        }
        else
        {
            // Rr is the number of circles, at least one. Every player meets every other player k
            // times.
            int k = Math.Max(1, flags.Rr);
            stages.Add(new Stage { Key = "rr", Label = k == 2 ? "Два круга" : "Круговой", Matches = SchemaGeometry.C2(n) * k, Sets = schema.Sets, Rounds = SchemaGeometry.RrRounds(n) * k, Parallel = Math.Max(1, n / 2) });
            // In a round robin everyone plays the same count, for example (6 - 1) * 2 = 10 matches
            // over two circles.
            ppMin = (n - 1) * k; ppMax = (n - 1) * k;
        }

        return Aggregate(n, tablesCount, target, schema, flags, stages, ppMin, ppMax, startTime);
    }

    private static void BuildGroupStages(
        int n, TournamentSchema schema, FormatFlags flags, List<Stage> stages,
        out int ppMin, out int ppMax)
    {
        // Group sizes are computed once here. BuildWarnings and SchemaSummary call GroupSplit
        // again with the same arguments.
        int[] sizes = SchemaGeometry.GroupSplit(n, schema.GroupBy, schema.GroupCount, schema.GroupSize);
        int gmin = sizes.Min();
        int gmax = sizes.Max();
        int groupMatches = sizes.Sum(SchemaGeometry.C2);
        // Each group can run size/2 matches at once. For example [4,4,3] allows 2 + 2 + 1 = 5.
        int groupParallel = sizes.Sum(s => s / 2);

        stages.Add(new Stage { Key = "groups", Label = "Группы", Matches = groupMatches, Sets = schema.SetsGroups, Rounds = SchemaGeometry.RrRounds(gmax), Parallel = Math.Max(1, groupParallel) });
        ppMin = gmin - 1;
        ppMax = gmax - 1;

        // Advance is kept between 1 and the smallest group size minus one, so at least one player
        // per group stays behind unless AdvanceAll is set.
        int cap = Math.Clamp((int)schema.Advance, 1, Math.Max(1, gmin - 1));
        // Per-group advancers: A is their total and P is the largest group's share. For [4,4] with
        // cap 2, A = 4 and P = 2.
        int[] adv = sizes.Select(s => schema.AdvanceAll ? s : Math.Min(s, cap)).ToArray();
        int A = adv.Sum();
        int P = adv.Max();

        if (flags.FinalRr)
        {
            // With Carry, matches already played between advancers from the same group are not
            // replayed in the final circle.
            int carriedMatches = schema.Carry ? adv.Sum(SchemaGeometry.C2) : 0;
            int finalMatches = Math.Max(0, SchemaGeometry.C2(A) - carriedMatches);
            // Carry also removes the P - 1 rounds those carried pairings used.
            int finalRounds = Math.Max(0, SchemaGeometry.RrRounds(A) - (schema.Carry ? P - 1 : 0));
            if (finalMatches > 0)
                stages.Add(new Stage { Key = "final", Label = "Финальный круг", Matches = finalMatches, Sets = schema.SetsBracket, Rounds = finalRounds, Parallel = Math.Max(1, A / 2) });
            // Advancers who play the final circle gain A - 1 matches, minus the P - 1 carried
            // ones.
            ppMax += A - 1 - (schema.Carry ? P - 1 : 0);
        }
        else if (flags.Two)
        {
            // Players who do not advance (B = n - A) play a second bracket without placement. The
            // advancers play a bracket with a third-place match.
            int B = n - A;
            var first = BracketStats(A, PlacementMode.Third);
            var second = BracketStats(B, PlacementMode.None);
            int matches = first.Matches + second.Matches;
            if (matches > 0)
                stages.Add(new Stage { Key = "bracket", Label = "Два финала", Matches = matches, Sets = schema.SetsBracket, Rounds = Math.Max(first.Rounds, second.Rounds), Parallel = Math.Max(1, n / 2) });
            // The lower bound rises by one only when the second bracket actually has a match.
            if (B >= 2) ppMin += 1;
            ppMax += first.PpMax;
        }
        else
        {
            // Playoff among the advancers, using the schema's placement mode.
            var bs = BracketStats(A, schema.Placement);
            if (bs.Matches > 0)
                stages.Add(new Stage { Key = "bracket", Label = "Плей-офф", Matches = bs.Matches, Sets = schema.SetsBracket, Rounds = bs.Rounds, Parallel = Math.Max(1, A / 2) });
            ppMax += bs.PpMax;
        }
    }

    private static SchemaEstimate Aggregate(
        int n, int tablesCount, int target, TournamentSchema schema, FormatFlags flags,
        List<Stage> stages, int ppMin, int ppMax, DateTime? startTime)
    {
        // Table count used for durations is limited to 1..40. Zero or negative means one table.
        int T = Math.Clamp(tablesCount <= 0 ? 1 : tablesCount, 1, 40);
        // The most tables any stage can occupy. More tables than this never shorten the event.
        int capMax = stages.Count > 0 ? Math.Max(1, stages.Max(s => StageTables(s))) : 1;

        // Sum of stage durations plus 8 minutes between each pair of consecutive stages.
        int totalFor(int tables) => stages.Sum(s => StageDuration(s, tables)) + Math.Max(0, stages.Count - 1) * 8;

        int? recommended;
        if (flags.Async)
        {
            // Async formats get no table recommendation.
            recommended = null;
        }
        else
        {
            int best = capMax;
            bool have = false;
            // Looks for the fewest tables that meet the target. If none do, capMax is used. Tables
            // that meet it are raised to one for every four players, up to capMax.
            for (int t = 1; t <= capMax; t++)
            {
                int total = totalFor(t);
                if (total <= target) { best = t; have = true; break; }
            }
            // If 2 tables meet the target for n = 10, the result is max(2, ceil(2.5)) = 3, clamped
            // to capMax.
            recommended = have ? Math.Clamp(Math.Max(best, (int)Math.Ceiling(n / 4.0)), 1, capMax) : Math.Clamp(best, 1, capMax);
        }

        int matchCount = stages.Sum(s => s.Matches);
        int totalMin = totalFor(T);
        int totalForAvg = stages.Sum(s => s.Matches * SchemaGeometry.MatchMinutes(s.Sets));
        // Match length averaged over all matches, weighted by each stage's match count.
        int busy = (int)Math.Round(totalForAvg / (double)Math.Max(1, matchCount), MidpointRounding.AwayFromZero);
        double meanSlots = Math.Max(1, (ppMin + ppMax) / 2.0);
        // Event time is shared across a player's average number of matches, and their own play
        // time is subtracted. For 120 minutes, 4 matches on average and busy = 20, the wait is 10.
        int wait = Math.Max(0, (int)Math.Round(totalMin / meanSlots - busy, MidpointRounding.AwayFromZero));
        // Finish time is null when no start time is given.
        DateTime? finishTime = startTime?.AddMinutes(totalMin);

        // Per-stage output is computed at the chosen table count T, not at the recommendation.
        var stageList = stages.Select(s => new StageEstimate
        {
            Key = s.Key, Label = s.Label, Note = s.Note, Matches = s.Matches, Sets = s.Sets, Rounds = s.Rounds,
            TablesUsed = Math.Max(1, Math.Min(T, StageTables(s))),
            DurationMinutes = StageDuration(s, T),
        }).ToList();

        var warnings = BuildWarnings(n, schema, flags, stages, totalMin, capMax, T, ppMin);

        return new SchemaEstimate
        {
            MatchCount = matchCount,
            TotalDurationMinutes = totalMin,
            AverageWaitMinutes = wait,
            RecommendedTablesCount = recommended,
            PerPlayerMin = ppMin,
            PerPlayerMax = ppMax,
            FinishTime = finishTime,
            CapMaxTables = capMax,
            Stages = stageList,
            Warnings = warnings,
            SchemaSummary = SchemaSummary(schema, n),
        };
    }

    private static List<CalcWarning> BuildWarnings(
        int n, TournamentSchema schema, FormatFlags flags, List<Stage> stages,
        int totalMin, int capMax, int T, int ppMin)
    {
        var w = new List<CalcWarning>();
        if (flags.Async)
            w.Add(new CalcWarning("info", "league_no_tables", "Лига: столы не нужны, показан только объём."));
        if (T > capMax)
            w.Add(new CalcWarning("warn", "tables_over_cap", $"Одновременно можно занять только {capMax} столов."));
        if (totalMin > 300)
            w.Add(new CalcWarning("warn", "over_five_hours", "Турнир дольше 5 часов."));
        // Only standalone brackets with no placement matches and at least eight players trigger
        // this warning.
        if (flags.Bracket && !flags.Groups && schema.Placement == PlacementMode.None && n >= 8)
            w.Add(new CalcWarning("warn", "half_out_after_one", "Половина участников выбывает после одного матча."));
        if (flags.Groups)
        {
            int[] sizes = SchemaGeometry.GroupSplit(n, schema.GroupBy, schema.GroupCount, schema.GroupSize);
            if (sizes.Length > 0 && sizes.Max() >= 7)
                w.Add(new CalcWarning("warn", "big_groups", "Группы по 7+ затягивают турнир."));
            if (sizes.Distinct().Count() > 1)
                w.Add(new CalcWarning("info", "uneven_groups", "Разное число матчей на первом этапе."));
        }
        // Uses the lower per-player bound, so it fires when some player may leave after one match
        // or fewer.
        if (ppMin <= 1 && n >= 6)
            w.Add(new CalcWarning("info", "few_matches_for_some", $"Кто-то сыграет всего {ppMin} матч(ей)."));
        return w;
    }

    public static string SchemaSummary(TournamentSchema schema, int n)
    {
        FormatFlags flags = TournamentFormatCatalog.GetFlags(schema.Type ?? TournamentFormatCatalog.RoundRobin)
            ?? TournamentFormatCatalog.GetFlags(TournamentFormatCatalog.RoundRobin)!.Value;
        var parts = new List<string>();
        // Below four participants the group part of the summary is left out, even though Estimate
        // still builds group stages.
        if (flags.Groups && n >= 4)
        {
            int[] sizes = SchemaGeometry.GroupSplit(n, schema.GroupBy, schema.GroupCount, schema.GroupSize);
            // Distinct sizes in descending order, so [4,4,3] gives "4/3".
            string sizesStr = string.Join("/", sizes.Distinct().OrderByDescending(x => x));
            parts.Add($"{sizes.Length} групп по {sizesStr}");
            if (schema.AdvanceAll)
                parts.Add("выходят все");
            else
            {
                // Same clamp as BuildGroupStages, so the text matches the estimate.
                int cap = Math.Clamp((int)schema.Advance, 1, Math.Max(1, sizes.Min() - 1));
                parts.Add($"выходят по {cap}");
            }
        }
        // Two-final formats get no placement wording.
        if (flags.Bracket && !flags.Two)
        {
            parts.Add(schema.Placement switch
            {
                PlacementMode.None => "на выбывание",
                PlacementMode.Third => "с матчем за 3-е место",
                _ => "доигровки за все места",
            });
        }
        // Group formats show group and bracket set counts. Other formats show the single set
        // count.
        parts.Add(flags.Groups ? $"сеты {schema.SetsGroups}/{schema.SetsBracket}" : $"до {schema.Sets} побед");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// More than ten participants suggest groups plus bracket, otherwise a round robin.
    /// </summary>
    public static string SuggestFormat(int n) => n > 10 ? TournamentFormatCatalog.GroupsBracket : TournamentFormatCatalog.RoundRobin;

    public static TournamentSchema DefaultSchemaFor(TournamentType type, int setsInMatch)
    {
        // Set count is limited to 1..5 and used for every stage.
        byte sets = (byte)Math.Clamp(setsInMatch, 1, 5);
        // Single elimination defaults to no placement matches. Every other type gets a third-place
        // match.
        return new TournamentSchema
        {
            Type = TournamentFormatCatalog.FromTournamentType(type),
            Sets = sets,
            SetsGroups = sets,
            SetsBracket = sets,
            Placement = type == TournamentType.SingleElimination ? PlacementMode.None : PlacementMode.Third,
        };
    }

    /// <summary>
    /// Mutable working form of a stage used during the calculation. Parallel is the most matches it
    /// can host at once.
    /// </summary>
    private sealed class Stage
    {
        public string Key = "";
        public string Label = "";
        public string? Note;
        public int Matches;
        public int Sets;
        public int Rounds;
        public int Parallel = 1;
    }
}

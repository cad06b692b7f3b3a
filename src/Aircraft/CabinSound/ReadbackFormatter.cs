using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>Tracks the shown checklist card and the rows already dipped, and
/// builds the commands that keep the display in step.</summary>
public sealed class ReadbackFormatter
{
    private const string ExternalSafetyStartCheck = "normal-external-safety-originating-start-check";
    private const string ShutdownCheck = "normal-shutdown-check";

    /// <summary>Part index sent with the reading bonus command.</summary>
    public const int ReadingPartIndex = 8;

    /// <summary>Row whose dip triggers the one-time resend of the rows.</summary>
    public const int FinalPartIndex = 28;

    /// <summary>
    /// Keys are catalog uuid, pB(), then row number.
    /// </summary>
    private readonly HashSet<string> dippedRows = [];
    private readonly HashSet<string> completedChecklists = [];
    private readonly HashSet<string> trackedChecklists = [];
    /// <summary>
    /// Keys are checklist id, IS(), then item index, mapped to the time the item's rows may dip.
    /// </summary>
    private readonly Dictionary<string, System.TimeSpan> rowDeadlines = [];
    private bool readingBonusSent;
    private bool finalPartSent;
    private bool fireTestWasRunning;
    /// <summary>
    /// Null when no resend is pending. Zero means the resend is due on the next check.
    /// </summary>
    private System.TimeSpan? resendAt;
    private string? readingChecklistId;

    /// <summary>A checklist's catalog uuid, its item rows, and the rows that
    /// each of its items covers.</summary>
    public sealed record ChecklistDefinition(string Uuid,
        int[] ItemRows,
        int[][] Rows);
    private static readonly int[] NoRows = [];

    private static int[] Row(params int[] rows) => rows;

#pragma warning disable format
    /// <summary>
    /// Rows is indexed by item index and may be shorter than the item count. An empty Row() means
    /// that item dips nothing of its own. ItemRows can list rows that no item maps to, and these
    /// dip only through the range rule or on completion.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ChecklistDefinition> ChecklistDefinitions = new Dictionary<string, ChecklistDefinition>
    {
        [StringTable.kl()] = new
        (
            Uuid: StringTable.pb(),
            ItemRows: Row(11, 12, 13, 14, 16, 17, 18, 19, 20, 21, 23, 24, 25, 26,
                27, 28, 30, 31, 32, 34, 35, 36, 37),
            Rows:
            [
                Row(11),
                Row(12),
                Row(13),
                Row(14),
                Row(16),
                Row(17),
                Row(18),
                Row(19),
                Row(20),
                Row(21),
                Row(23),
                Row(24),
                Row(25),
                Row(26),
                Row(27),
                Row(28),
                Row(30),
                Row(31),
                Row(32),
                Row(34),
                Row(35),
                Row(36),
                Row(37)
            ]
        ),
        [StringTable.Lh()] = new
        (
            Uuid: StringTable.pb(),
            ItemRows: Row(40, 41, 42, 43, 44, 45, 47, 48, 49, 50, 51, 52, 54, 55,
                56, 57, 58, 59, 61, 62, 63, 64, 65, 66, 68, 69, 70, 71, 72, 73,
                75, 76, 77, 78, 79, 80),
            Rows:
            [
                Row(40),
                Row(41),
                Row(42),
                Row(43),
                Row(44),
                Row(45),
                Row(47),
                Row(48),
                Row(49),
                Row(50),
                Row(51),
                Row(52),
                Row(54),
                Row(55),
                Row(56),
                Row(57),
                Row(58),
                Row(59),
                Row(61),
                Row(62),
                Row(63),
                Row(64),
                Row(65),
                Row(66),
                Row(68),
                Row(69),
                Row(70),
                Row(71),
                Row(72),
                Row(73),
                Row(75),
                Row(76),
                Row(77),
                Row(78),
                Row(79)
            ]
        ),
        [StringTable.jh()] = new
        (
            Uuid: StringTable.pb(),
            ItemRows: Row(83, 84, 85, 86, 88, 89, 90, 91, 92, 93, 95, 96, 97, 98),
            Rows:
            [
                Row(83),
                Row(84),
                Row(85),
                Row(88),
                Row(89),
                Row(90),
                Row(91),
                Row(92),
                Row(93),
                Row(95),
                Row(96),
                Row(97),
                Row(98)
            ]
        ),
        [StringTable.Iv()] = new
        (
            Uuid: StringTable.pc(),
            ItemRows: Row(0, 1, 2, 3, 4, 5, 7, 8, 9),
            Rows:
            [
                Row(0),
                Row(1),
                Row(2),
                Row(3),
                Row(4),
                Row(5),
                Row(7),
                Row(8),
                Row(9)
            ]
        ),
        [StringTable.ke()] = new
        (
            Uuid: StringTable.pD(),
            ItemRows: Row(0, 1, 2, 3, 4, 5, 7),
            Rows:
            [
                Row(0),
                Row(1),
                Row(2),
                Row(3),
                Row(4),
                Row(5),
                Row(7)
            ]
        ),
        [StringTable.LoadString81()] = new
        (
            Uuid: StringTable.pd(),
            ItemRows: Row(0, 1, 2, 3, 4, 5, 7),
            Rows:
            [
                Row(0),
                Row(1),
                Row(2),
                Row(3),
                Row(4),
                Row(5),
                Row(7)
            ]
        ),
        [StringTable.Md()] = new
        (
            Uuid: StringTable.pE(),
            ItemRows: Row(0, 1, 2, 3, 4),
            Rows:
            [
                Row(0),
                Row(1),
                Row(),
                Row(2),
                Row(3),
                Row(4)
            ]
        ),
        [StringTable.LoadString375()] = new
        (
            Uuid: StringTable.pe(),
            ItemRows: Row(0, 1, 2, 3, 5),
            Rows:
            [
                Row(0),
                Row(1),
                Row(2),
                Row(3),
                Row(5)
            ]
        ),
        [StringTable.LoadString370()] = new
        (
            Uuid: StringTable.Pt(),
            ItemRows: Row(0, 1, 2),
            Rows:
            [
                Row(0),
                Row(1),
                Row()
            ]
        ),
        [StringTable.LoadString376()] = new
        (
            Uuid: StringTable.pF(),
            ItemRows: Row(0, 1, 2, 3, 4, 5, 7, 8, 9, 10, 12, 13),
            Rows:
            [
                Row(0),
                Row(1),
                Row(2),
                Row(3),
                Row(4),
                Row(5),
                Row(7),
                Row(8),
                Row(9),
                Row(10),
                Row(12),
                Row(13)
            ]
        ),
        [StringTable.IN()] = new
        (
            Uuid: StringTable.pf(),
            ItemRows: Row(0, 1, 2, 3, 4, 5, 6, 7, 8, 9),
            Rows:
            [
                Row(1),
                Row(2),
                Row(3),
                Row(4),
                Row(5, 6),
                Row(7),
                Row(8),
                Row(9)
            ]
        ),
        [StringTable.Mu()] = new
        (
            Uuid: StringTable.pG(),
            ItemRows: Row(0, 1, 2, 3),
            Rows:
            [
                Row(0),
                Row(1),
                Row(2),
                Row(3)
            ]
        ),
        [StringTable.IV()] = new
        (
            Uuid: StringTable.pg(),
            ItemRows: Row(1, 2, 3, 5, 7, 8, 9, 10, 11, 12),
            Rows:
            [
                Row(1),
                Row(2),
                Row(3),
                Row(5),
                Row(7),
                Row(8),
                Row(9),
                Row(10),
                Row(11, 12)
            ]
        ),
        [StringTable.Mz()] = new
        (
            Uuid: StringTable.pg(),
            ItemRows: Row(15, 16, 17, 18, 19, 20, 22, 23, 24, 25, 27, 29, 30, 31),
            Rows:
            [
                Row(15),
                Row(16),
                Row(17),
                Row(18),
                Row(19),
                Row(20),
                Row(22),
                Row(23),
                Row(24, 25),
                Row(27),
                Row(29),
                Row(30),
                Row(31)
            ]
        ),
    };
#pragma warning restore format

    /// <summary>Rows dipped once, when a checklist listed in ReadingBonusCodes
    /// is first read.</summary>
    public static readonly int[] ReadingBonusItems = [0, 3, 5, 7];

    /// <summary>Checklists that trigger the ReadingBonusItems dip, with the code
    /// sent alongside.</summary>
    public static readonly IReadOnlyDictionary<string, int> ReadingBonusCodes =
        new Dictionary<string, int> { [StringTable.kl()] = 0, [StringTable.Lh()] = 1, [StringTable.jh()] = 2 };

    /// <summary>Delay after the fire test ends before every dipped row is resent.</summary>
    public static readonly System.TimeSpan FireTestGracePeriod = System.TimeSpan.FromSeconds(3.0);

    /// <summary>Catalog uuid of a checklist definition → its companion uuid.</summary>
    public static readonly IReadOnlyDictionary<string, string> CompanionUuids =
        new Dictionary<string, string>
        {
            [StringTable.pb()] = StringTable.pH(),
            [StringTable.pc()] = StringTable.ph(),
            [StringTable.pD()] = StringTable.pI(),
            [StringTable.pd()] = StringTable.pi(),
            [StringTable.pE()] = StringTable.pJ(),
            [StringTable.pe()] = StringTable.pj(),
            [StringTable.Pt()] = StringTable.pK(),
            [StringTable.pF()] = StringTable.pk(),
            [StringTable.pf()] = StringTable.pL(),
            [StringTable.pG()] = StringTable.pl(),
            [StringTable.pg()] = StringTable.pM(),
        };

    /// <summary>Companion uuid of the checklist's catalog, or null when unknown.</summary>
    public static string? LookupCompanionUuid(string checklistId) =>
        ChecklistDefinitions.TryGetValue(checklistId,
            out var definition) &&
        CompanionUuids.TryGetValue(definition.Uuid,
            out var companion)
            ? companion
            : null;

    /// <summary>
    /// Set only by ApplyStateJson and CopyShownUuidFrom.
    /// </summary>
    public string? ShownUuid
    {
        get;
        private set;
    }

    /// <summary>Carries the shown card over from a previous instance.</summary>
    public ReadbackFormatter CopyShownUuidFrom(ReadbackFormatter before)
    {
        // A null instance leaves no card shown.
        ShownUuid = before?.ShownUuid;
        return this;
    }

    /// <summary>Applies one JSON message: a JSON string is unwrapped and applied again;
    /// an object shows or clears the card uuid it names.</summary>
    public void ApplyStateJson(string json)
    {
        // Malformed JSON is ignored and leaves the state as it was.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A JSON string holding JSON is parsed a second time. A null string is replaced by
            // LoadString124() before that.
            if (root.ValueKind == JsonValueKind.String)
                this.ApplyStateJson(root.GetString() ?? StringTable.LoadString124());
            else
            {
                // Messages that are not objects, or that lack either property, leave the shown
                // card unchanged.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty(StringTable.ne(),
                        out var action) ||
                    !root.TryGetProperty(StringTable.pa(),
                        out var card))
                    return;

                // The clear action removes the card only if it is the one currently shown, so a
                // stale clear cannot hide a newer card.
                if (action.GetString() == StringTable.Ps())
                    ShownUuid = card.GetString();
                else if (action.GetString() == StringTable.PT() &&
                         ShownUuid == card.GetString())
                    ShownUuid = null;
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>True when the checklist has no definition or its card is the one shown.</summary>
    public bool IsCurrentOrUnknown(string checklistId) =>
        !ChecklistDefinitions.TryGetValue(checklistId,
            out var definition) ||
        ShownUuid == definition.Uuid;

    /// <summary>Delay for one item: 0.7s + 0.33s per word.</summary>
    public static System.TimeSpan EstimateDelay(string challenge, string response) =>
        System.TimeSpan.FromSeconds(
            0.7 + 0.33 * (challenge + StringTable.LoadString77() + response).Split([' ',
                    ',',], System.StringSplitOptions.RemoveEmptyEntries)
                .Length);

    /// <summary>MaxValue = no clock → done rows dip at once.</summary>
    public List<string> CollectReminders(ChecklistEngine engine) =>
        this.CollectReminders(engine,
            System.TimeSpan.MaxValue);

    /// <summary>Commands for one engine snapshot. State is kept between calls,
    /// so snapshots must be passed in order.</summary>
    public List<string> CollectReminders(ChecklistEngine engine,
        System.TimeSpan now)
    {
        var reminders = new List<string>();
        // Rebuilt every call, so a hold lasts only while the item stays open in this snapshot.
        var heldRows = new HashSet<string>();
        // Forget checklists that have neither an outcome nor the view.
        foreach (var checklistId in
                 trackedChecklists.Where(id => !engine.Outcome.ContainsKey(id) &&
                                               engine.View?.Id != id)
                     .ToList())
        {
            trackedChecklists.Remove(checklistId);
            completedChecklists.Remove(checklistId);
            if (readingChecklistId == checklistId) readingChecklistId = null;
            // Dipped rows are keyed by catalog uuid, not checklist id. Checklists that share a
            // uuid therefore share dipped state, and forgetting one clears the shared rows.
            if (ChecklistDefinitions.TryGetValue(checklistId,
                    out var forgotten))
                foreach (var row in forgotten.Rows.SelectMany(rows => rows)
                             .Concat(forgotten.ItemRows))
                    dippedRows.Remove($"{forgotten.Uuid}{StringTable.pB()}{row}");
            // Deadline keys use the checklist id, unlike dipped-row keys, so they are cleared by
            // id prefix.
            foreach (var staleKey in rowDeadlines.Keys.Where(key => key.StartsWith(checklistId + StringTable.IS(),
                         System.StringComparison.Ordinal))
                         .ToList())
                rowDeadlines.Remove(staleKey);
        }

        // Rows of items still open are held back from dipping.
        foreach (var item in engine.OpenItems)
            if (!item.Done && ChecklistDefinitions.TryGetValue(item.ChecklistId,
                    out var openDefinition) && item.Index < openDefinition.Rows.Length)
                foreach (var row in openDefinition.Rows[item.Index])
                    heldRows.Add($"{openDefinition.Uuid}{StringTable.pB()}{row}");

        // Items already done dip their rows.
        foreach (var item in engine.OpenItems)
            if (item.Done && ChecklistDefinitions.TryGetValue(item.ChecklistId,
                    out var doneDefinition) && item.Index < doneDefinition.Rows.Length)
                foreach (var row in doneDefinition.Rows[item.Index])
                    AddReminder(doneDefinition,
                        row);

        // While a checklist is read, show its card and dip rows as its items are done.
        var view = engine.View;
        // Only the Reading stage shows a card or dips rows per item. Other stages are handled by
        // the outcome loop below.
        if (view?.Stage == ChecklistStage.Reading &&
            ChecklistDefinitions.TryGetValue(view.Id,
                out var viewDefinition))
        {
            trackedChecklists.Add(view.Id);
            // A status request goes out only when the read checklist changes and its card is not
            // already shown, so repeated snapshots of the same checklist send nothing.
            if (readingChecklistId != view.Id)
            {
                readingChecklistId = view.Id;
                if (ShownUuid != viewDefinition.Uuid)
                    reminders.Add(StateJson.SerializeStatusRequest(viewDefinition.Uuid));
            }

            // Sent at most once per instance, since readingBonusSent is never reset. It applies
            // only to checklists on the pb() catalog that are listed in ReadingBonusCodes.
            if (viewDefinition.Uuid == StringTable.pb() &&
                !readingBonusSent &&
                ReadingBonusCodes.TryGetValue(view.Id,
                    out var bonusCode))
            {
                readingBonusSent = true;
                foreach (var row in
                         ReadingBonusItems)
                    AddReminder(viewDefinition,
                        row);

                // The part index is ReadingPartIndex, and the code comes from ReadingBonusCodes
                // for the checklist being read.
                reminders.Add(StateJson.SerializeActiveCommand(StringTable.pb(),
                    $"{StringTable.pb()}{StringTable.pB()}{ReadingPartIndex}",
                    bonusCode));
            }
            // Bounded by both the view's items and Rows, so items beyond Rows never dip. An empty
            // Row() entry is skipped.
            for (var index = 0; index < view.Items.Count && index < viewDefinition.Rows.Length; index++)
                if (view.Items[index]
                        .Item3 ==
                    ItemState.Done &&
                    viewDefinition.Rows[index]
                        .Length !=
                    0)
                {
                    // Without a clock (MaxValue) the deadline is zero, so the rows dip at once.
                    var deadlineKey = $"{view.Id}{StringTable.IS()}{index}";
                    // The deadline is fixed the first time an item is seen done and is never
                    // recomputed. A time from SaidAt wins over the estimate. For example, three
                    // words seen at 10 s give 10 + 0.7 + 3 × 0.33 = 11.69 s.
                    if (!rowDeadlines.TryGetValue(deadlineKey,
                            out var deadline))
                        rowDeadlines[deadlineKey] = deadline = now ==
                            System.TimeSpan.MaxValue
                                ? System.TimeSpan.Zero
                                : engine.SaidAt.TryGetValue($"{view.Id}{StringTable.LoadString868()}{index}",
                                    out var saidAt)
                                    ? saidAt
                                    : now +
                                      EstimateDelay(view.Items[index]
                                              .Item1,
                                          view.Items[index]
                                              .Item2);

                    // Stops at the first done item whose deadline has not passed, so later done
                    // items wait even if their own deadlines have. Removing the break would let
                    // rows dip out of reading order.
                    if (now < deadline) break;
                    // Everything up through this row dips; rows after it wait.
                    var lastRow = viewDefinition.Rows[index]
                        .Max();
                    // Dips every ItemRows entry up to the item's highest row, including rows no
                    // item maps to. For example, Rows[index] = (24, 25) dips every listed row ≤
                    // 25.
                    foreach (var row in
                             viewDefinition.ItemRows)
                        if (row <= lastRow)
                            AddReminder(viewDefinition,
                                row);
                }
        }

        var finalRowKey = $"{StringTable.pb()}{StringTable.pB()}{FinalPartIndex}";
        // One-time per instance. It runs once the final row of the pb() catalog has dipped, and it
        // resends only keys starting with pC().
        if (!finalPartSent && dippedRows.Contains(finalRowKey))
        {
            finalPartSent = true;
            reminders.Add(StateJson.SerializeQuery());
            // Ordering parses the text after the last row separator in each key as an int, so
            // every key is expected to end in the separator and a row number.
            foreach (var dipped in
                     dippedRows.OrderBy(s => int.Parse(s[(s.LastIndexOf(StringTable.pB()) + StringTable.pB().Length)..])))
                if (dipped.StartsWith(StringTable.pC()))
                    reminders.Add(StateJson.SerializeCommand(StringTable.pb(),
                        dipped, 2));
        }

        // After the fire test stops, every dipped row is resent once the grace period has passed.
        var progress = engine.Context;
        // Fires on the falling edge of FireTestRunning, and only when the first flight is known
        // and is not the first of the day. Without a clock resendAt is zero, so the resend happens
        // in this same call.
        if (fireTestWasRunning &&
            !progress.FireTestRunning &&
            progress.FirstFlightKnown &&
            !progress.FirstFlightOfDay)
            resendAt = now ==
                  System.TimeSpan.MaxValue
                ? System.TimeSpan.Zero
                : now +
                  FireTestGracePeriod;

        // Must be updated after the edge check above, or the falling edge would never be seen.
        fireTestWasRunning = progress.FireTestRunning;
        // Resends every dipped row in row order. The uuid is recovered by cutting each key at its
        // last row separator.
        if (resendAt is
            {
            } due &&
            now >= due)
        {
            resendAt = null;
            reminders.Add(StateJson.SerializeQuery());
            foreach (var dipped in dippedRows.OrderBy(s => int.Parse(s[(s.LastIndexOf(StringTable.pB()) + StringTable.pB().Length)..])))
                reminders.Add(
                    StateJson.SerializeCommand(dipped[..dipped.LastIndexOf(StringTable.pB())],
                        dipped, 2));
        }

        // Completed checklists dip all their rows once.
        foreach (var (checklistId, stage) in engine.Outcome)
            if (stage == ChecklistStage.Complete && ChecklistDefinitions.TryGetValue(checklistId,
                    out var completedDefinition) && completedChecklists.Add(checklistId))
            {
                trackedChecklists.Add(checklistId);
                foreach (var row in
                         completedDefinition.Rows.SelectMany(rows => rows)
                             .Concat(completedDefinition.ItemRows))
                    AddReminder(completedDefinition,
                        row);
            }

        return reminders;

        // Shared by every dip path, so hold and once-only rules apply the same way to done items,
        // the bonus, range dips and completions.
        void AddReminder(ChecklistDefinition definition, int row)
        {
            var rowKey = $"{definition.Uuid}{StringTable.pB()}{row}";

            // A row held by an open item is never dipped in this call. Because dippedRows.Add
            // fails on repeats, each row key is sent once until its checklist is forgotten.
            if (heldRows.Contains(rowKey) ||
                !dippedRows.Add(rowKey))
                return;
            reminders.Add(StateJson.SerializeCommand(definition.Uuid, rowKey,
                2));
        }
    }

    public ReadbackFormatter()
    {
    }
}

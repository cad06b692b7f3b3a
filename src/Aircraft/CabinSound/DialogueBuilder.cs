/*
 * Turns successive AircraftState snapshots into text callouts, adding a line only for values that
 * changed since the previous call. Read rounds each named value to an int, records it in _previous
 * and reports a change only once that name has already been seen, so the first initialised call
 * only stores values. An uninitialised call clears that history and the one-shot evacuation flag.
 * Static tables turn values into text, with clamping or fallbacks for out-of-range values, and
 * CabinDescription names rows from the map built in the constructor.
 */
using App.Efb;
using App.Text;

namespace Aircraft.CabinSound;

public sealed class DialogueBuilder
{
  /// <summary>
  /// Row lookup for CabinDescription; a row missing from it gets a generated label made from the
  /// row number.
  /// </summary>
  private readonly Dictionary<int, string> _cabinDescription;
  /// <summary>
  /// Last rounded value per state name; a name being present here is what lets Read report a
  /// change.
  /// </summary>
  private readonly Dictionary<string, double> _previous = new();
  private bool _evacuationLogged;

  public DialogueBuilder(IEnumerable<ClipInjector.ClipEntry>? clips = null)
  {
    // A null clip list is replaced by an empty collection.
    _cabinDescription = ClipInjector.ToIdNameMap(clips ?? []);
  }

  public List<string> BuildLines(AircraftState state, bool initialised)
  {
    var callouts = new List<string>();

    // Clearing the history means the next initialised call only primes values and returns no
    // callouts.
    if (!initialised)
    {
      _previous.Clear();
      _evacuationLogged = false;
      return callouts;
    }

    if (Read(StringTable.LoadString247(), out var pressure, out _, ref state))
    {
      // The clamp keeps the index inside the five-entry table, so 7 maps to index 4 and -2 maps to
      // index 0.
      callouts.Add(StringTable.LoadString334() + AltitudeLevels[Math.Clamp(pressure, 0, 4)]);
    }

    if (Read(StringTable.LoadString335(), out var evacuation, out _, ref state))
    {
      // Values outside 0..8 get a fallback string instead of an index.
      callouts.Add(StringTable.LoadString336()
                   + (evacuation >= 0 && evacuation < EvacuationModes.Length
                     ? EvacuationModes[evacuation]
                     : StringTable.LoadString337()));
    }

    if (Read(StringTable.LoadString248(), out var status, out _, ref state))
    {
      callouts.Add($"{StringTable.LoadString338()}{status}{StringTable.LoadString339()}{(status == 1 ? StringTable.LoadString124() : StringTable.LoadString340())}{StringTable.LoadString341()}");
    }

    // Only positive values are announced; values of 15 or more, such as 20, get a prefix followed
    // by the number.
    if (Read(StringTable.LoadString342(), out var roomDecomp, out _, ref state)
        && roomDecomp > 0)
    {
      callouts.Add(StringTable.LoadString343() + (roomDecomp < RemoteBatteries.Length
        ? RemoteBatteries[roomDecomp]
        : StringTable.LoadString344() + roomDecomp));
    }

    // Only increases are announced, and a decrease just updates the stored value.
    if (Read(StringTable.LoadString345(), out var buzzer, out var oldBuzzer, ref state)
        && buzzer > oldBuzzer)
    {
      callouts.Add(StringTable.LoadString346());
    }

    // Requires an increase and no earlier callout since the last reset.
    if (Read(StringTable.LoadString347(), out var alert, out var oldAlert, ref state)
        && alert > oldAlert && !_evacuationLogged)
    {
      _evacuationLogged = true;
      callouts.Add(StringTable.LoadString348());
    }

    // Codes of zero or below are skipped; CabinDescription splits positive codes into row and
    // side.
    if (Read(StringTable.LoadString349(), out var cabinDesc, out _, ref state) && cabinDesc > 0)
    {
      callouts.Add(StringTable.LoadString350() + CabinDescription(cabinDesc));
    }

    if (Read(StringTable.LoadString351(), out var otherDesc, out _, ref state) && otherDesc > 0)
    {
      callouts.Add(StringTable.LoadString352() + CabinDescription(otherDesc));
    }

    if (Read(StringTable.LoadString353(), out var side, out _, ref state))
    {
      // The clamp keeps the index within the three entries of Sides.
      callouts.Add(StringTable.LoadString354() + Sides[Math.Clamp(side, 0, 2)]);
    }

    if (Read(StringTable.LoadString355(), out var toggle, out _, ref state))
    {
      callouts.Add(toggle > 0 ? StringTable.LoadString357() : StringTable.LoadString356());
    }

    // Any change is announced, whatever the new value.
    if (Read(StringTable.LoadString358(), out _, out _, ref state))
    {
      callouts.Add(StringTable.LoadString359());
    }

    if (Read(StringTable.LoadString360(), out var masks, out _, ref state))
    {
      // The second value is read directly, not through Read, so a change to it alone adds no line;
      // it is truncated to int and shown as 0 when it is not valid.
      callouts.Add(masks <= 0
        ? StringTable.LoadString361()
        : $"{StringTable.LoadString362()}{(state.HasValidValue(StringTable.LoadString363()) ? (int)state[StringTable.LoadString363()] : 0)}{StringTable.LoadString133()}");
    }

    if (Read(StringTable.LoadString364(), out var chimes, out _, ref state) && chimes > 0)
    {
      callouts.Add($"{StringTable.LoadString365()}{chimes}");
    }

    if (Read(StringTable.LoadString366(), out var label, out _, ref state))
    {
      // Any change is announced, with text from StatusLabels.GetLabel.
      callouts.Add(StringTable.LoadString367() + StatusLabels.GetLabel(label));
    }

    return callouts;
  }

  private static readonly string[] AltitudeLevels =
  [
    StringTable.LoadString337(), StringTable.LoadString368(), StringTable.LoadString369(), StringTable.LoadString370(), StringTable.LoadString371(),
  ];

  /// <summary>
  /// Nine entries, so valid indices are 0..8.
  /// </summary>
  private static readonly string[] EvacuationModes =
  [
    StringTable.LoadString372(), StringTable.LoadString373(), StringTable.LoadString374(), StringTable.LoadString375(), StringTable.LoadString370(), StringTable.LoadString376(), StringTable.LoadString199(), StringTable.LoadString377(), StringTable.LoadString378(),
  ];

  private static readonly string[] RemoteBatteries =
  [
    StringTable.LoadString124(), StringTable.LoadString379(), StringTable.LoadString380(), StringTable.LoadString381(), StringTable.LoadString382(), StringTable.LoadString383(), StringTable.LoadString384(), StringTable.LoadString385(), StringTable.LoadString386(), StringTable.LoadString387(), StringTable.LoadString388(), StringTable.LoadString389(), StringTable.LoadString390(), StringTable.LoadString391(), StringTable.LoadString392(),
  ];

  private bool Read(string name, out int value, out int old, ref AircraftState state)
  {
    // A missing or invalid value counts as 0, so a name that drops out after being 3 reports a
    // change to 0. If the stored value is 2 and the state holds 2.6, then value is 3, old is 2,
    // and the method returns true.
    value = state.HasValidValue(name) ? (int)Math.Round(state[name]) : 0;
    var known = _previous.TryGetValue(name, out var previous);
    // On first sight old equals value, so the caller's comparisons fail and the method returns
    // false.
    old = known ? (int)Math.Round(previous) : value;
    _previous[name] = value;
    return known && value != old;
  }

  private string CabinDescription(int description)
  {
    if (description <= 0)
    {
      return StringTable.LoadString124();
    }

    // The tens and higher digits give the row and the last digit gives the side. For example, 123
    // gives row 12 and side 3, which the clamp lowers to 2.
    var row = description / 10;
    var side = description % 10;
    return (_cabinDescription.TryGetValue(row, out var anchor) ? anchor : StringTable.LoadString396() + row)
           + StringTable.LoadString397()
           + Sides[Math.Clamp(side, 0, 2)]
           + StringTable.LoadString133();
  }

  /// <summary>
  /// Indices 0..2 are the only values the clamps can produce.
  /// </summary>
  private static readonly string[] Sides = [StringTable.LoadString393(), StringTable.LoadString394(), StringTable.LoadString395()];
}

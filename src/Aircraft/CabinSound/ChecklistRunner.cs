/*
 * Turns a stream of per-frame aircraft samples into the first officer's switch commands. Each
 * frame the caller passes a sample and phase to Update. Update first runs SetPhase, which watches
 * altitude crossings, gear movement, phase changes and runway position, and queues flows through
 * TryQueueFlow or StartFlow. It then works the current flow, writing at most one command per
 * frame. Shared state is the flow queue and current flow, the completion set read by HasCompleted,
 * one-shot latches, and the Leaves set built by ApplyOptions. Leaves filters steps when a flow is
 * queued and skips them again at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>Runs the first officer's switch flows.</summary>
/// <remarks>
/// Flows are queued by id and worked one step at a time, with
/// <see cref="StepPace"/> between confirmed steps. Each command is read back
/// before the flow moves on; a switch that does not reach its target within
/// <see cref="DefaultWaitTimeout"/> (scaled by the sim rate) is recorded in
/// <see cref="Failures"/> and its step is abandoned.
/// </remarks>
public sealed class ChecklistRunner
{
    /// <summary>
    /// Floor of the step pace at 1.0×; above 1.0× it is divided by the clamped Speed.
    /// </summary>
    public const double MinStepPaceSeconds = 0.45;

    public const string LightsOnText = "Lights on";

    public const string LightsOffText = "Lights off";

    /// <summary>
    /// A re-crossing of a watched altitude counts only after the aircraft has gone this far past it
    /// on the other side. For example, after a climb through 10,000 ft, a descent through 10,000 ft
    /// starts its flow only if the aircraft reached 10,300 ft or more in between.
    /// </summary>
    public const double AltitudeHysteresisFeet = 300d;

    /// <summary>
    /// Read only by StepPace; it has no effect on wait or read-back timeouts, which use the
    /// sample's sim rate.
    /// </summary>
    public double Speed { get; set; } = 1.0;

    /// <summary>Longest time between consecutive steps.</summary>
    public static readonly TimeSpan MaxStepPace = TimeSpan.FromSeconds(1.0);

    /// <summary>How long a step waits for its condition or for its command to
    /// read back before giving up, at real-time sim rate.</summary>
    public static readonly TimeSpan DefaultWaitTimeout = TimeSpan.FromSeconds(4.0);

    /// <summary>
    /// Added to Leaves as a group when the exterior-lights option is off. One entry is also added
    /// separately by the wing-lights option, and the set ignores the duplicate.
    /// </summary>
    public static readonly string[] ExteriorLightSwitches =
    [
        StringTable.LoadString1226(),
        StringTable.LoadString1253(),
        StringTable.LoadString1389(),
        StringTable.LoadString1390(),
        StringTable.LoadString1391(),
        StringTable.LoadString1100(),
        StringTable.LoadString1101(),
        StringTable.LoadString1352(),
        StringTable.LoadString1094()
    ];

    /// <summary>
    /// How long runway lights stay on after a taxiing aircraft leaves the runway before the
    /// lights-off flow is queued.
    /// </summary>
    public static readonly TimeSpan RunwayLightHold = TimeSpan.FromSeconds(5.0);

    /// <summary>
    /// First-in, first-out: a queued flow starts only after the current one finishes.
    /// </summary>
    private readonly Queue<PendingFlow> _queue = new();
    /// <summary>
    /// Holds ids of flows that finished, were dropped or were cancelled. TryQueueFlow removes an id
    /// when it is queued again, so HasCompleted turns false for the new run.
    /// </summary>
    private readonly HashSet<string> _started = new();
    /// <summary>
    /// Ids of one-shot flows already queued; SetPhase removes them on ground, approach or climb
    /// events so they can fire again.
    /// </summary>
    private readonly HashSet<string> _latched = new();
    /// <summary>
    /// Per watched altitude, the direction of the last counted crossing: 1 up, -1 down, absent or 0
    /// for none yet.
    /// </summary>
    private readonly Dictionary<double, int> _crossings = new();
    private readonly HashSet<double> _wellAbove = new();
    private readonly HashSet<double> _wellBelow = new();
    private PendingFlow? _current;
    /// <summary>
    /// Time the last step was confirmed, plus the pace captured at that moment. A Speed change
    /// during the pause applies only from the next step on.
    /// </summary>
    private TimeSpan? _lastIssued;
    private TimeSpan _pace;
    /// <summary>
    /// Previous frame's sample, read by SetPhase as the "before" side of every edge test; null
    /// until the first Update.
    /// </summary>
    private AircraftState? _sample;
    /// <summary>
    /// Previous phase, used only to detect a Landing to TaxiIn change.
    /// </summary>
    private FlightPhase? _phase;
    /// <summary>
    /// Counter appended to gear flow ids so each gear movement queues a new id instead of being
    /// rejected as a duplicate.
    /// </summary>
    private int _lightsOff;
    /// <summary>
    /// Counter appended to altitude-crossing flow ids; a descent through 10,000 ft gives the same
    /// number to its sign flow.
    /// </summary>
    private int _transitions;
    /// <summary>
    /// Set when TurnOnRunwayLights switched the lights on. While set, the off-runway hold timer
    /// never turns them off; entering the runway or leaving taxi clears it.
    /// </summary>
    private bool _lightsStrobed;
    /// <summary>
    /// Shared by the runway lights-on and lights-off flow ids. The off flow reuses the current
    /// value without incrementing, so it carries the suffix of the last on flow.
    /// </summary>
    private int _afterLanding;
    /// <summary>
    /// When the aircraft was first seen taxiing off the runway with lights on; null while on the
    /// runway.
    /// </summary>
    private TimeSpan? _strobedAt;

    /// <summary>Time between consecutive steps: <see cref="MaxStepPace"/> up to
    /// 0.75× Speed, easing to 0.45 s at 1.0× and shortening further above that,
    /// to 0.225 s at 2.0× and beyond.</summary>
    public TimeSpan StepPace
    {
        get
        {
            // Example: Speed 0.875 gives 1.0 − (0.125 / 0.25) × 0.55 = 0.725 s.
            if (Speed <= 0.75)
            {
                return MaxStepPace;
            }

            if (Speed < 1.0)
            {
                return TimeSpan.FromSeconds(MaxStepPace.TotalSeconds
                    - (Speed - 0.75) / 0.25 * (MaxStepPace.TotalSeconds - MinStepPaceSeconds));
            }

            // Example: Speed 1.5 gives 0.45 / 1.5 = 0.3 s. The inner clamp caps the divisor at 2,
            // so the result never drops below 0.225 s.
            return TimeSpan.FromSeconds(Math.Clamp(MinStepPaceSeconds / Math.Clamp(Speed, 1.0, 2.0), 0.2,
                MaxStepPace.TotalSeconds));
        }
    }

    /// <summary>
    /// When false, callouts are dropped, new flows are marked completed without running, and Update
    /// cancels anything queued.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Second watched crossing in SetPhase, tracked under its own value in the crossing records.
    /// </summary>
    public double TransitionAltitude { get; set; } = 18_000;
    /// <summary>
    /// Every command Update returns is also appended here; this class never clears it.
    /// </summary>
    public List<FoCommand> Commands { get; } = new();
    /// <summary>
    /// One entry per issued step whose switch did not read back its target in time.
    /// </summary>
    public List<FoFailure> Failures { get; } = new();

    public bool IsBusy => _current is not null || _queue.Count > 0;

    /// <summary>True once the flow with <paramref name="flowId"/> has finished,
    /// been dropped or been cancelled.</summary>
    public bool HasCompleted(string flowId)
    {
        // Also true for flows rejected while disabled or emptied by filtering; false for ids never
        // seen.
        return _started.Contains(flowId);
    }

    public List<CalloutMessage> Calls { get; } = new();

    /// <summary>
    /// Stamps the callout with the sample's time.
    /// </summary>
    private void Call(AircraftState c, string Callout, string Message)
    {
        if (Enabled)
        {
            Calls.Add(new CalloutMessage(c.TimeUtc, Speaker.FirstOfficer, Callout, Message));
        }
    }

    /// <summary>True when at least one step would actually command the panel —
    /// one whose guard holds and whose switch is not already at its target.</summary>
    public static bool HasPendingSteps(AircraftState sample, IEnumerable<FlowStep> steps)
    {
        // A missing guard counts as holding. An unreadable switch (null) never equals the target,
        // so it counts as pending.
        return steps.Any(step => (step.When?.Invoke(sample) ?? true)
            && sample.GetSwitch(step.Switch) != step.Target(sample));
    }

    /// <summary>Switches the flows leave to the pilot; only startup flows still
    /// set them.</summary>
    public HashSet<string> Leaves { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether flows carrying the after-landing prefix are run.</summary>
    public bool AfterLandingFlow { get; set; } = true;

    /// <summary>
    /// Leaves is rebuilt from scratch on each call, so turning an option back on returns its
    /// switches to the flows.
    /// </summary>
    public void ApplyOptions(FlowOptions options)
    {
        Enabled = options.CopilotFlows;
        AfterLandingFlow = options.AfterLanding;
        // Cancelling here marks the current and every queued flow completed.
        if (!Enabled && IsBusy)
        {
            Cancel();
        }

        Leaves.Clear();
        if (!options.ExteriorLights)
        {
            foreach (string switchLabel in ExteriorLightSwitches)
            {
                Leaves.Add(switchLabel);
            }
        }

        if (!options.WingLights)
        {
            Leaves.Add(StringTable.LoadString1352());
        }

        if (!options.Transponder)
        {
            Leaves.Add(StringTable.LoadString1102());
        }

        if (!options.Autobrake)
        {
            Leaves.Add(StringTable.LoadString924());
        }

        if (!options.Signs)
        {
            Leaves.Add(StringTable.LoadString1066());
            Leaves.Add(StringTable.LoadString1067());
        }
    }

    /// <summary>
    /// Adds every dropped flow to the completion set so HasCompleted reports them as done.
    /// </summary>
    private void Cancel()
    {
        if (_current is not null)
        {
            _started.Add(_current.FlowId);
        }

        foreach (PendingFlow active in _queue)
        {
            _started.Add(active.FlowId);
        }

        _current = null;
        _queue.Clear();
    }

    /// <summary>
    /// No sample or text is passed, so no callout is spoken for flows started this way.
    /// </summary>
    public void StartFlow(string flowId, IEnumerable<FlowStep> steps)
    {
        TryQueueFlow(flowId, steps, null, null, null);
    }

    /// <summary>
    /// Queues a flow of steps. Rejected while a flow of the same id is queued or
    /// running, and marked completed without running when the runner is off or
    /// no step is left after dropping the switches in <see cref="Leaves"/>.
    /// The callout is spoken only when some step would actually move a switch.
    /// </summary>
    public bool TryQueueFlow(
        string flowId,
        IEnumerable<FlowStep> steps,
        AircraftState? sample,
        string? callout = null,
        string? message = null)
    {
        // A duplicate id is refused without touching the completion set, so the running copy's
        // status is kept.
        if (_current?.FlowId == flowId
            || _queue.Any(active => active.FlowId == flowId))
        {
            return false;
        }

        // Clears an earlier completion so HasCompleted reports the new run as not yet done.
        _started.Remove(flowId);
        if (!Enabled)
        {
            if (IsBusy)
            {
                Cancel();
            }

            _started.Add(flowId);
            return false;
        }

        // Flows with this prefix keep every step, including switches in Leaves.
        bool startup = flowId.StartsWith(StringTable.LoadString1660(),
            StringComparison.OrdinalIgnoreCase);
        // When AfterLandingFlow is off, flows with the after-landing prefix are reduced to no
        // steps and so end up marked completed.
        List<FlowStep> calls = AfterLandingFlow
                               || !flowId.StartsWith(StringTable.LoadString1661())
            ? steps.Where(step => startup || !Leaves.Contains(step.Switch))
                .ToList()
            : new List<FlowStep>();
        // An empty flow never enters the queue; it counts as completed at once.
        if (calls.Count == 0)
        {
            _started.Add(flowId);
            return false;
        }

        // The callout needs all three of sample, callout and message. It is checked against the
        // filtered steps, so a flow with nothing to move queues silently.
        if (sample is not null && callout is not null && message is not null && HasPendingSteps(sample, calls))
        {
            Call(sample, callout, message);
        }

        _queue.Enqueue(new PendingFlow { FlowId = flowId, Steps = calls });
        return true;
    }

    /// <summary>Forgets which one-shot flows have already been started.</summary>
    public void ResetLatchedFlows()
    {
        _latched.Clear();
    }

    /// <summary>Advances the flows one frame and returns the commands to write to
    /// the switch panel. After a step is confirmed the next one waits
    /// <see cref="StepPace"/>. A step whose guard no longer holds, or whose
    /// switch is already at its target, is passed over in the same frame.</summary>
    public List<FoCommand> Update(AircraftState sample, FlightPhase phase)
    {
        // Runs before _sample is replaced, so SetPhase compares this frame with the previous one.
        SetPhase(sample, phase);
        List<FoCommand> issued = new();
        _sample = sample;
        if (!Enabled && IsBusy)
        {
            Cancel();
            return issued;
        }

        // Pause after a confirmed step: nothing is issued until the captured pace has elapsed.
        if (_lastIssued is { } last && AircraftState.Elapsed(last, sample.TimeUtc) < _pace)
        {
            return issued;
        }

        _lastIssued = null;
        // Each pass handles one step. A continue moves on within the same frame; a return ends the
        // frame. At most one command is written per frame.
        while (true)
        {
            // The next queued flow is taken only once the current one is cleared.
            _current ??= _queue.Count > 0 ? _queue.Dequeue() : null;
            if (_current is null)
            {
                return issued;
            }

            PendingFlow active = _current;
            // The flow has run out of steps: it is recorded as completed and the loop moves to the
            // next flow.
            if (active.StepIndex >= active.Steps.Count)
            {
                _started.Add(active.FlowId);
                _current = null;
                continue;
            }

            FlowStep step = active.Steps[active.StepIndex];
            // Re-applies the queue-time filters to steps not yet issued, so options changed after
            // queueing still take effect.
            if (active.StepStartedUtc is null
                && (!active.FlowId.StartsWith(StringTable.LoadString1660(), StringComparison.OrdinalIgnoreCase)
                    && Leaves.Contains(step.Switch)
                    || !AfterLandingFlow
                    && active.FlowId.StartsWith(StringTable.LoadString1661(), StringComparison.Ordinal)))
            {
                Advance(active);
                continue;
            }

            // The guard is checked even for a step already issued and awaiting read-back; if it
            // fails, that step is abandoned without a failure entry.
            if (step.When is not null && !step.When(sample))
            {
                Advance(active);
                continue;
            }

            // A NaN or below-1 sim rate counts as 1, so timeouts only stretch. At rate 4 the
            // default 4 s becomes 16 s of sample time.
            double rate = Math.Max(1.0, double.IsNaN(sample.SimRate) ? 1.0 : sample.SimRate);
            // Precondition wait, before issuing only. The step holds until Wait is true or the
            // timeout expires; after expiry the command is issued anyway and nothing is recorded
            // as a failure.
            if (active.StepStartedUtc is null && step.Wait is not null)
            {
                active.WaitStartedUtc ??= sample.TimeUtc;
                TimeSpan waiting = AircraftState.Elapsed(active.WaitStartedUtc.Value, sample.TimeUtc);
                // A per-step WaitTimeout overrides the default.
                bool expired = waiting.Ticks >= (step.WaitTimeout ?? DefaultWaitTimeout).Ticks * rate;
                if (!step.Wait(sample) && !expired)
                {
                    return issued;
                }

                active.WaitStartedUtc = null;
            }

            int target = step.Target(sample);
            int? before = sample.GetSwitch(step.Switch);
            SwitchSpec spec = SwitchTable.Specs[step.Switch];
            // Read-back stage for a step already issued.
            if (active.StepStartedUtc is { } pending)
            {
                // Confirmed once the switch reads its target. If the switch could not be read when
                // the command went out, the step is confirmed on the next check without a
                // read-back. Either way the pace pause starts.
                if (before == target || !active.StepTargetMatched)
                {
                    Advance(active);
                    // Completion is recorded now, rather than on the next frame.
                    if (active.StepIndex >= active.Steps.Count)
                    {
                        _started.Add(active.FlowId);
                        _current = null;
                    }

                    _lastIssued = sample.TimeUtc;
                    _pace = StepPace;
                    return issued;
                }

                // The read-back timeout always uses the default, scaled by rate. On expiry the
                // step is logged as a failure and the next step is tried in the same frame, with
                // no pause.
                if (AircraftState.Elapsed(pending, sample.TimeUtc).Ticks >= DefaultWaitTimeout.Ticks * rate)
                {
                    Failures.Add(new FoFailure(sample.TimeUtc, active.FlowId, step.Switch, target,
                        spec.Label + StringTable.LoadString1662()));
                    Advance(active);
                    continue;
                }

                // Still within the timeout: the step is checked again next frame.
                return issued;
            }

            // Already at the target — the pilot's manual change since the last
            // look, say: no command to write, and no turn of this step spent,
            // so the batch moves on to its next switch the same frame.
            if (before == target)
            {
                Advance(active);
                continue;
            }

            // An empty description means there is nothing to say for this move; the step is passed
            // over without a command.
            string command = spec.Describe(target, before);
            if (command.Length == 0)
            {
                Advance(active);
                continue;
            }

            // The message joins the switch label, a separator and the spoken phrase for the target
            // position.
            FoCommand issuedCommand = new(sample.TimeUtc, step.Switch, target, command,
                spec.Label + StringTable.LoadString77() + PhraseFor(step.Switch, target));
            issued.Add(issuedCommand);
            Commands.Add(issuedCommand);
            // Marks the step issued. StepTargetMatched records whether the switch was readable,
            // which decides how read-back is judged.
            active.StepStartedUtc = sample.TimeUtc;
            active.StepTargetMatched = before is not null;
            return issued;
        }
    }

    /// <summary>
    /// Clears both timers so the next step starts with no pending issue and no running wait.
    /// </summary>
    private static void Advance(PendingFlow active)
    {
        active.StepIndex++;
        active.StepStartedUtc = null;
        active.WaitStartedUtc = null;
    }

    /// <summary>
    /// Optional extra runway test; combined with sample.OnRunway using OR, and treated as false
    /// when null.
    /// </summary>
    public Func<AircraftState, bool>? AtRunway { get; set; }

    public bool RunwayLightsOn { get; private set; }

    /// <summary>
    /// External trigger. It sets the strobed flag, so lights turned on this way are not switched
    /// off by the off-runway hold timer.
    /// </summary>
    public void TurnOnRunwayLights(AircraftState sample)
    {
        if (RunwayLightsOn)
        {
            return;
        }

        RunwayLightsOn = true;
        _lightsStrobed = true;
        _strobedAt = null;
        TryQueueFlow(
            $"{StringTable.LoadString1663()}{++_afterLanding}",
            FlightPlan.RunwayLightsOnFlow,
            sample,
            StringTable.LoadString1768(),
            StringTable.LoadString1769());
    }

    /// <summary>
    /// Does nothing on the first frame, since no previous sample exists yet.
    /// </summary>
    private void SetPhase(AircraftState sample, FlightPhase phase)
    {
        if (_sample is not { } previous)
        {
            return;
        }

        // Both watched altitudes are checked only while airborne; crossing records survive ground
        // time until taxi-in or parking.
        if (!sample.OnGround)
        {
            Transition(10000d, StringTable.LoadString1770(), FlightPlan.Climb10000Flow,
                StringTable.LoadString1771(), FlightPlan.Descent10000Flow);
            Transition(TransitionAltitude, StringTable.LoadString1772(), FlightPlan.ClimbTransitionFlow,
                StringTable.LoadString1773(), FlightPlan.DescentTransitionFlow);
            // `is Climb or Cruise` is a single pattern, so the altitude test applies to both
            // phases.
            if (sample.Altitude >= 10000d && phase is FlightPhase.Climb or FlightPhase.Cruise)
            {
                // Climbing or cruising above 10,000 ft with this sign switch at 2 queues a
                // one-step flow that sets it to 1. Its guard requires the switch to still read 2.
                if (sample.GetSwitch(StringTable.LoadString1066()) == 2
                    && !_latched.Contains(StringTable.LoadString1774()))
                {
                    FlowStep[] signsStep =
                    [
                        new FlowStep(StringTable.LoadString1066(),
                            _ => 1,
                            state => state.GetSwitch(StringTable.LoadString1066()) == 2,
                            null,
                            null)
                    ];
                    // Latched only if queued. A rejected attempt, for example while disabled, is
                    // tried again on later frames.
                    if (TryQueueFlow(StringTable.LoadString1774(), signsStep, sample, null, null))
                    {
                        _latched.Add(StringTable.LoadString1774());
                    }
                }
            }
        }
        else
        {
            // Touching down re-arms the above-10,000 ft sign flow.
            _latched.Remove(StringTable.LoadString1774());
        }

        bool taxi = phase is FlightPhase.TaxiOut or FlightPhase.TaxiIn;
        bool taxiing = taxi && sample.OnGround;
        // Detects landing roll-out into taxi-in, using the phase from the previous call.
        bool arrived = _phase == FlightPhase.Landing && phase == FlightPhase.TaxiIn;
        _phase = phase;

        // After landing on the runway, the lights are marked on without queueing a flow, so the
        // on-runway branch below does not queue one. The hold timer later turns them off once the
        // aircraft leaves the runway.
        if (arrived && taxiing && (sample.OnRunway || (AtRunway?.Invoke(sample) ?? false)))
        {
            RunwayLightsOn = true;
        }

        // Leaving taxi, on ground or in the air, resets all runway-light state without queueing
        // anything.
        if (!taxiing)
        {
            RunwayLightsOn = false;
            _lightsStrobed = false;
            _strobedAt = null;
        }
        else if (sample.OnRunway || (AtRunway?.Invoke(sample) ?? false))
        {
            // On the runway the hold timer is reset. The lights-on flow is queued once per runway
            // entry, because RunwayLightsOn stays set until the timer or the end of taxi clears
            // it.
            _strobedAt = null;
            _lightsStrobed = false;
            if (!RunwayLightsOn)
            {
                RunwayLightsOn = true;
                TryQueueFlow(
                    $"{StringTable.LoadString1663()}{++_afterLanding}",
                    FlightPlan.RunwayLightsOnFlow,
                    sample,
                    StringTable.LoadString1768(),
                    StringTable.LoadString1769());
            }
        }
        else if (RunwayLightsOn && !_lightsStrobed)
        {
            // The hold starts on the first frame off the runway. After 5 s the lights-off flow for
            // the current taxi direction is queued.
            _strobedAt ??= sample.TimeUtc;
            if (sample.TimeUtc - _strobedAt >= RunwayLightHold)
            {
                RunwayLightsOn = false;
                _strobedAt = null;
                TryQueueFlow(
                    $"{StringTable.LoadString1775()}{_afterLanding}",
                    phase == FlightPhase.TaxiIn ? FlightPlan.TaxiInLightsOffFlow : FlightPlan.TaxiOutLightsOffFlow,
                    sample,
                    StringTable.LoadString1776(),
                    StringTable.LoadString1777());
            }
        }

        // Climbing or cruising re-arms the approach flow for the next arrival.
        if (phase is FlightPhase.Climb or FlightPhase.Cruise)
        {
            _latched.Remove(StringTable.LoadString1778());
        }

        // Runs once per arrival because Add is false while latched. It also re-arms the
        // above-10,000 ft sign flow.
        if (phase == FlightPhase.Approach && _latched.Add(StringTable.LoadString1778()))
        {
            _latched.Remove(StringTable.LoadString1774());
            FlowStep[] signsSteps =
            [
                new FlowStep(StringTable.LoadString1066(), 0, null, null),
                new FlowStep(StringTable.LoadString1067(), 0, null, null)
            ];
            // The descent steps are copied with a guard requiring altitude below 10,000 ft,
            // combined with each step's own guard. Such a step is skipped, not held, if the
            // aircraft is still higher when the flow reaches it.
            StartFlow(
                StringTable.LoadString1778(),
                signsSteps.Concat(FlightPlan.Descent10000Flow.Select(step => step with
                {
                    When = state => state.Altitude < 10000d && (step.When?.Invoke(state) ?? true)
                })));
        }

        // Gear extension while airborne, found by comparing with the previous sample.
        if (!sample.OnGround && sample.GearDown && !previous.GearDown)
        {
            StartFlow(
                $"{StringTable.LoadString1779()}{++_lightsOff}",
                FlightPlan.GearDownFlow);
        }

        // Gear retraction while airborne queues the gear-up flow under a new id.
        if (!sample.OnGround && previous.GearDown && !sample.GearDown)
        {
            _latched.Remove(StringTable.LoadString1780());
            StartFlow(
                $"{StringTable.LoadString1781()}{++_lightsOff}",
                FlightPlan.GearUpFlow);
        }

        // Taxi-in or parking clears latches and all crossing history, so the next flight starts
        // with no prior crossings.
        if (phase is FlightPhase.TaxiIn or FlightPhase.Parked)
        {
            _latched.Remove(StringTable.LoadString1778());
            _latched.Remove(StringTable.LoadString1774());
            _crossings.Clear();
            _wellAbove.Clear();
            _wellBelow.Clear();
        }

        // Works on the captured sample and previous sample. The upward test returns early, so a
        // single call counts at most one crossing. Example: descending through 10,000 ft to 9,900
        // ft and climbing back to 10,050 ft starts no climb flow, because 9,900 ft never reached
        // the 9,700 ft needed for the re-crossing to count.
        void Transition(double altitude, string upPrefix, FlowStep[] upSteps, string downPrefix, FlowStep[] downSteps)
        {
            _crossings.TryGetValue(altitude, out int lastCrossing);
            if (sample.Altitude >= altitude + AltitudeHysteresisFeet)
            {
                _wellAbove.Add(altitude);
            }

            if (sample.Altitude <= altitude - AltitudeHysteresisFeet)
            {
                _wellBelow.Add(altitude);
            }

            // The first crossing in either direction always counts; a repeat in the same direction
            // never does.
            if (previous.Altitude < altitude && sample.Altitude >= altitude && lastCrossing != 1
                && (lastCrossing == 0 || _wellBelow.Contains(altitude)))
            {
                _crossings[altitude] = 1;
                _wellAbove.Remove(altitude);
                _wellBelow.Remove(altitude);
                StartFlow($"{upPrefix}{StringTable.LoadString275()}{++_transitions}", upSteps);
                return;
            }

            if (previous.Altitude > altitude && sample.Altitude <= altitude && lastCrossing != -1
                && (lastCrossing == 0 || _wellAbove.Contains(altitude)))
            {
                _crossings[altitude] = -1;
                _wellAbove.Remove(altitude);
                _wellBelow.Remove(altitude);
                int count = ++_transitions;
                StartFlow($"{downPrefix}{StringTable.LoadString275()}{count}", downSteps);
                // Descending through 10,000 ft also queues a one-step flow that sets this sign
                // switch to 0.
                if (altitude == 10000d)
                {
                    StartFlow(
                        $"{StringTable.LoadString1791()}{count}",
                        new[] { new FlowStep(StringTable.LoadString1066(), 0, null, null) });
                }
            }
        }
    }

    /// <summary>
    /// Maps a switch and position to the spoken word used in command messages. Positions not listed
    /// for a switch fall to that switch's default phrase.
    /// </summary>
    public static string PhraseFor(string switchName, int position)
    {
        if (switchName == StringTable.LoadString1066() || switchName == StringTable.LoadString1067())
        {
            return position switch
            {
                0 => StringTable.LoadString260(),
                1 => StringTable.LoadString165(),
                _ => StringTable.LoadString1782()
            };
        }

        if (switchName == StringTable.LoadString1226())
        {
            return position switch
            {
                0 => StringTable.LoadString1784(),
                2 => StringTable.LoadString1783(),
                _ => StringTable.LoadString165()
            };
        }

        if (switchName == StringTable.LoadString1390()
            || switchName == StringTable.LoadString1391()
            || switchName == StringTable.LoadString1100())
        {
            return position switch
            {
                0 => StringTable.LoadString1786(),
                2 => StringTable.LoadString1785(),
                _ => StringTable.LoadString165()
            };
        }

        if (switchName == StringTable.LoadString1101())
        {
            return position switch
            {
                0 => StringTable.LoadString1787(),
                2 => StringTable.LoadString260(),
                _ => StringTable.LoadString165()
            };
        }

        if (switchName == StringTable.LoadString1128())
        {
            return position == 1 ? StringTable.LoadString1788() : StringTable.LoadString165();
        }

        if (switchName == StringTable.LoadString1289()
            || switchName == StringTable.LoadString1290()
            || switchName == StringTable.LoadString1099()
            || switchName == StringTable.LoadString18()
            || switchName == StringTable.LoadString19())
        {
            return position == 1 ? StringTable.LoadString260() : StringTable.LoadString165();
        }

        if (switchName == StringTable.LoadString1095())
        {
            return position == 0 ? StringTable.LoadString1782() : StringTable.LoadString165();
        }

        if (switchName == StringTable.LoadString659() || switchName == StringTable.LoadString1281())
        {
            return position == 0 ? StringTable.LoadString260() : StringTable.LoadString165();
        }

        if (switchName == StringTable.LoadString1096()
            || switchName == StringTable.LoadString1097()
            || switchName == StringTable.LoadString1098())
        {
            return position switch
            {
                0 => StringTable.LoadString260(),
                2 => StringTable.LoadString1782(),
                _ => StringTable.LoadString165()
            };
        }

        if (switchName == StringTable.LoadString1084()
            || switchName == StringTable.LoadString1082()
            || switchName == StringTable.LoadString1083())
        {
            return position switch
            {
                1 => StringTable.LoadString1782(),
                2 => StringTable.LoadString260(),
                _ => StringTable.LoadString165()
            };
        }

        if (switchName == StringTable.LoadString1026())
        {
            return position switch
            {
                1 => StringTable.LoadString1789(),
                2 => StringTable.LoadString1003(),
                _ => StringTable.LoadString165()
            };
        }

        if (switchName == StringTable.LoadString1293())
        {
            return position switch
            {
                0 => StringTable.LoadString260(),
                2 => StringTable.LoadString1790(),
                _ => StringTable.LoadString165()
            };
        }

        // Any switch not matched above is treated as a simple on/off switch: zero gets one phrase,
        // every other position the other.
        return position != 0 ? StringTable.LoadString260() : StringTable.LoadString165();
    }

    /// <summary>
    /// Progress of one queued flow. StepStartedUtc is set when the step's command is issued and
    /// null before. WaitStartedUtc runs only during a precondition wait.
    /// </summary>
    private sealed class PendingFlow
    {
        public required string FlowId;
        public required List<FlowStep> Steps;
        public int StepIndex;
        public TimeSpan? StepStartedUtc;
        public TimeSpan? WaitStartedUtc;
        public bool StepTargetMatched;
    }

    /// <summary>
    /// Every option defaults to true. ApplyOptions turns each false option, apart from CopilotFlows
    /// and AfterLanding, into switches added to Leaves.
    /// </summary>
    public readonly record struct FlowOptions(
        bool CopilotFlows = true,
        bool ExteriorLights = true,
        bool WingLights = true,
        bool Transponder = true,
        bool Autobrake = true,
        bool Signs = true,
        bool AfterLanding = true);
}

using System;
using System.Collections.Generic;
using System.Linq;
using Advisories;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound
{
    public sealed partial class CopilotSession
    {
        /// <summary>
        /// One simulator sample through the whole crew: the phase, the checklists, the first
        /// officer's flows, the callouts, the cabin crew, the step-climb advice and the monitors.
        /// Every line they say goes to Log.Lines.
        /// </summary>
        public void Advance(AircraftState state)
        {
            var progress = Checklists.Context;
            // The planned cruise is the one set by hand, else the FMS's, else the plan's.
            Phase.PlannedCruiseFt = Cruise.PlannedCruiseFt = progress.PlannedCruiseFt
                = ManualCruiseFt ?? _fmsCruiseFt ?? progress.Plan?.InitialAltitudeFt;
            var previous = _phase;
            var phase = _phase = Phase.UpdatePhase(state);
            OnFinal = RunwayFinal?.Invoke(state) ?? false;
            // What the callouts and the approach prompts take from the briefing and the approach.
            Callouts.Minimums = progress.Briefing.Minimums;
            Callouts.RunwayFinal = OnFinal;
            Callouts.NonPrecision = progress.ApproachHasGlideslope == false;
            Callouts.GustAdditive = BriefingText.GustFactor(progress.Briefing.DestinationWeather);
            if (_last == null)
            {
                Callouts.StartedInTheAir = !state.OnGround;
            }
            Approach.IsIls = progress.ApproachIsIls;
            Approach.HasGlideslope = progress.ApproachHasGlideslope;
            // The flight controls are watched while the engine start checklist is up, until each
            // was moved; its item waits for what is left.
            Ground.WatchingControls = Checklists.View?.Id == ChecklistRules.EngineStartChecklist.Id && !Ground.ControlsChecked;
            progress.FlightControlsToDo = Ground.WatchingControls ? string.Join(StringTable.LoadString49(), Ground.ControlsToDo) : null;
            Attendant.CabinAddonRunning = CabinAddon.Running;
            Standby.Observe(state);
            progress.StandbyAligning = Standby.GetRemainingTime(state) != null;

            UpdateLineUp(state, phase);
            UpdateGroundState(state, phase);
            CheckApuTakeoffData(state);
            MonitorEngineStart(state);

            Copy(Checklists.Lines, () => Checklists.Update(state, phase), Log.Lines);
            var callouts = Callouts.EvaluateCallouts(state, phase);
            Log.Lines.AddRange(callouts);
            UpdateFlapRetraction(state, callouts);
            Approach.Evaluate(state, phase);
            Copy(FirstOfficer.Calls, () => FirstOfficer.Update(state, phase), Log.Lines);
            Copy(Cruise.Lines, () => Cruise.Evaluate(state, phase, previous, state.Has(StringTable.LoadString11()) ? state[StringTable.LoadString11()] : 0), Log.Lines);
            if (Cruise.BeltsWanted is { } belts)
            {
                FirstOfficer.StartFlow($"{StringTable.TurbulenceBeltsFlow()}{state.TimeUtc.Ticks}", new[] { new FlowStep(StringTable.JN(), belts, null, null) });
            }
            _roughFlight |= Cruise.TurbulenceSigns;
            Copy(Ground.Lines, () => Ground.ProcessFrame(state, phase, progress.TakeoffFlapIndex), Log.Lines);
            if (Attendant.UpdateForPhase(state, phase) is { } reminder)
            {
                Log.Lines.Add(reminder);
            }
            Copy(Attendant.Lines, () => Attendant.UpdateCrewCalls(state, phase, progress), Log.Lines);
            Steps.Update(state, phase);
            Log.Lines.AddRange(Steps.Lines.Skip(_stepLinesSeen));
            _stepLinesSeen = Steps.Lines.Count;
            // An aborted step climb pauses the flight when the pilot asked for it.
            for (; _abortsSeen < Steps.Aborts.Count; _abortsSeen++)
            {
                if (PauseOnClimbAbort)
                {
                    Pauses.PostNotice(state, Steps.Aborts[_abortsSeen]);
                }
            }
            Copy(Situation.Lines, () => Situation.CheckBriefing(state, phase, progress, LinedUpOn, LinedUpNotPlanned, Log.Lines), Log.Lines);
            if (Wobble.Evaluate(state))
            {
                Pauses.PostNotice(state, Wobble.Why);
            }
            Log.Lines.AddRange(Alerts.Evaluate(state, phase, progress.Plan?.Destination, null));
            Copy(Pauses.Lines, () => Pauses.Update(state, phase), Log.Lines);
            Copy(Fuel.Journal, () => Fuel.Update(state, progress.Plan), Journal);
            Copy(Medical.Journal, () => Copy(Medical.Lines, () => Medical.UpdateForPhase(state, phase), Log.Lines), Journal);
            // No level-off reason: the sim rate is given back when the climb reason clears.
            Compression.Update(state, StepClimbMonitor.ResolveReason(state, phase == FlightPhase.Climb,
                phase is FlightPhase.Descent or FlightPhase.Approach, false));
            _last = state;
        }

        /// <summary>
        /// Runs one step and copies on to another list what its list gained since the last copy,
        /// so what was added between two samples is passed on too.
        /// </summary>
        private void Copy<T>(List<T> from, Action step, List<T> to)
        {
            step();
            _copied.TryGetValue(from, out int seen);
            to.AddRange(from.Skip(seen));
            _copied[from] = from.Count;
        }

        private readonly Dictionary<object, int> _copied = new();
        private int _abortsSeen;

        /// <summary>
        /// Take-off (LoadString1530) or arrival performance data from the flight bag. The
        /// take-off data is kept so that ResetForNextLeg can apply it again to the next leg.
        /// </summary>
        private void ApplyPerfData(string topic, string json)
        {
            if (TakeoffSetup.Parse(topic, json) is not { } setup)
            {
                return;
            }

            var progress = Checklists.Context;
            var briefing = progress.Briefing;
            var perf = Callouts.Perf.Clone();
            if (topic == StringTable.LoadString1530())
            {
                _pendingPerfJson = json;
                _perfSource = setup.TakeoffKey;
                perf.V1 = setup.V1Speed;
                perf.Vr = setup.VrSpeed;
                perf.V2 = setup.V2Speed;
                perf.Vfto = setup.FlexTemperature;
                perf.TakeoffEpr = setup.EnginePressureRatio;
                progress.TakeoffFlapIndex = setup.FlapDegrees;
                progress.TakeoffTrim = setup.Trim;
                progress.TakeoffDataArmed = setup.Armed;
                progress.TakeoffMismatches = setup.Mismatch;
                progress.DepPerfReady = setup.Sent || setup.Armed;
                DepPerfApuOn = setup.ApuOn;
                briefing.TakeoffRunway = setup.Runway ?? briefing.TakeoffRunway;
                briefing.TakeoffFlaps = setup.FlapDegrees?.ToString() ?? briefing.TakeoffFlaps;
            }
            else
            {
                perf.Vref = setup.Vref;
                perf.ArrVfto = setup.FlexTemperature;
                _arrivalPerfAirport = setup.Airport;
                briefing.ArrPerfRunway = setup.Runway;
                briefing.ArrPerfQnh = setup.QnhInHg;
                briefing.ArrPerfOatC = setup.OutsideAirTemp;
                briefing.Autobrake = setup.Autobrake ?? briefing.Autobrake;
                RefreshApproach();
            }

            Callouts.Perf = perf;
            progress.Perf = perf;
        }

        /// <summary>A new flight plan in the context: the pause and divert watch follows it and the briefing is built from it.</summary>
        public void ApplyPlan()
        {
            Pauses.Plan = Checklists.Context.Plan;
            PlanDropped = false;
            Checklists.Context.BuildBriefing();
        }

        /// <summary>Minimums set by hand; no FMS or simulator value overwrites them until cleared.</summary>
        public void SetMinimums(double? feet)
        {
            Checklists.Context.Briefing.Minimums = feet;
            _minimumsManual = feet.HasValue;
        }

        /// <summary>A missed-approach altitude set by hand; the FMS approach no longer replaces it.</summary>
        public void SetMissedApproachAltitude(double? feet)
        {
            Checklists.Context.Briefing.MissedApproachAltitude = feet;
            _missedApproachManual = feet.HasValue;
        }
    }
}

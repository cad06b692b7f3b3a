/*
 * Turns a stream of aircraft snapshots into cabin announcement commands. EvaluateSnapshot reads
 * one monitored value per snapshot, remembers it, and queues an announcement while the value stays
 * below 0.5, at most once per MinimumInterval. Finish emits one closing command from the last
 * remembered value and then resets the state. Every command is also kept in Commands.
 */
using System;
using System.Collections.Generic;
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb
{
    public sealed class CabinAnnouncer
    {
        public const string DisableVariable = "SIAI_CABIN_ANNOUNCEMENTS_DISABLE";

        public static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(60.0);
        double? m_earlierDoorState;
        TimeSpan? m_lastAnnouncement;

        public bool Enabled { get; set; } = true;

        public List<FoCommand> Commands { get; } = new List<FoCommand>();

        public List<FoCommand> EvaluateSnapshot(AircraftState monitor)
        {
            List<FoCommand> due = new List<FoCommand>();
            // A disabled announcer, or a snapshot without the value, returns an empty list and
            // leaves the remembered state untouched.
            if (!Enabled || !monitor.Has(StringTable.LoadString2306()))
                return due;

            double current = monitor[StringTable.LoadString2306()];
            double earlier = m_earlierDoorState ?? current;
            m_earlierDoorState = current;

            // With an announcement at 100 s, a qualifying snapshot at 150 s is skipped (50 < 60),
            // but one at 160 s announces.
            if (current < 0.5
                && (!m_lastAnnouncement.HasValue || monitor.TimeUtc - m_lastAnnouncement.Value >= MinimumInterval))
            {
                due.Add(Enqueue(monitor.TimeUtc, 1, StringTable.LoadString2307()));
                m_lastAnnouncement = monitor.TimeUtc;
            }

            return due;
        }

        public List<FoCommand> Finish(TimeSpan time)
        {
            List<FoCommand> due = new List<FoCommand>();
            if (m_earlierDoorState.HasValue && m_lastAnnouncement.HasValue)
            {
                double state = m_earlierDoorState.Value;
                // The closing value is the last state truncated to int, so 1.0 gives 1 and 0.3
                // gives 0; exactly 0.5 picks the second label.
                due.Add(Enqueue(time, (int)state, state > 0.5 ? StringTable.LoadString2309() : StringTable.LoadString2308()));
            }

            m_earlierDoorState = null;
            m_lastAnnouncement = null;
            return due;
        }

        private FoCommand Enqueue(TimeSpan time, int value, string label)
        {
            FoCommand command = new FoCommand(
                time,
                StringTable.LoadString2310(),
                value,
                $"{value}{StringTable.LoadString1315()}{StringTable.LoadString2310()}{StringTable.LoadString133()}",
                label);
            // This class only ever adds to Commands, so it grows across calls.
            Commands.Add(command);
            return command;
        }
    }
}

/*
 * One-shot gate that returns true for ten seconds after the device is first seen on the job tab
 * with autodetection. After that it latches false for good, and it does so at once if the job tab
 * becomes visible.
 */
using System;

namespace App.Efb
{
    public sealed class LoadGate
    {
        public const string LoadPlanPrompt = "Load your SimBrief plan";

        private DateTime? _deviceStillSince;
        private bool _jobPromptShown;

        public bool TryAcquire(bool deviceOnJobTab, bool jobTabVisible, bool autodetected, DateTime nowUtc)
        {
            if (_jobPromptShown)
                return false;

            if (jobTabVisible)
            {
                _jobPromptShown = true;
                return false;
            }

            if (_deviceStillSince is null)
            {
                if (!(deviceOnJobTab && autodetected))
                    return false;
                _deviceStillSince = nowUtc;
            }

            // Example: with the window opened at 0 s, a call at 9.9 s passes and a call at 10 s
            // latches.
            if (nowUtc - _deviceStillSince.Value >= RetryInterval)
            {
                _jobPromptShown = true;
                return false;
            }

            return true;
        }

        public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);
    }
}

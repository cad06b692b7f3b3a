/*
 * Turns aircraft state values into audio clip requests and per-channel volume levels.
 * BuildClipRequests remembers the voice and effect values from its previous call and asks for a
 * clip only when a value changes, so one instance must be reused across calls for that change
 * detection to work. BuildChannelLevels keeps no state: it returns three slots and puts the scaled
 * volume into at most one of them, chosen by the phase or by CountCabinChannels.
 */
using System;
using System.Collections.Generic;
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb;

public sealed class CrewPaxAudio {
  public enum Channel { Voice, Fx, Cabin }
  public sealed record ClipRequest(
      Channel Channel,
      int ClipId);

  public const string PaxNowCue = "L:GLOBALCREW_PAX_NOW";
  public const string PaxFxCue = "L:GLOBALCREW_PAX_FX";
  public const string CabinMuffleCue = "L:GLOBALCREW_CABIN_MUFFLE";
  /// <summary>
  /// Values seen on the previous call. Both start at 0, so the first positive value produces a
  /// request.
  /// </summary>
  private int lastVoiceClip, lastFxClip;

  public List<ClipRequest>
  BuildClipRequests(AircraftState state, string phase) {
    var requests = new List<ClipRequest>();
    int voice = state.HasValidValue(StringTable.LoadString349())
                    ? (int)Math.Round(state[StringTable.LoadString349()])
                    : 0;
    int fx = state.HasValidValue(StringTable.LoadString351())
                 ? (int)Math.Round(state[StringTable.LoadString351()])
                 : 0;
    // A request needs a changed, positive value outside the excluded phase. The clip id is the raw
    // value divided by 10 with integer division, so 47 becomes 4.
    if (voice != lastVoiceClip && voice > 0 && phase != StringTable.LoadString165())
      requests.Add(new ClipRequest(Channel.Voice, voice / 10));
    if (fx != lastFxClip && fx > 0 && phase != StringTable.LoadString165())
      requests.Add(new ClipRequest(Channel.Fx, fx / 10));
    // Stored even when the phase blocked the request, so a value that changed during the excluded
    // phase is not requested later unless it changes again.
    lastVoiceClip = voice;
    lastFxClip = fx;
    return requests;
  }

  public static double[] BuildChannelLevels(AircraftState state, string phase, int volume, bool muted) {
    var levels = new double[3];
    if (phase == StringTable.LoadString165() || muted)
      return levels;
    // Volume is clamped to 0..200 and scaled, so 150 gives 1.5, 250 gives 2.0 and -5 gives 0.
    double level = Math.Clamp(volume, 0, 200) / 100d;
    // CountCabinChannels returns 0..2, so the index always fits the three-slot array.
    int channel = phase == StringTable.LoadString261() ? 0 : CountCabinChannels(state);
    levels[channel] = level;
    return levels;
  }
  /// <summary>
  /// If either of the two flags is valid, counts how many exceed 0.5, giving 0, 1 or 2. Otherwise
  /// the third value is rounded and clamped, or 0 when it is invalid: for example, 2.6 rounds to 3
  /// and clamps to 2.
  /// </summary>
  public static int CountCabinChannels(AircraftState state) =>
      state.HasValidValue(StringTable.LoadString565()) || state.HasValidValue(StringTable.LoadString1994())
          ? (state.HasValidValue(StringTable.LoadString565()) && state[StringTable.LoadString565()] > 0.5 ? 1 : 0)
                + (state.HasValidValue(StringTable.LoadString1994()) && state[StringTable.LoadString1994()] > 0.5 ? 1 : 0)
          : !state.HasValidValue(StringTable.LoadString353()) ? 0 :
                                    Math.Clamp(
                                         (int)Math.Round(state[StringTable.LoadString353()]),
                                         0,
                                         2);
}

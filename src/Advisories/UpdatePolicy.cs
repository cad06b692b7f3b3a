using App.Text;

namespace Advisories;

/// <summary>
/// How an announced update is handled, given the user's setting.
/// </summary>
public static class UpdatePolicy
{
    public const string Ask = "ask";

    public const string Auto = "auto";

    public const string Off = "off";

    /// <summary>
    /// The setting itself when it is one of the two recognised values, otherwise the default.
    /// </summary>
    public static string NormalizeSetting(string? setting) => setting switch
    {
        not null when setting == StringTable.QH() || setting == StringTable.LoadString165() => setting,
        _ => StringTable.aev(),
    };

    /// <summary>
    /// What to do about an update announcement: nothing when no version is known, otherwise
    /// as the normalised setting says, asking when in doubt.
    /// </summary>
    public static Step ChooseStep(string? setting, string? version)
    {
        Step step;
        // With no version there is nothing to act on, whatever the setting.
        if (string.IsNullOrWhiteSpace(version))
        {
            step = Step.Quit;
        }
        else
        {
            string normalized = NormalizeSetting(setting);
            // The comparisons use the table values, not the Ask, Auto and Off constants declared
            // above.
            if (normalized == StringTable.LoadString165())
            {
                step = Step.Quit;
            }
            else if (normalized == StringTable.QH())
            {
                step = Step.Install;
            }
            else
            {
                step = Step.Ask;
            }
        }

        return step;
    }

    public static Step ChooseStep(string? setting, string? version, bool trustInstaller)
    {
        // trustInstaller overrides every setting, including the one that would otherwise quit.
        // Even so, there is never an install without a version.
        return trustInstaller && !string.IsNullOrWhiteSpace(version) ? Step.Install : ChooseStep(setting, version);
    }

    public static string FormatStatus(string? text)
    {
        return StringTable.LoadString222() + text + StringTable.aeW();
    }

    public static string FormatStatusDetail(string? text)
    {
        return StringTable.LoadString222() + text + StringTable.aew();
    }

    public static string FormatStatusHint(string? text)
    {
        return StringTable.aeX() + text + StringTable.aex();
    }

    public static bool IsKnownAnswer(string? value)
    {
        return value == StringTable.aeY() || value == StringTable.aey();
    }

    /// <summary>
    /// One progress line for a download. An unknown length (size null or zero) reads as
    /// started but never finished.
    /// </summary>
    public static string FormatProgress(string text, long soFar, long? size)
    {
        if (!(size is long length && length > 0L))
        {
            return StringTable.aeZ() + text + StringTable.Wb();
        }

        // Integer division truncates, so 999 of 1000 bytes shows 99 and 100 appears only once
        // soFar reaches size. The clamp keeps overruns and negative counts within 0 to 100.
        int percent = (int)System.Math.Clamp(soFar * 100L / length, 0L, 100L);
        if (percent < 100)
        {
            return $"{StringTable.aeZ()}{text}{StringTable.LoadString98()}{percent}{StringTable.aez()}";
        }

        // A full download switches to the finished wording instead of showing a percentage.
        return StringTable.aFA() + text + StringTable.Wb();
    }

    public static string FormatSettingLabel(string? setting, string text)
    {
        string normalized = NormalizeSetting(setting);
        if (normalized == StringTable.QH())
        {
            return StringTable.LoadString222() + text + StringTable.aFa();
        }

        if (normalized == StringTable.LoadString165())
        {
            return StringTable.LoadString222() + text + StringTable.aeE();
        }

        return StringTable.LoadString222() + text + StringTable.aFB();
    }

    public enum Step
    {
        Quit = 0,
        Ask = 1,
        Install = 2,
    }
}

/*
 * Decides what to do when the Immersive Cabin Experience add-on is found alongside Global Crew,
 * and holds the prompt and result texts for that choice. DecideStep maps the install state to one
 * Step, and FindFreeFolder picks an unused destination path when a folder is moved aside.
 */
using System.IO;
using App.Text;

namespace Aircraft.CabinSound;

public static class ConflictResolver
{
    public const string AskToken = "ask";
    public const string OwnCabinKey = "globalcrew";
    public const string ConflictingModShort = "ice";
    public const string AnyKey = "any";
    public const string DisabledFolderName = "Community_off";
    public const string ConflictTitle = "Immersive Cabin Experience is installed";
    public const string ConflictBody = "Global Crew now has its own cabin simulation, and it can't run alongside Immersive Cabin Experience: both would drive the same cabin lights, doors and meal orders.\n\nDo you want to switch Immersive Cabin Experience off? Global Crew moves its folder out of the Community folder into a Community_off folder beside it. Nothing is deleted or changed. To use it again later, move its folder back into the Community folder.";
    public const string SwitchOffButton = "Switch Immersive Cabin Experience off";
    public const string KeepButton = "Keep Immersive Cabin Experience";
    public const string SwitchOffResult = "Its folder is moved to Community_off, and Global Crew's own cabin runs from your next sim start.";
    public const string KeepResult = "Global Crew's own cabin stays off. Everything else in Global Crew works as usual.";
    public const string CreditsText = "Many thanks to Quietfinch: their add-on showed what a living cabin in the Global could be, and inspired Global Crew's own.";
    public const string RestoredResult = "Immersive Cabin Experience is back in the Community folder. It runs the cabin from your next sim start; Global Crew's cabin stays off.";
    public const string UnlinkedResult = "Global Crew's old link was taken out of Immersive Cabin Experience: its files are exactly as they came.";
    public enum Step
    {
        Nothing,
        Unlink,
        Ask,
        Park,
        Restore
    }

    /// <summary>
    /// Checks run in a fixed order, so earlier ones win: seen gives Nothing before anything else,
    /// and ice together with asked gives Unlink before link or where are looked at. Park needs link
    /// to equal AfterLink and where to be either ParkedWhere or a non-null value equal to iceword.
    /// Every other case with ice present ends in Ask.
    /// </summary>
    public static Step DecideStep(string link, bool ice, bool asked, bool always, string iceword, string where, bool seen)
    {
        if (seen) return Step.Nothing;
        if (ice && asked) return Step.Unlink;
        if (!ice) return Step.Nothing;
        if (link == StringTable.InSimLink()) return Step.Nothing;
        if (link == StringTable.AfterLink() && (where == StringTable.ParkedWhere() || where != null && where == iceword)) return Step.Park;
        return Step.Ask;
    }

    /// <summary>
    /// True only when ice is present and neither always nor asked is set.
    /// </summary>
    public static bool CanUnlinkSafely(bool ice, string link, bool asked, bool always) => ice && !always && !asked;
    /// <summary>
    /// Returns a path inside the OffFolder directory that sits beside folder's parent-level entry,
    /// named after the last segment of name, and appends a counter from 2 upward until taken
    /// reports the path free.
    /// </summary>
    public static string FindFreeFolder(string folder, string name, Func<string, bool> taken)
    {
        // Trailing separators are trimmed first so GetDirectoryName returns the parent and not
        // folder itself; a root with no parent falls back to folder.
        var up = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder)) ?? folder;
        var cut = Path.GetFileName(Path.TrimEndingDirectorySeparator(name));
        var where = Path.Combine(up, StringTable.OffFolder(), cut);
        // For example, if up/Off/pkg is taken, the next try is pkg + NumberPrefix + 2 +
        // LoadString133, then 3, and so on.
        for (int i = 2; taken(where); i++) where = Path.Combine(up, StringTable.OffFolder(), $"{cut}{StringTable.NumberPrefix()}{i}{StringTable.LoadString133()}");
        return where;
    }
}

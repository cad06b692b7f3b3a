/*
 * Derives the program's folder and file paths from one root: App and User subfolders of it, fixed
 * entries under each, and manual paths under the root itself. MigrateUserFiles moves user items
 * from the root into User. ListBaseFilesPresent reports which candidate names exist directly in
 * the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Text;

namespace App.Efb;

public sealed class FolderLayout
{
    private readonly string app;
    public string Base => app;
    public string App => System.IO.Path.Combine(Base, StringTable.LoadString1818());
    public string User => System.IO.Path.Combine(Base, StringTable.LoadString1819());
    public string Window => System.IO.Path.Combine(App, StringTable.LoadString1820());
    public string Voices => System.IO.Path.Combine(App, StringTable.LoadString1821());
    public string CabinSounds => System.IO.Path.Combine(App, StringTable.LoadString1822());
    public string Efb => System.IO.Path.Combine(App, StringTable.LoadString1823());
    public string Speech => System.IO.Path.Combine(App, StringTable.LoadString1824());
    public string Data => System.IO.Path.Combine(App, StringTable.LoadString1825());
    public string Settings => System.IO.Path.Combine(User, StringTable.LoadString234());
    public string Session => System.IO.Path.Combine(User, StringTable.LoadString236());
    public string OfpTimes => System.IO.Path.Combine(User, StringTable.LoadString1826());
    public string Log => System.IO.Path.Combine(User, StringTable.LoadString235());
    /// <summary>
    /// A new array is built on every access, and each second element is already joined to Base.
    /// </summary>
    public IReadOnlyList<(string Name, string RelPath)> Manuals => new[]
    {
        (StringTable.LoadString1827(), System.IO.Path.Combine(Base, StringTable.LoadString1828())),
        (StringTable.LoadString1829(), System.IO.Path.Combine(Base, StringTable.LoadString1830())),
        (StringTable.LoadString1831(), System.IO.Path.Combine(Base, StringTable.LoadString1832())),
        (StringTable.LoadString1833(), System.IO.Path.Combine(Base, StringTable.LoadString1834())),
    };

    public string Recordings => System.IO.Path.Combine(User, StringTable.LoadString1835());
    public string UpdateFolder => System.IO.Path.Combine(User, StringTable.LoadString1836());
    public string UserVoices => System.IO.Path.Combine(User, StringTable.LoadString1821());

    /// <summary>
    /// These are the names that Settings, Session, OfpTimes, Log and Recordings append to User, so
    /// migration puts each item where those properties look.
    /// </summary>
    public static readonly string[] UserFileNames = new[]
    {
        StringTable.LoadString234(),
        StringTable.LoadString236(),
        StringTable.LoadString1826(),
        StringTable.LoadString235(),
        StringTable.LoadString1835(),
    };

    public List<string> MigrateUserFiles()
    {
        var Moved = new List<string>();
        // User is created first so every move has a destination.
        Directory.CreateDirectory(User);

        foreach (var Name in UserFileNames)
        {
            string From = System.IO.Path.Combine(Base, Name);
            string To = System.IO.Path.Combine(User, Name);
            // An I/O or permission error skips only that item, so the remaining names are still
            // tried and only successful moves are returned.
            try
            {
                // An item already in User is never overwritten, and the root copy stays in place.
                if (File.Exists(From) && !File.Exists(To))
                {
                    File.Move(From, To);
                    Moved.Add(Name);
                }
                else if (Directory.Exists(From) && !Directory.Exists(To))
                {
                    // A name that is a directory rather than a file is moved whole.
                    Directory.Move(From, To);
                    Moved.Add(Name);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return Moved;
    }

    /// <summary>
    /// ListBaseFilesPresent checks these directly in Base, as a file or a directory. Several match
    /// leaf names that other properties place under App.
    /// </summary>
    public static readonly string[] BaseFileCandidates = new[]
    {
        StringTable.LoadString1837(),
        StringTable.LoadString1838(),
        StringTable.LoadString1839(),
        StringTable.LoadString1840(),
        StringTable.LoadString1841(),
        StringTable.LoadString1842(),
        StringTable.LoadString1825(),
        StringTable.LoadString1823(),
        StringTable.LoadString1821(),
        StringTable.LoadString1820(),
    };

    /// <summary>
    /// Trailing primary and alternate separators are trimmed, so Base never ends in one.
    /// </summary>
    public FolderLayout(string root) => app = root.TrimEnd(
        Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Keeps the candidate order and ignores entries inside App or User.
    /// </summary>
    public List<string> ListBaseFilesPresent() => BaseFileCandidates.Where(ExistsInBase).ToList();
    private bool ExistsInBase(string Name) => File.Exists(Path.Combine(Base, Name)) || Directory.Exists(Path.Combine(Base, Name));
}

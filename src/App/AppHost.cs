using App.Efb;

namespace App;

/// <summary>The program's folders; the start sets them before anything else reads them.</summary>
public static class AppHost
{
    public static FolderLayout Folders { get; set; } = new FolderLayout(AppContext.BaseDirectory);
}

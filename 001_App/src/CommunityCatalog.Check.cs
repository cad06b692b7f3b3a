using App.Text;

namespace App;

public static partial class CommunityCatalog
{
    /// <summary>
    /// The community service's check of a code. There is no such service here: the check always
    /// answers that the code could not be confirmed.
    /// </summary>
    public static Task<CommunityStatus> CheckAsync(string code, Action<string> log)
    {
        log(StringTable.CommunityCheckUnavailable() + code);
        return Task.FromResult(new CommunityStatus(code, StringTable.GetText33(), StringTable.CommunityCheckUnavailable()));
    }
}

using App.Text;

namespace App.Efb;

/// <summary>The cabin crew's alternative lines; CabinCallService picks one of each pair at random.</summary>
public static class CrewPhrases
{
    public static readonly string[] TakeoffReminders = [StringTable.TakeoffReminder1(), StringTable.TakeoffReminder2()];
    public static readonly string[] NotReadyChimeReplies = [StringTable.NotReadyChimeReply1(), StringTable.NotReadyChimeReply2()];
    public static readonly string[] ShortDistanceLines = [StringTable.ShortDistanceLine1(), StringTable.ShortDistanceLine2()];
    public static readonly string[] LongDistanceLines = [StringTable.LongDistanceLine1(), StringTable.LongDistanceLine2()];
}

using System.Collections.Generic;
using App.Text;

namespace App.Efb;
/// <summary>
/// Message ids that <see cref="MessageBuffer"/> handles specially.
/// </summary>
public static class MessageKinds
{
    /// <summary>
    /// Ids that are always released at once.
    /// </summary>
    public static readonly HashSet<string> PrimaryKinds = new()
    {
        StringTable.gH(), StringTable.gK(), StringTable.gL(), StringTable.LoadString114(), StringTable.gl(),
        StringTable.gm(), StringTable.gn(), StringTable.gO(), StringTable.gx(), StringTable.Hc(),
        StringTable.gZ(), StringTable.gJ(), StringTable.gj(), StringTable.gk(), StringTable.uz(),
        StringTable.Hj(), StringTable.gU(), StringTable.gu(), StringTable.gV(), StringTable.gM(),
        StringTable.HE(), StringTable.gz(), StringTable.gr(), StringTable.Ha(), StringTable.HQ(),
        StringTable.Hr(), StringTable.HW(), StringTable.hP(), StringTable.hp(), StringTable.hQ(),
        StringTable.hq(), StringTable.hR(), StringTable.hX(), StringTable.hx(), StringTable.hY(),
        StringTable.hy(), StringTable.qZ(),
    };

    /// <summary>
    /// Ids that are dropped once they have waited too long.
    /// </summary>
    public static readonly HashSet<string> DroppableKinds = new()
    {
        StringTable.gh(), StringTable.gp(), StringTable.HA(), StringTable.HB(), StringTable.Hb(),
        StringTable.HC(), StringTable.gI(), StringTable.HD(), StringTable.gR(), StringTable.gX(),
        StringTable.go(), StringTable.gP(), StringTable.gN(), StringTable.VA(), StringTable.Va(),
        StringTable.He(), StringTable.gT(), StringTable.gi(), StringTable.gt(), StringTable.gY(),
        StringTable.gy(), StringTable.Hd(), StringTable.gS(), StringTable.gv(), StringTable.gQ(),
        StringTable.gW(), StringTable.gq(), StringTable.gw(), StringTable.hr(), StringTable.hs(),
        StringTable.hT(), StringTable.ht(), StringTable.Op(),
    };
}

/*
 * Maps key strings to fixed Callout pairs in a static read-only table and looks them up by exact
 * key. It also exposes a fixed seven-second duration. The table is built once by the type
 * initializer when the class is first used and is not changed afterwards. FindCallout reads from
 * it.
 */
using System;
using System.Collections.Generic;
using App.Text;

namespace Advisories;

/// <summary>
/// Holds no per-instance state, so every caller shares the same table and duration. If any
/// StringTable call in the initializers throws, the type initializer fails and each later use of
/// the class raises TypeInitializationException.
/// </summary>
public static class CalloutLookup {
    /// <summary>
    /// Returns null when the key is absent, because GetValueOrDefault yields the default of the
    /// reference type Callout, so callers must check for null before reading Where or What.
    /// Matching uses the dictionary's default string comparer, which is ordinal and case-sensitive:
    /// a key that differs only in letter case or surrounding spaces finds nothing. A null key does
    /// not give null; the dictionary lookup throws ArgumentNullException for it.
    /// </summary>
    public static Callout FindCallout(string s) => Callouts.GetValueOrDefault(s);

    /// <summary>
    /// A single TimeSpan of seven seconds, created with the class and shared by every reader.
    /// </summary>
    public static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(7);

    /// <summary>
    /// Entries are set through indexer assignment, so if two StringTable calls returned the same
    /// key, the later entry would silently replace the earlier one instead of throwing as Add
    /// would. Each new entry therefore needs a key distinct from all others. Values are shared
    /// between keys: the acQ Where text appears under four keys and adW under three. The aDJ/aDj
    /// and aDK/aDk pairs each appear under two keys, as do the aDH and adt Where texts. The
    /// read-only interface offers no mutators, and Callout's positional properties are init-only.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Callout> Callouts = new Dictionary<string, Callout> {
        [StringTable.Ld()] = new(StringTable.acL(), StringTable.acl()),
        [StringTable.mD()] = new(StringTable.acM(), StringTable.acm()),
        [StringTable.My()] = new(StringTable.acN(), StringTable.acn()),
        [StringTable.lj()] = new(StringTable.acO(), StringTable.aco()),
        [StringTable.LR()] = new(StringTable.acP(), StringTable.acp()),
        [StringTable.lb()] = new(StringTable.acQ(), StringTable.acq()),
        [StringTable.MN()] = new(StringTable.acR(), StringTable.acr()),
        [StringTable.Mj()] = new(StringTable.acS(), StringTable.acs()),
        [StringTable.kY()] = new(StringTable.acT(), StringTable.act()),
        [StringTable.lO()] = new(StringTable.acU(), StringTable.acu()),
        [StringTable.MZ()] = new(StringTable.acV(), StringTable.acv()),
        [StringTable.Mb()] = new(StringTable.acW(), StringTable.acw()),
        [StringTable.Ls()] = new(StringTable.acX(), StringTable.acx()),
        [StringTable.lX()] = new(StringTable.acY(), StringTable.acy()),
        [StringTable.mC()] = new(StringTable.acZ(), StringTable.acz()),
        [StringTable.LQ()] = new(StringTable.aDA(), StringTable.aDa()),
        [StringTable.Lm()] = new(StringTable.aDB(), StringTable.aDb()),
        [StringTable.lm()] = new(StringTable.aDC(), StringTable.aDc()),
        [StringTable.Ln()] = new(StringTable.aDD(), StringTable.aDd()),
        [StringTable.Lp()] = new(StringTable.aDE(), StringTable.aDe()),
        [StringTable.LW()] = new(StringTable.aDF(), StringTable.aDf()),
        [StringTable.LS()] = new(StringTable.aDG(), StringTable.aDg()),
        [StringTable.kv()] = new(StringTable.aDH(), StringTable.aDh()),
        [StringTable.Lv()] = new(StringTable.aDI(), StringTable.aDi()),
        [StringTable.Mn()] = new(StringTable.aDJ(), StringTable.aDj()),
        [StringTable.lK()] = new(StringTable.aDK(), StringTable.aDk()),
        [StringTable.kQ()] = new(StringTable.aDL(), StringTable.aDl()),
        [StringTable.LA()] = new(StringTable.acQ(), StringTable.aDM()),
        [StringTable.lt()] = new(StringTable.aDm(), StringTable.aDN()),
        [StringTable.lZ()] = new(StringTable.aDn(), StringTable.aDO()),
        [StringTable.kt()] = new(StringTable.aDo(), StringTable.aDP()),
        [StringTable.lU()] = new(StringTable.aDp(), StringTable.aDQ()),
        [StringTable.Lr()] = new(StringTable.aDq(), StringTable.aDR()),
        [StringTable.ML()] = new(StringTable.aDr(), StringTable.aDS()),
        [StringTable.lz()] = new(StringTable.aDs(), StringTable.aDT()),
        [StringTable.lH()] = new(StringTable.aDt(), StringTable.aDU()),
        [StringTable.Lx()] = new(StringTable.aDu(), StringTable.aDV()),
        [StringTable.Lo()] = new(StringTable.aDv(), StringTable.aDW()),
        [StringTable.Le()] = new(StringTable.aDw(), StringTable.aDX()),
        [StringTable.kR()] = new(StringTable.aDx(), StringTable.aDY()),
        [StringTable.mg()] = new(StringTable.aDJ(), StringTable.aDj()),
        [StringTable.Mm()] = new(StringTable.aDy(), StringTable.aDZ()),
        [StringTable.MF()] = new(StringTable.aDz(), StringTable.adA()),
        [StringTable.ks()] = new(StringTable.ada(), StringTable.adB()),
        [StringTable.kX()] = new(StringTable.adb(), StringTable.adC()),
        [StringTable.LC()] = new(StringTable.adc(), StringTable.adD()),
        [StringTable.kr()] = new(StringTable.add(), StringTable.adE()),
        [StringTable.LF()] = new(StringTable.ade(), StringTable.adF()),
        [StringTable.Ll()] = new(StringTable.adf(), StringTable.adG()),
        [StringTable.lJ()] = new(StringTable.adg(), StringTable.adH()),
        [StringTable.MI()] = new(StringTable.adh(), StringTable.adI()),
        [StringTable.LT()] = new(StringTable.adi(), StringTable.adJ()),
        [StringTable.lC()] = new(StringTable.acQ(), StringTable.adj()),
        [StringTable.kW()] = new(StringTable.adK(), StringTable.adk()),
        [StringTable.la()] = new(StringTable.adL(), StringTable.adl()),
        [StringTable.lB()] = new(StringTable.acQ(), StringTable.adM()),
        [StringTable.mf()] = new(StringTable.aDK(), StringTable.aDk()),
        [StringTable.Mc()] = new(StringTable.adm(), StringTable.adN()),
        [StringTable.lv()] = new(StringTable.adn(), StringTable.adO()),
        [StringTable.ku()] = new(StringTable.ado(), StringTable.adP()),
        [StringTable.lx()] = new(StringTable.adp(), StringTable.adQ()),
        [StringTable.LZ()] = new(StringTable.adq(), StringTable.adR()),
        [StringTable.lG()] = new(StringTable.adr(), StringTable.adS()),
        [StringTable.LU()] = new(StringTable.ads(), StringTable.adT()),
        [StringTable.lS()] = new(StringTable.adt(), StringTable.adU()),
        [StringTable.MW()] = new(StringTable.adt(), StringTable.adu()),
        [StringTable.mc()] = new(StringTable.adV(), StringTable.adv()),
        [StringTable.kN()] = new(StringTable.adW(), StringTable.adw()),
        [StringTable.Mo()] = new(StringTable.adX(), StringTable.adx()),
        [StringTable.md()] = new(StringTable.adY(), StringTable.ady()),
        [StringTable.lE()] = new(StringTable.adZ(), StringTable.adz()),
        [StringTable.Ly()] = new(StringTable.aEA(), StringTable.aEa()),
        [StringTable.lp()] = new(StringTable.aEB(), StringTable.aEb()),
        [StringTable.kP()] = new(StringTable.adW(), StringTable.aEC()),
        [StringTable.MY()] = new(StringTable.aEc(), StringTable.aED()),
        [StringTable.kO()] = new(StringTable.aEd(), StringTable.aEE()),
        [StringTable.Mh()] = new(StringTable.aEe(), StringTable.aEF()),
        [StringTable.LH()] = new(StringTable.aEf(), StringTable.aEG()),
        [StringTable.le()] = new(StringTable.aEg(), StringTable.aEH()),
        [StringTable.li()] = new(StringTable.aEh(), StringTable.aEI()),
        [StringTable.mb()] = new(StringTable.aEi(), StringTable.aEJ()),
        [StringTable.MS()] = new(StringTable.aEj(), StringTable.aEK()),
        [StringTable.LY()] = new(StringTable.aEk(), StringTable.aEL()),
        [StringTable.LB()] = new(StringTable.aEl(), StringTable.aEM()),
        [StringTable.kZ()] = new(StringTable.aEm(), StringTable.aEN()),
        [StringTable.lr()] = new(StringTable.aEn(), StringTable.aEO()),
        [StringTable.lQ()] = new(StringTable.aDH(), StringTable.aEo()),
        [StringTable.Lf()] = new(StringTable.aEP(), StringTable.aEp()),
        [StringTable.lY()] = new(StringTable.aEQ(), StringTable.aEq()),
        [StringTable.LK()] = new(StringTable.adW(), StringTable.aER()),
        [StringTable.lA()] = new(StringTable.aEr(), StringTable.aES()),
        [StringTable.lD()] = new(StringTable.aEs(), StringTable.aET()),
        [StringTable.LJ()] = new(StringTable.aEt(), StringTable.aEU()),
        [StringTable.LD()] = new(StringTable.aEu(), StringTable.aEV()),
        [StringTable.lc()] = new(StringTable.aEv(), StringTable.aEW()),
        [StringTable.Lk()] = new(StringTable.aEw(), StringTable.aEX()),
        [StringTable.lF()] = new(StringTable.aEx(), StringTable.aEY()),
        [StringTable.lL()] = new(StringTable.aEy(), StringTable.aEZ()),
        [StringTable.LX()] = new(StringTable.aEz(), StringTable.aeA()),
        [StringTable.ld()] = new(StringTable.aea(), StringTable.aeB()),
        [StringTable.lM()] = new(StringTable.aeb(), StringTable.aeC()),
        [StringTable.MC()] = new(StringTable.aec(), StringTable.aeD()),
    };
}

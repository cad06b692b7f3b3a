using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace Aircraft.CabinSound;

/// <summary>A switch the first officer moves: its spoken label and the simulator command that sets it.</summary>
public sealed record SwitchSpec(string Switch, string Label)
{
    /// <summary>The command in the form CabinAnnouncer writes: the target, then the switch variable.</summary>
    public string Describe(int target, int? before) => $"{target}{StringTable.LoadString1315()}{Switch}{StringTable.LoadString133()}";
}

/// <summary>Every switch that a checklist step or a first-officer flow sets.</summary>
public static class SwitchTable
{
    /// <summary>
    /// Keyed by the Switch variable. When two entries share a variable, GroupBy keeps them in
    /// listed order and First takes the earliest, so a later duplicate and its label are dropped
    /// rather than making ToDictionary throw. To change a label, edit the first entry for that
    /// variable. The table is built once at type initialization, so an exception from any
    /// StringTable call here surfaces as a TypeInitializationException.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SwitchSpec> Specs = new[]
    {
        new SwitchSpec(StringTable.LoadString18(), StringTable.SwitchLabel18()),
        new SwitchSpec(StringTable.LoadString19(), StringTable.SwitchLabel19()),
        new SwitchSpec(StringTable.LoadString555(), StringTable.SwitchLabel555()),
        new SwitchSpec(StringTable.LoadString880(), StringTable.SwitchLabel880()),
        new SwitchSpec(StringTable.LoadString924(), StringTable.SwitchLabel924()),
        new SwitchSpec(StringTable.LoadString962(), StringTable.SwitchLabel962()),
        new SwitchSpec(StringTable.LoadString963(), StringTable.SwitchLabel963()),
        new SwitchSpec(StringTable.LoadString978(), StringTable.SwitchLabel978()),
        new SwitchSpec(StringTable.LoadString979(), StringTable.SwitchLabel979()),
        new SwitchSpec(StringTable.LoadString980(), StringTable.SwitchLabel980()),
        new SwitchSpec(StringTable.LoadString1026(), StringTable.SwitchLabel1026()),
        new SwitchSpec(StringTable.LoadString1066(), StringTable.SwitchLabel1066()),
        new SwitchSpec(StringTable.LoadString1067(), StringTable.SwitchLabel1067()),
        new SwitchSpec(StringTable.LoadString1094(), StringTable.SwitchLabel1094()),
        new SwitchSpec(StringTable.LoadString1095(), StringTable.SwitchLabel1095()),
        new SwitchSpec(StringTable.LoadString1096(), StringTable.SwitchLabel1096()),
        new SwitchSpec(StringTable.LoadString1097(), StringTable.SwitchLabel1097()),
        new SwitchSpec(StringTable.LoadString1098(), StringTable.SwitchLabel1098()),
        new SwitchSpec(StringTable.LoadString1099(), StringTable.SwitchLabel1099()),
        new SwitchSpec(StringTable.LoadString1100(), StringTable.SwitchLabel1100()),
        new SwitchSpec(StringTable.LoadString1101(), StringTable.SwitchLabel1101()),
        new SwitchSpec(StringTable.LoadString1102(), StringTable.SwitchLabel1102()),
        new SwitchSpec(StringTable.LoadString1128(), StringTable.SwitchLabel1128()),
        new SwitchSpec(StringTable.LoadString1149(), StringTable.SwitchLabel1149()),
        new SwitchSpec(StringTable.LoadString1177(), StringTable.SwitchLabel1177()),
        new SwitchSpec(StringTable.LoadString1185(), StringTable.SwitchLabel1185()),
        new SwitchSpec(StringTable.LoadString1186(), StringTable.SwitchLabel1186()),
        new SwitchSpec(StringTable.LoadString1189(), StringTable.SwitchLabel1189()),
        new SwitchSpec(StringTable.LoadString1226(), StringTable.SwitchLabel1226()),
        new SwitchSpec(StringTable.LoadString1285(), StringTable.SwitchLabel1285()),
        new SwitchSpec(StringTable.LoadString1286(), StringTable.SwitchLabel1286()),
        new SwitchSpec(StringTable.LoadString1287(), StringTable.SwitchLabel1287()),
        new SwitchSpec(StringTable.LoadString1288(), StringTable.SwitchLabel1288()),
        new SwitchSpec(StringTable.JN(), StringTable.SwitchLabelJN()),
        new SwitchSpec(StringTable.MT(), StringTable.SwitchLabelMT()),
        new SwitchSpec(StringTable.MU(), StringTable.SwitchLabelMU()),
        new SwitchSpec(StringTable.Ms(), StringTable.SwitchLabelMs()),
        new SwitchSpec(StringTable.Mt(), StringTable.SwitchLabelMt()),
        new SwitchSpec(StringTable.kB(), StringTable.SwitchLabelkB()),
        new SwitchSpec(StringTable.kE(), StringTable.SwitchLabelkE()),
        new SwitchSpec(StringTable.ke(), StringTable.SwitchLabelke()),    }.GroupBy(spec => spec.Switch).ToDictionary(group => group.Key, group => group.First());

    /// <summary>
    /// The same dictionary instance as Specs.
    /// </summary>
    public static IReadOnlyDictionary<string, SwitchSpec> Entries => Specs;
}

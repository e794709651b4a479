// Stand-in of the Windows Firewall's COM objects for machines without them: the policy, its rules
// and a rule, kept in firewall-rules.txt in the working directory so that a run sees what an
// earlier one changed. One rule a line, its fields tab-separated in the order of Fields below.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Stands in for HNetCfg.FwPolicy2: a new policy reads the rules file.
/// </summary>
class FirewallPolicy
{
    public FirewallRules Rules { get; } = new FirewallRules();
}

/// <summary>
/// Stands in for the policy's rule collection; Add, and every change to a rule in it, writes the file back.
/// </summary>
class FirewallRules : IEnumerable
{
    private const string FileName = "firewall-rules.txt";

    private readonly List<FirewallRule> rules = new List<FirewallRule>();

    public FirewallRules()
    {
        // No file: no rules.
        if (!File.Exists(FileName)) return;
        foreach (string line in File.ReadAllLines(FileName))
            rules.Add(new FirewallRule(this, line.Split('\t')));
    }

    public void Add(object rule)
    {
        FirewallRule added = (FirewallRule)rule;
        added.Owner = this;
        rules.Add(added);
        Save();
    }

    public void Save()
    {
        File.WriteAllLines(FileName, rules.Select(rule => string.Join("\t", rule.Fields)));
    }

    public IEnumerator GetEnumerator()
    {
        return rules.GetEnumerator();
    }
}

/// <summary>
/// Stands in for HNetCfg.FWRule; its values are kept as the text of their fields in the rules file.
/// </summary>
class FirewallRule
{
    // Name, Description, ApplicationName, Protocol, Direction, Action, Profiles, RemoteAddresses, Grouping, Enabled
    public readonly string[] Fields = { "", "", "", "0", "0", "0", "0", "", "", "False" };
    public FirewallRules Owner;

    public FirewallRule()
    {
    }

    public FirewallRule(FirewallRules owner, string[] fields)
    {
        Owner = owner;
        Fields = fields;
    }

    public string Name { get { return Fields[0]; } set { Change(0, value); } }
    public string Description { get { return Fields[1]; } set { Change(1, value); } }
    // A rule with no program reads null, as the real one does.
    public string ApplicationName { get { return Fields[2] == "" ? null : Fields[2]; } set { Change(2, value); } }
    public int Protocol { get { return int.Parse(Fields[3]); } set { Change(3, value.ToString()); } }
    public int Direction { get { return int.Parse(Fields[4]); } set { Change(4, value.ToString()); } }
    public int Action { get { return int.Parse(Fields[5]); } set { Change(5, value.ToString()); } }
    public int Profiles { get { return int.Parse(Fields[6]); } set { Change(6, value.ToString()); } }
    public string RemoteAddresses { get { return Fields[7]; } set { Change(7, value); } }
    public string Grouping { get { return Fields[8]; } set { Change(8, value); } }
    public bool Enabled { get { return bool.Parse(Fields[9]); } set { Change(9, value.ToString()); } }

    private void Change(int field, string value)
    {
        Fields[field] = value ?? "";
        // Only a rule already in the collection is written back; a new one is written by Add.
        Owner?.Save();
    }
}

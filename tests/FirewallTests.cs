/*
 * Tests drive Firewall against the file-backed rule classes: each test writes firewall-rules.txt
 * as its input, calls Check, AllowOnPrivateNetworks or NetworkCategory, then asserts on the
 * returned Status or reads the file back through Fields. Rule builds lines in the order
 * FirewallRule reads them, so a rule written here loads exactly as if an earlier run had saved it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Runs Firewall as the program does, each test writing the stand-in's rules file that is its input.
/// All tests that touch that file sit in this one class, since xunit runs classes in parallel.
/// </summary>
public class FirewallTests
{
    private const string RulesFile = "firewall-rules.txt";
    private const string ProgramPath = "/opt/app/Desktop";

    // A rule line in the stand-in's field order: Name, Description, ApplicationName, Protocol,
    // Direction, Action, Profiles, RemoteAddresses, Grouping, Enabled.
    static string Rule(string name, string application, int direction, int action, bool enabled)
    {
        // Protocol is fixed at "6", Profiles at "7", RemoteAddresses at "*" and Grouping empty;
        // Join turns the bool into "True" or "False", the text bool.Parse in FirewallRule expects.
        return string.Join("\t", name, "", application, "6", direction, action, "7", "*", "", enabled);
    }

    static string[] Fields(string name)
    {
        // Single throws when the name is missing or appears twice, so every lookup also asserts
        // that exactly one line has that name.
        return File.ReadAllLines(RulesFile).Select(line => line.Split('\t')).Single(fields => fields[0] == name);
    }

    [Fact]
    public void CheckFindsTheProgramsBlockRuleAndTheNamedRule()
    {
        File.WriteAllLines(RulesFile, new[]
        {
            Rule("disabled", ProgramPath, 1, 0, false),
            Rule("outbound", ProgramPath, 2, 0, true),
            Rule("other program", "/usr/bin/other", 1, 0, true),
            Rule("no program", "", 1, 0, true),
        });
        // None of these four should count: one is disabled, one is outbound (direction 2), one
        // names another program, one names none; and no rule has Firewall.RuleName yet.
        Firewall.Status status = Firewall.Check(ProgramPath, "198.51.100.7");
        Assert.False(status.BlockRule);
        Assert.False(status.AllowRule);

        string home = Environment.GetEnvironmentVariable("HOME");
        File.AppendAllLines(RulesFile, new[]
        {
            Rule("block", "%HOME%/DESKTOP", 1, 0, true),
            Rule(Firewall.RuleName, "", 1, 0, true),
        });
        // The block rule is expected to match home + "/Desktop" although it is written with %HOME%
        // and in upper case.
        status = Firewall.Check(home + "/Desktop", "198.51.100.7");
        Assert.True(status.BlockRule);
        Assert.True(status.AllowRule);
        Assert.Null(status.Error);
    }

    [Fact]
    public void AllowOnPrivateNetworksWritesTheRuleAndDisablesTheProgramsBlockRules()
    {
        File.WriteAllLines(RulesFile, new[]
        {
            Rule("block", ProgramPath, 1, 0, true),
            Rule("other program", "/usr/bin/other", 1, 0, true),
        });
        Assert.Equal(0, Firewall.AllowOnPrivateNetworks(ProgramPath));

        string[] allow = Fields(Firewall.RuleName);
        Assert.Equal(ProgramPath, allow[2]);
        // Fields 3 to 7 in order: protocol 6, direction 1, action 1, profiles 2, remote addresses
        // LocalSubnet.
        Assert.Equal(new[] { "6", "1", "1", "2", "LocalSubnet" }, allow.Skip(3).Take(5));
        Assert.Equal("True", allow[9]);
        Assert.Equal("False", Fields("block")[9]);
        Assert.Equal("True", Fields("other program")[9]);
    }

    [Fact]
    public void AllowOnPrivateNetworksResetsAHandEditedRuleInPlace()
    {
        File.WriteAllLines(RulesFile, new[] { Rule(Firewall.RuleName, "/usr/bin/other", 2, 0, false) });
        Firewall.AllowOnPrivateNetworks(ProgramPath);

        // A single line shows the existing rule was overwritten rather than a second one added.
        Assert.Single(File.ReadAllLines(RulesFile));
        string[] allow = Fields(Firewall.RuleName);
        Assert.Equal(new[] { ProgramPath, "6", "1", "1", "2", "LocalSubnet" }, allow.Skip(2).Take(6));
        Assert.Equal("True", allow[9]);
    }

    [Fact]
    public void NetworkCategoryIsUnknownWithoutAnAdapterForTheAddress()
    {
        File.WriteAllLines(RulesFile, new string[0]);
        // Both an empty address and one no adapter holds give -1.
        Assert.Equal(-1, Firewall.NetworkCategory(""));
        Assert.Equal(-1, Firewall.NetworkCategory("198.51.100.7"));
        Firewall.Status status = Firewall.Check(ProgramPath, "198.51.100.7");
        Assert.False(status.PublicNetwork);
        Assert.Null(status.Error);
    }

    [Fact]
    public void CheckKeepsTheFlagsReadBeforeAnError()
    {
        // Here adapter ids are names, not GUIDs, so an address this machine holds fails after the rules were read.
        File.WriteAllLines(RulesFile, new[] { Rule("block", ProgramPath, 1, 0, true) });
        Firewall.Status status = Firewall.Check(ProgramPath, "127.0.0.1");
        Assert.StartsWith("FormatException: ", status.Error);
        // BlockRule is still true although the later step failed.
        Assert.True(status.BlockRule);
        Assert.False(status.PublicNetwork);
    }
}

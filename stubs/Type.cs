// Stand-in of the Windows Firewall's COM objects for machines without them: hands Firewall.cs the
// classes in FirewallPolicy.cs for the firewall's ProgIDs. Compiled in only off Windows.
using System;

/// <summary>
/// Takes the place of System.Type for Firewall.cs, which sits in the global namespace and so binds its Type calls here.
/// </summary>
static class Type
{
    public static System.Type GetTypeFromProgID(string progID, bool throwOnError)
    {
        if (progID == "HNetCfg.FwPolicy2") return typeof(FirewallPolicy);
        if (progID == "HNetCfg.FWRule") return typeof(FirewallRule);
        return System.Type.GetTypeFromProgID(progID, throwOnError);
    }

    public static System.Type GetTypeFromCLSID(Guid clsid, bool throwOnError)
    {
        // The Network List Manager has no stand-in.
        return System.Type.GetTypeFromCLSID(clsid, throwOnError);
    }
}

using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Reads and creates the Windows Firewall inbound rule that lets the phone reach this app on private networks.
/// Inbound block rules for the same program are reported by Check and disabled by AllowOnPrivateNetworks.
/// </summary>
static class Firewall
{
    public const string RuleName = "FPV Phone Controller (private network)";

    private const int Inbound = 1;  // NET_FW_RULE_DIR_IN
    private const int Block = 0;    // NET_FW_ACTION_BLOCK
    private const int Allow = 1;    // NET_FW_ACTION_ALLOW
    private const int Tcp = 6;
    private const int PrivateProfile = 0x2; // NET_FW_PROFILE2_PRIVATE

    // The firewall COM objects are reached late-bound through IDispatch.
    static object Get(object target, string name)
    {
        return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);
    }

    static void Set(object target, string name, object value)
    {
        target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, new object[] { value });
    }

    static object Call(object target, string name)
    {
        return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, null);
    }

    static object Policy()
    {
        // ProgID lookup throws when the firewall COM class is not registered, so callers get an
        // exception instead of a null policy.
        return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
    }

    static bool SameProgram(object rule, string program)
    {
        // Rules with no program path return null here and are treated as not matching.
        string application = Get(rule, "ApplicationName") as string;
        // Stored paths may contain environment variables such as %ProgramFiles%, so they are
        // expanded before an ordinal, case-insensitive comparison with the full program path.
        return application != null
            && string.Equals(Environment.ExpandEnvironmentVariables(application), program, StringComparison.OrdinalIgnoreCase);
    }

    public class Status
    {
        /// <summary>An enabled inbound block rule exists for this program.</summary>
        public bool BlockRule;
        /// <summary>The adapter holding the control address is assigned to the Public profile.</summary>
        public bool PublicNetwork;
        public bool AllowRule;
        public string Error;
    }

    public static Status Check(string program, string address)
    {
        Status status = new Status();
        try
        {
            object policy = Policy();
            foreach (object rule in (IEnumerable)Get(policy, "Rules"))
            {
                if (!Convert.ToBoolean(Get(rule, "Enabled"))) continue;
                if (Convert.ToInt32(Get(rule, "Direction")) != Inbound) continue;

                // A rule carrying our name counts as the allow rule whatever its action, profile
                // or program.
                if (Convert.ToString(Get(rule, "Name")) == RuleName)
                    status.AllowRule = true;
                else if (Convert.ToInt32(Get(rule, "Action")) == Block && SameProgram(rule, program))
                    status.BlockRule = true;
            }

            // Only category 0 sets the flag; -1, where no adapter or connection matched, leaves
            // PublicNetwork false.
            status.PublicNetwork = NetworkCategory(address) == 0; // NLM_NETWORK_CATEGORY_PUBLIC
        }
        catch (Exception exception)
        {
            // Any COM or reflection failure is reported in Error; flags set before the failure
            // keep their values.
            status.Error = exception.GetType().Name + ": " + exception.Message;
        }
        return status;
    }

    /// <summary>
    /// The category Windows assigns to the network of the adapter holding the address, or -1 if it cannot be established.
    /// </summary>
    public static int NetworkCategory(string address)
    {
        if (string.IsNullOrEmpty(address)) return -1;

        Guid adapter = Guid.Empty;
        foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are matched, compared as dotted text, so the address must be
                // in that exact form.
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork
                    && unicast.Address.ToString() == address)
                    adapter = new Guid(network.Id);
            }
        }
        if (adapter == Guid.Empty) return -1;

        // NetworkListManager
        object manager = Activator.CreateInstance(Type.GetTypeFromCLSID(
            new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true));
        foreach (object connection in (IEnumerable)Call(manager, "GetNetworkConnections"))
        {
            if ((Guid)Call(connection, "GetAdapterId") == adapter)
                return Convert.ToInt32(Call(Call(connection, "GetNetwork"), "GetCategory"));
        }
        return -1;
    }

    /// <summary>
    /// Creates or updates the inbound allow rule for private networks and disables every enabled inbound block
    /// rule for this program.
    /// </summary>
    public static int AllowOnPrivateNetworks(string program)
    {
        object policy = Policy();
        object rules = Get(policy, "Rules");

        object existing = null;
        // Matching rules are only disabled, never deleted, so the change can be reversed in the
        // firewall console.
        foreach (object rule in (IEnumerable)rules)
        {
            // An existing rule is matched by name alone and then overwritten, so a rule edited by
            // hand is reset to these settings.
            if (Convert.ToString(Get(rule, "Name")) == RuleName)
                existing = rule;
            else if (Convert.ToInt32(Get(rule, "Direction")) == Inbound
                     && Convert.ToInt32(Get(rule, "Action")) == Block
                     && Convert.ToBoolean(Get(rule, "Enabled"))
                     && SameProgram(rule, program))
            {
                Set(rule, "Enabled", false);
            }
        }

        object allow = existing ?? Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
        // The name is set only on a new rule, since the existing one already carries it.
        if (existing == null)
            Set(allow, "Name", RuleName);
        Set(allow, "Description", "Lets your phone reach FPV Phone Controller on private networks only. Created on request from the app.");
        Set(allow, "ApplicationName", program);
        Set(allow, "Protocol", Tcp);
        Set(allow, "Direction", Inbound);
        Set(allow, "Action", Allow);
        // Only the Private profile is set, so Domain and Public networks stay closed.
        Set(allow, "Profiles", PrivateProfile);
        Set(allow, "RemoteAddresses", "LocalSubnet");
        Set(allow, "Grouping", "FPV Phone Controller");
        Set(allow, "Enabled", true);

        // An existing rule is already in the collection and is changed in place; adding it again
        // is not needed.
        if (existing == null)
            rules.GetType().InvokeMember("Add", System.Reflection.BindingFlags.InvokeMethod, null, rules, new object[] { allow });
        // Failures surface as exceptions rather than a return code; 0 is the only value returned.
        return 0;
    }
}

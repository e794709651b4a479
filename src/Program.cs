using System;

/// <summary>
/// Start of the app: checks the firewall rule that lets the phone in for a control address, or creates it with "allow".
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // The firewall rules name the program by its own file.
        string program = Environment.ProcessPath;
        if (args.Length > 0 && args[0] == "allow")
        {
            try
            {
                return Firewall.AllowOnPrivateNetworks(program);
            }
            catch (Exception exception)
            {
                // Printed in the form Check uses for Status.Error.
                Console.WriteLine("Error: " + exception.GetType().Name + ": " + exception.Message);
                return 1;
            }
        }

        Firewall.Status status = Firewall.Check(program, args.Length > 0 ? args[0] : null);
        Console.WriteLine("Program: " + program);
        Console.WriteLine("Allow rule: " + status.AllowRule);
        Console.WriteLine("Block rule: " + status.BlockRule);
        Console.WriteLine("Public network: " + status.PublicNetwork);
        if (status.Error == null) return 0;
        Console.WriteLine("Error: " + status.Error);
        return 1;
    }
}

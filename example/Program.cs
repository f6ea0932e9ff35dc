/*
 * Takes a model and serial number from the command line and writes them into the instrument's
 * secure storage. It then creates the read-only configuration, optionally from a given file, and
 * prints its full dump, identity, configuration names and the current process configuration's
 * ports. Last, it reports whether a maintenance interface is handed out for the argument 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Keysight.SA.Ccl;
using Keysight.SA.Ccl.ConfigFile;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;

/// <summary>
/// Loads the instrument configuration as a host program would, and prints what the
/// read-only interface answers. Usage: Example MODEL SERIAL [CONFIGFILE]
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Both model and serial are required; a missing one ends with exit code 2 before anything
        // is written.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example.exe MODEL SERIAL [CONFIGFILE]");
            return 2;
        }
        // Passing true sends trace output to the error stream, keeping it apart from the printed
        // answers.
        Trace.Listeners.Add(new ConsoleTraceListener(true));

        // The factory's part: program the instrument's secure storage with its identity.
        new SecureStorageMaintenace().SSFile.SetValues(new List<KeyValuePair<SecureStorageKey, string>>
        {
            new KeyValuePair<SecureStorageKey, string>(new InstSSKey(SecureStorageFieldKey.ModelNumber), args[0]),
            new KeyValuePair<SecureStorageKey, string>(new InstSSKey(SecureStorageFieldKey.SerialNumber), args[1]),
        });

        // When no third argument is given, the file name passed is null.
        IxSAConfiguration config = xSAConfigMaintenance.CreateInstance("", args.Length > 2 ? args[2] : null);
        Console.WriteLine(config.ToString(true, true));
        Console.WriteLine("Model: {0} {1}, serial {2}, family {3}", config.ModelNumber, config.ModelName,
            config.SerialNumber, config.CurrentFamilyConfigName);
        Console.WriteLine("Configurations: " + string.Join(", ", config.GetConfigurationNames()));
        Console.WriteLine("Enabled: " + string.Join(", ", config.GetEnabledConfigurationNames()));
        // The current process configuration can be null, so its ports are printed only when one
        // exists.
        IxSAProcessConfiguration current = config.CurrentProcessConfig;
        if (current != null)
        {
            Console.WriteLine("Current: {0} socket={1} telnet={2} hislip={3} physics={4}", current.ConfigurationName,
                current.SocketPort, current.TelnetPort, current.HiSLIPDeviceNumber, current.PhysicsServerPort);
        }
        Console.WriteLine("Maintenance interface: " +
            (xSAConfigMaintenance.GetMaintenanceInterface(0) == null ? "refused" : "granted"));
        return 0;
    }
}

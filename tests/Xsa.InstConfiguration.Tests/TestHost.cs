/*
 * Sets up a known starting state for one test and, in Dispose, undoes it in reverse order. The
 * constructor records which settings files and company registry keys already exist, and Dispose
 * deletes only the ones added since then. Write, WriteModuleHostFile and Load build configuration
 * files in the temporary folder and load them through xSAConfigMaintenance.CreateInstance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Keysight.SA.Ccl;
using Keysight.SA.Ccl.ConfigFile;
using Keysight.SA.InstConfInterfaces;
using Microsoft.Win32;
using Xsa.InstConfiguration;

/// <summary>
/// One test's host: programs the secure-storage stand-in, gives the test a temporary folder
/// for its configuration files, and afterwards resets the library's statics and removes
/// what the test wrote (the temporary folder, new settings files under the home folder).
/// </summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// Personal is the user's documents folder; the settings files live two levels below it.
    /// </summary>
    private static readonly string HomeKeysight =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Keysight");

    internal static readonly string SettingsFolder = Path.Combine(HomeKeysight, "Instrument");

    private readonly HashSet<string> _settingsBefore;
    /// <summary>
    /// If this folder was absent at construction, Dispose deletes its whole tree instead of
    /// individual files.
    /// </summary>
    private readonly bool _homeKeysightExisted = Directory.Exists(HomeKeysight);

    private static readonly RegistryKey[] Hives = { Registry.LocalMachine, Registry.CurrentUser };
    private static readonly string[] CompanyKeys = { @"SOFTWARE\Keysight", @"SOFTWARE\Agilent" };
    /// <summary>
    /// Company keys that were absent from each hive at construction; Dispose deletes only these.
    /// </summary>
    private readonly List<KeyValuePair<RegistryKey, string>> _newKeys = new List<KeyValuePair<RegistryKey, string>>();

    internal string Folder { get; }

    internal TestHost(string model, string serial)
    {
        // The reset comes before programming, so no cached identity from an earlier test survives.
        InstConfigStaticResetter.Reset();
        Program(model, serial);
        // A GUID in the name keeps this folder apart from any other test's folder.
        Folder = Path.Combine(Path.GetTempPath(), "xsa-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        // The snapshot is taken after the reset and programming; every file listed now is kept on
        // dispose.
        _settingsBefore = new HashSet<string>(SettingsFiles());
        foreach (RegistryKey hive in Hives)
        {
            foreach (string key in CompanyKeys.Where(k => hive.OpenSubKey(k) == null))
            {
                _newKeys.Add(new KeyValuePair<RegistryKey, string>(hive, key));
            }
        }
    }

    /// <summary>Writes a registry value under HKLM (or the given hive), removed again afterwards.</summary>
    internal static void SetRegistry(string subkey, string name, object value, RegistryKey hive = null)
    {
        // CreateSubKey opens the key if it exists and otherwise creates it along with any missing
        // parents.
        using (RegistryKey key = (hive ?? Registry.LocalMachine).CreateSubKey(subkey))
        {
            key.SetValue(name, value);
        }
    }

    /// <summary>Programs the instrument's identity, as the factory would.</summary>
    internal static void Program(string model, string serial)
    {
        new SecureStorageMaintenace().SSFile.SetValues(new List<KeyValuePair<SecureStorageKey, string>>
        {
            new KeyValuePair<SecureStorageKey, string>(new InstSSKey(SecureStorageFieldKey.ModelNumber), model),
            new KeyValuePair<SecureStorageKey, string>(new InstSSKey(SecureStorageFieldKey.SerialNumber), serial),
        });
    }

    internal string PathOf(string filename)
    {
        return Path.Combine(Folder, filename);
    }

    internal void Write(string filename, string xml)
    {
        // Every file wraps the given XML in an item element whose name is XSeriesConfiguration.
        File.WriteAllText(PathOf(filename), "<item><name>XSeriesConfiguration</name>" + xml + "</item>");
    }

    /// <summary>Writes a PC host's file: a CXA-m host whose process configurations hold the module host IDs.</summary>
    internal void WriteModuleHostFile(string defaultConfig, string processConfigs)
    {
        // The process configurations follow the host element inside the same wrapper.
        Write(XsaConfigConstants.DefaultInstrumentFilename, string.Format(
            "<xSAConfiguration ModelNum='M9290A' SerNum='MY12345678' ModSerNumSrc='Config' DefaultConfig='{0}' />", defaultConfig)
            + processConfigs);
    }

    internal IxSAConfiguration Load(string filename = XsaConfigConstants.DefaultInstrumentFilename)
    {
        return xSAConfigMaintenance.CreateInstance("", PathOf(filename));
    }

    private static IEnumerable<string> SettingsFiles()
    {
        return Directory.Exists(SettingsFolder) ? Directory.GetFiles(SettingsFolder) : Enumerable.Empty<string>();
    }

    public void Dispose()
    {
        InstConfigStaticResetter.Reset();
        // Programs the same "0", "0" identity that the settings tests construct with.
        Program("0", "0");
        Directory.Delete(Folder, true);
        foreach (KeyValuePair<RegistryKey, string> key in _newKeys)
        {
            // false: a key that is already gone is not an error.
            key.Key.DeleteSubKeyTree(key.Value, false);
        }
        if (!_homeKeysightExisted && Directory.Exists(HomeKeysight))
        {
            Directory.Delete(HomeKeysight, true);
            // The whole tree is gone, so there are no files left to compare with the snapshot.
            return;
        }
        foreach (string file in SettingsFiles().Where(f => !_settingsBefore.Contains(f)))
        {
            File.Delete(file);
        }
    }
}

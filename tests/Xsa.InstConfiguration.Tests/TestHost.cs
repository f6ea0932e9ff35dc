using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Keysight.SA.Ccl;
using Keysight.SA.Ccl.ConfigFile;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;

/// <summary>
/// One test's host: programs the secure-storage stand-in, gives the test a temporary folder
/// for its configuration files, and afterwards resets the library's statics and removes
/// what the test wrote (the temporary folder, new settings files under the home folder).
/// </summary>
internal sealed class TestHost : IDisposable
{
    private static readonly string HomeKeysight =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Keysight");

    internal static readonly string SettingsFolder = Path.Combine(HomeKeysight, "Instrument");

    private readonly HashSet<string> _settingsBefore;
    private readonly bool _homeKeysightExisted = Directory.Exists(HomeKeysight);

    internal string Folder { get; }

    internal TestHost(string model, string serial)
    {
        InstConfigStaticResetter.Reset();
        Program(model, serial);
        Folder = Path.Combine(Path.GetTempPath(), "xsa-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        _settingsBefore = new HashSet<string>(SettingsFiles());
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
        File.WriteAllText(PathOf(filename), "<item><name>XSeriesConfiguration</name>" + xml + "</item>");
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
        Program("0", "0");
        Directory.Delete(Folder, true);
        if (!_homeKeysightExisted && Directory.Exists(HomeKeysight))
        {
            Directory.Delete(HomeKeysight, true);
            return;
        }
        foreach (string file in SettingsFiles().Where(f => !_settingsBefore.Contains(f)))
        {
            File.Delete(file);
        }
    }
}

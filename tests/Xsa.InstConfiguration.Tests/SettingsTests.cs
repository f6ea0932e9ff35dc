/*
 * Exercises the library's settings storage end to end. Values written through ReadWriteConfig or
 * RegHelper are read back after InstConfigStaticResetter.Reset, which drops cached state so that
 * the reads have to come from the per-family file on disk. Registry values planted with
 * TestHost.SetRegistry check the order in which the settings file and the company roots are
 * searched. A Recorder installed as RegAndConfigHelper.Implementation captures the reports raised
 * while a configuration loads. Each test runs inside a TestHost, created first so that statics are
 * reset and secure storage is programmed before any lookup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Keysight.SA.InstConfInterfaces;
using Microsoft.Win32;
using Xsa.InstConfiguration;
using Xunit;

/// <summary>
/// The per-family settings file (ReadWriteConfig) and the registry look-ups (RegHelper) that
/// read it first. With no configuration loaded and unprogrammed secure storage the family is EXA,
/// whose registry roots are Keysight\MTRX, Keysight\SA, Agilent\MTRX, Agilent\SA.
/// </summary>
public class SettingsTests
{
    private const ProductFamilyEnum Exa = ProductFamilyEnum.EXA;

    /// <summary>
    /// Fails the test unless the lookup succeeds, passing the key as the failure message so that a
    /// missing key names itself, then returns the value TryGetSetting converted to T.
    /// </summary>
    private static T Setting<T>(string section, string key, ProductFamilyEnum family = Exa)
    {
        T value;
        Assert.True(ReadWriteConfig.TryGetSetting(section, key, out value, family), key);
        return value;
    }

    [Fact]
    public void SettingsFileKeepsTypedValuesPerFamilyAcrossAReset()
    {
        using (new TestHost("0", "0"))
        {
            // Values of three types go in, plus the string "0"; the reads below expect each one
            // back as its own type, with the string "0" read as false.
            ReadWriteConfig.SetSetting("SCPI", "Name", "bench", Exa);
            ReadWriteConfig.SetSetting("SCPI", "Port", 5025, Exa);
            ReadWriteConfig.SetSetting("SCPI", "On", true, Exa);
            ReadWriteConfig.SetSetting("SCPI", "Off", "0", Exa);
            ReadWriteConfig.SetSetting("SCPI", "Plain", "plain");
            ReadWriteConfig.SetApplicationList(new[] { "SA", "LTE" }, Exa);
            ReadWriteConfig.SetOptionList(new[] { "B25", "P08" }, Exa);

            // Drops cached state, so every read below must come from the file on disk rather than
            // from memory.
            InstConfigStaticResetter.Reset();

            Assert.Equal("bench", Setting<string>("SCPI", "Name"));
            Assert.Equal(5025, Setting<int>("SCPI", "Port"));
            Assert.True(Setting<bool>("SCPI", "On"));
            Assert.False(Setting<bool>("SCPI", "Off"));
            Assert.Equal("plain", Setting<string>("SCPI", "Plain"));
            Assert.Equal(new[] { "SA", "LTE" }, ReadWriteConfig.GetApplicationList(Exa));
            Assert.Equal(new[] { "B25", "P08" }, ReadWriteConfig.GetOptionList(Exa));
            // The application list is stored in the family's file as one pipe-joined value.
            Assert.Contains("SA|LTE", File.ReadAllText(Path.Combine(TestHost.SettingsFolder, "EXA.config")));
            string missing;
            // Families do not share a file: the same key is absent for PXA.
            Assert.False(ReadWriteConfig.TryGetSetting("SCPI", "Name", out missing, ProductFamilyEnum.PXA));
        }
    }

    [Fact]
    public void CorruptSettingsFileIsRebuiltFromItsBackup()
    {
        using (new TestHost("0", "0"))
        {
            ReadWriteConfig.SetSetting("xRoot", "Kept", "yes", Exa);
            // This reset and read make the library load the file once before it is damaged.
            InstConfigStaticResetter.Reset();
            Assert.Equal("yes", Setting<string>("xRoot", "Kept"));
            InstConfigStaticResetter.Reset();
            string file = Path.Combine(TestHost.SettingsFolder, "EXA.config");
            // The file is cut off mid-element, so the next load cannot parse it.
            File.WriteAllText(file, "<configuration><xRoot");

            // The value is still expected to be found, and the file is expected to hold the key
            // again.
            Assert.Equal("yes", Setting<string>("xRoot", "Kept"));
            Assert.Contains("Kept", File.ReadAllText(file));
        }
    }

    [Fact]
    public void SettingsFileThatFailedToLoadIsLoadedAgainOnTheNextCall()
    {
        using (new TestHost("0", "0"))
        {
            Directory.CreateDirectory(TestHost.SettingsFolder);
            string file = Path.Combine(TestHost.SettingsFolder, "EXA.config");
            // Two add elements with the same key make the load throw ArgumentException, and
            // TryGetSetting passes that exception on instead of returning false.
            File.WriteAllText(file, "<configuration><xRoot><add key='A' value='1' /><add key='A' value='2' /></xRoot></configuration>");
            string value;
            Assert.Throws<ArgumentException>(() => ReadWriteConfig.TryGetSetting("xRoot", "A", out value, Exa));

            // The file is repaired without a reset. The failed load is expected not to stick, so
            // the next call reads the file again and later writes still work.
            File.WriteAllText(file, "<configuration><xRoot><add key='A' value='1' /></xRoot></configuration>");
            Assert.Equal("1", Setting<string>("xRoot", "A"));
            ReadWriteConfig.SetSetting("xRoot", "B", "2", Exa);
            Assert.Equal("2", Setting<string>("xRoot", "B"));
        }
    }

    [Fact]
    public void SettingsAreReadAndWrittenFromSeveralThreadsAtOnce()
    {
        using (new TestHost("0", "0"))
        {
            // Ten rounds, each starting from a reset, so the eight threads race on the first load
            // as well as on the writes.
            for (int round = 0; round < 10; round++)
            {
                InstConfigStaticResetter.Reset();
                string expected = round.ToString();
                var results = new string[8];
                // Every thread waits on the barrier until all eight have arrived, so the calls
                // overlap instead of running one after another.
                var start = new Barrier(results.Length);
                Thread[] threads = Enumerable.Range(0, results.Length).Select(i => new Thread(() =>
                {
                    start.SignalAndWait();
                    try
                    {
                        string value;
                        ReadWriteConfig.SetSetting("xRoot", "Key" + i, expected, Exa);
                        ReadWriteConfig.TryGetSetting("xRoot", "Key" + i, out value, Exa);
                        results[i] = value;
                    }
                    catch (Exception e)
                    {
                        // An exception is stored as its type name so that it fails the equality
                        // check below with a readable value, instead of going unhandled on the
                        // thread and ending the process.
                        results[i] = e.GetType().Name;
                    }
                })).ToArray();
                Array.ForEach(threads, t => t.Start());
                Array.ForEach(threads, t => t.Join());

                Assert.All(results, r => Assert.Equal(expected, r));
                // After another reset all eight keys must be on disk, so no concurrent write may
                // have overwritten another.
                InstConfigStaticResetter.Reset();
                Assert.All(Enumerable.Range(0, results.Length), i => Assert.Equal(expected, Setting<string>("xRoot", "Key" + i)));
            }
        }
    }

    [Fact]
    public void DeleteFilesAndDisableWritesRemovesTheFilesForGood()
    {
        using (new TestHost("0", "0"))
        {
            ReadWriteConfig.SetSetting("xRoot", "Gone", "soon", Exa);

            // After this call writes are expected to leave no file behind, so the folder must stay
            // empty even after the SetSetting that follows.
            ReadWriteConfig.DeleteFilesAndDisableWrites();
            ReadWriteConfig.SetSetting("xRoot", "Gone", "again", Exa);

            Assert.Empty(Directory.GetFiles(TestHost.SettingsFolder));
        }
    }

    [Fact]
    public void KeyValuesComeFromTheSettingsFileBeforeTheRegistry()
    {
        using (new TestHost("0", "0"))
        {
            // Values are spread over the four roots: Both sits in the registry and the file, Text
            // in the second and third roots, and each of the others in a single root.
            TestHost.SetRegistry(@"SOFTWARE\Keysight\MTRX\SCPI", "Both", "registry");
            TestHost.SetRegistry(@"SOFTWARE\Keysight\SA\SCPI", "Text", "keysight");
            TestHost.SetRegistry(@"SOFTWARE\Agilent\MTRX\SCPI", "Text", "agilent");
            TestHost.SetRegistry(@"SOFTWARE\Agilent\SA\SCPI", "Number", 7);
            TestHost.SetRegistry(@"SOFTWARE\Agilent\SA\SCPI", "Flag", 1);
            TestHost.SetRegistry(@"SOFTWARE\Keysight\SA\SCPI", "List", new[] { "a", "b" });
            ReadWriteConfig.SetSetting("SCPI", "Both", "file", Exa);

            string text;
            int number;
            short small;
            bool flag;
            string[] list;
            // For Both the file's value wins over the registry's.
            Assert.True(RegHelper.TryGetKeyValue(RegistryKeys.SCPI, "Both", out text));
            Assert.Equal("file", text);
            // For Text the second root's value is returned ahead of the third root's.
            Assert.True(RegHelper.TryGetKeyValue(RegistryKeys.SCPI, "Text", out text));
            Assert.Equal("keysight", text);
            Assert.True(RegHelper.TryGetKeyValue(RegistryKeys.SCPI, "Number", out number));
            Assert.Equal(7, number);
            // The stored DWORD 7 also converts to short, and the overload with the extra "PXA"
            // argument still finds it.
            Assert.True(RegHelper.TryGetKeyValue(RegistryKeys.SCPI, "Number", "PXA", out small));
            Assert.Equal(7, small);
            // A DWORD of 1 reads as true.
            Assert.True(RegHelper.TryGetKeyValue(RegistryKeys.SCPI, "Flag", out flag));
            Assert.True(flag);
            // A string array written with SetValue is stored as a multi-string value and reads
            // back as string[].
            Assert.True(RegHelper.TryGetKeyValue(RegistryKeys.SCPI, "List", out list));
            Assert.Equal(new[] { "a", "b" }, list);
            // A name found neither in the file nor in the registry gives false rather than an
            // exception.
            Assert.False(RegHelper.TryGetKeyValue(RegistryKeys.SCPI, "Nothing", out text));
        }
    }

    [Fact]
    public void SubKeyValuesAndNamesComeFromTheRegistry()
    {
        using (new TestHost("0", "0"))
        {
            TestHost.SetRegistry(@"SOFTWARE\Keysight\SA\Applications\EDGEGSM", "Version", "2.1");
            TestHost.SetRegistry(@"SOFTWARE\Agilent\Tools\Cal", "Path", "agilent");
            TestHost.SetRegistry(@"SOFTWARE\Keysight\Tools", "Path", "keysight");
            TestHost.SetRegistry(@"SOFTWARE\Keysight\Tools\Unit", "Path", "unit");
            TestHost.SetRegistry(@"SOFTWARE\Agilent\SA\Applications\Old", "Version", "1.0");

            string version, path;
            string[] names;
            Assert.True(RegHelper.TryGetSubKeyValue(RegistryKeys.Applications, "Version", "EDGEGSM", out version, ""));
            Assert.Equal("2.1", version);
            // Only the first root's Applications subkeys are listed, so Old under a later root is
            // left out. Names are lower-cased first so that the check does not depend on their
            // casing.
            Assert.True(RegHelper.TryGetSubKeyNames(RegistryKeys.Applications, out names));
            Assert.Equal(new[] { "edgegsm" }, names.Select(n => n.ToLowerInvariant()));
            // For Tools the first company key has a value, so it wins. For Tools\Cal only the
            // second company key has the subkey, so the lookup falls through to it.
            Assert.True(RegHelper.TryGetSoftwareSubKeyValue("Path", out path, "Tools"));
            Assert.Equal("keysight", path);
            Assert.True(RegHelper.TryGetSoftwareSubKeyValue("Path", out path, @"Tools\Cal"));
            Assert.Equal("agilent", path);
            // The names come from the first company key's Tools, which holds only Unit; Cal under
            // the other company key is not listed.
            Assert.True(RegHelper.TryGetSoftwareSubKeyNames(out names, "Tools"));
            Assert.Equal(new[] { "unit" }, names.Select(n => n.ToLowerInvariant()));
        }
    }

    [Fact]
    public void CurrentUserValuesGoToTheRegistryAndOthersToTheSettingsFile()
    {
        using (new TestHost("0", "0"))
        {
            // The CurrentUser value goes to HKCU, while the Physics values go to the EXA settings
            // file and create no machine key.
            RegHelper.SetKeyValue(RegistryKeys.CurrentUser_Keysight, "User", "me");
            RegHelper.SetKeyValue(RegistryKeys.Physics, "Simulated", true);
            RegHelper.SetKeyValue(RegistryKeys.Physics, "Slot", (short)3);

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Keysight"))
            {
                Assert.Equal("me", key.GetValue("User"));
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Keysight\MTRX\Physics"));
            Assert.True(Setting<bool>("Physics", "Simulated"));
            // The short 3 written above reads back as int.
            Assert.Equal(3, Setting<int>("Physics", "Slot"));
        }
    }

    [Fact]
    public void PowerOnModeDefaultsPerFamilyAndAStoredValueWins()
    {
        using (new TestHost("0", "0"))
        {
            // With nothing stored, EXA defaults to BASIC, and that default also becomes the
            // current PowerOnMode.
            Assert.Equal("BASIC", RegHelper.InitializeDefaultPowerOnMode(Exa));
            Assert.Equal("BASIC", RegHelper.PowerOnMode);
            // The surrounding spaces are trimmed away, so the getter returns the bare name.
            RegHelper.PowerOnMode = " LTEAFDD ";
            Assert.Equal("LTEAFDD", RegHelper.PowerOnMode);

            // StaticReset clears the cached mode so that the next call works out a default again;
            // EMI's default differs from EXA's.
            RegHelper.StaticReset();
            Assert.Equal("EMI", RegHelper.InitializeDefaultPowerOnMode(ProductFamilyEnum.EMI));
            RegHelper.StaticReset();
            // A PowerOnModeDefault stored in the EXA file takes precedence over the EMI family
            // default, even though EMI is passed.
            ReadWriteConfig.SetSetting("xRoot", "PowerOnModeDefault", "SAN", Exa);
            Assert.Equal("SAN", RegHelper.InitializeDefaultPowerOnMode(ProductFamilyEnum.EMI));
        }
    }

    [Fact]
    public void ListsPathAndFlagsRoundTripThroughTheSettingsFile()
    {
        using (var host = new TestHost("0", "0"))
        {
            // A fresh host starts with no applications and with console mode off.
            Assert.Empty(RegHelper.ApplicationList);
            Assert.False(RegHelper.IsConsole());

            RegHelper.ApplicationList = new[] { "SA", "EMI" };
            RegHelper.OptionList = new[] { "EP0" };
            RegHelper.FirmwarePath = host.Folder;
            // Console and IsHiddenIcon are stored as 1, and IsConsole and IsHiddenIcon read them
            // back as true.
            RegHelper.SetKeyValue(RegistryKeys.xRoot, "Console", 1);
            RegHelper.SetKeyValue(RegistryKeys.xRoot, "IsHiddenIcon", 1);

            Assert.Equal(new[] { "SA", "EMI" }, RegHelper.ApplicationList);
            Assert.Equal(new[] { "EP0" }, RegHelper.OptionList);
            Assert.Equal(host.Folder, RegHelper.FirmwarePath);
            Assert.True(RegHelper.IsConsole());
            Assert.True(RegHelper.IsHiddenIcon());
        }
    }

    [Fact]
    public void FolderIsModifiedUnlessItsStoredTimeStampMatches()
    {
        using (var host = new TestHost("0", "0"))
        {
            DateTime lastModified;
            // No time stamp is stored yet, so the folder counts as modified, and lastModified
            // receives the folder's time so it can be stored.
            Assert.True(RegHelper.IsFolderModified(RegistryKeys.xRoot, "AppsModified", host.Folder, out lastModified));

            // The time is stored in its ToString form, and the next call is expected to treat it
            // as a match.
            RegHelper.SetKeyValue(RegistryKeys.xRoot, "AppsModified", lastModified.ToString());

            Assert.False(RegHelper.IsFolderModified(RegistryKeys.xRoot, "AppsModified", host.Folder, out lastModified));
            // A missing folder is reported as not modified, with lastModified set to
            // DateTime.MinValue.
            Assert.False(RegHelper.IsFolderModified(RegistryKeys.xRoot, "AppsModified", host.PathOf("missing"), out lastModified));
            Assert.Equal(DateTime.MinValue, lastModified);
        }
    }

    [Fact]
    public void ProductFamilyComesFromConfigurationThenSecureStorageThenRegistry()
    {
        using (new TestHost("0", "0"))
        {
            // With nothing programmed or stored the family is EXA. A ModelName in the registry
            // overrides that, and a programmed model in secure storage overrides the registry.
            Assert.Equal(ProductFamilyEnum.EXA, RegHelper.GetProductFamily());
            TestHost.SetRegistry(@"SOFTWARE\Agilent\SA", "ModelName", "PXA");
            Assert.Equal(ProductFamilyEnum.PXA, RegHelper.GetProductFamily());
            TestHost.Program("N9020A", "US12345678");
            Assert.Equal(ProductFamilyEnum.MXA, RegHelper.GetProductFamily());
        }
        // A loaded configuration whose default process configuration carries its own ProdFamily
        // takes precedence over secure storage.
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            host.WriteModuleHostFile("Cxa",
                "<xSAProcessConfiguration ConfigName='Cxa' ProdFamily='CXA_x' ModelNum='M9290A' SerNum='MY12345678' />");
            host.Load();
            Assert.Equal(ProductFamilyEnum.CXA_x, RegAndConfigHelper.GetProductFamily());
        }
    }

    /// <summary>
    /// Reporting helper that records each call as a prefixed message so that tests can assert which
    /// reports reached it; ReportDebugStatus also keeps the code segment.
    /// </summary>
    private class Recorder : IRacHelper
    {
        public readonly System.Collections.Generic.List<string> Calls = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> Segments = new System.Collections.Generic.List<string>();
        public TraceSwitch DebugSwitch { get; } = new TraceSwitch("Recorder", "test", "Off");
        public void OnProductNameValueAccessError(string unknownMsg) { Calls.Add("name: " + unknownMsg); }
        public void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError) { Calls.Add("warning: " + msg); }
        public void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError) { Calls.Add("error: " + msg); }
        public void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError) { Calls.Add("exception: " + msg); }
        public void ReportDebugStatus(string codeSegment, string msg) { Calls.Add("status: " + msg); Segments.Add(codeSegment); }
    }

    [Fact]
    public void CallersHelperReceivesEveryReportUntilStaticReset()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            var recorder = new Recorder();
            // Installed before the load, so the reports raised by Load and by the calls below
            // reach the recorder.
            RegAndConfigHelper.Implementation = recorder;
            // The file has no DefaultConfig attribute, which the load is expected to report as an
            // error.
            host.Write("xSAInstConfig.xml", "<xSAConfiguration ModelNum='N9030A' SerNum='US12345678' />");

            host.Load();
            var config = new xSAConfigTest();
            // A two-character serial is expected to raise the length warning asserted below.
            config.ValidSerialNumber("XX", false);
            config.AddConfig("Other");
            RegAndConfigHelper.PostDebugException("test", false, "thrown", new Exception());
            // The true argument is expected to keep this warning from reaching the helper.
            RegAndConfigHelper.PostDebugWarning("test", true, "suppressed");
            RegAndConfigHelper.OnProductNameValueAccessError("unknown");

            Assert.Contains(recorder.Calls, c => c.StartsWith("error: Required attribute DefaultConfig missing"));
            Assert.Contains("warning: Serial Number must be 10 characters (not 2)", recorder.Calls);
            Assert.Contains("exception: thrown", recorder.Calls);
            Assert.Contains("name: unknown", recorder.Calls);
            Assert.Contains("status: Added process configuration Other: 'Other'", recorder.Calls);
            Assert.DoesNotContain("warning: suppressed", recorder.Calls);

            // StaticReset replaces the installed helper, so a recorder set by one test cannot
            // receive another test's reports.
            RegAndConfigHelper.StaticReset();
            Assert.NotSame(recorder, RegAndConfigHelper.Implementation);
        }
    }

    [Fact]
    public void ResetStartsTheNextCreateInstanceClean()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            host.Load();
            Assert.Equal(ProductFamilyEnum.PXA, RegAndConfigHelper.GetProductFamily());
            var recorder = new Recorder();
            // Installed after the load, so only the reset below reports to it.
            RegAndConfigHelper.Implementation = recorder;

            // The reset reports a status under its own name as the segment and unloads the
            // configuration.
            InstConfigStaticResetter.Reset();
            Assert.Contains("InstConfigStaticResetter.Reset()", recorder.Segments);
            Assert.False(xSAConfigMaintenance.IsLoaded);
            // Reprogramming after the reset lets the next CreateInstance pick up the new model and
            // family, with nothing kept from the first load.
            TestHost.Program("N9020A", "US12345678");

            Assert.Equal("N9020A", host.Load().ModelNumber);
            Assert.Equal(ProductFamilyEnum.MXA, RegAndConfigHelper.GetProductFamily());
        }
    }
}

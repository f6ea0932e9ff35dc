/*
 * Exercises the maintenance and test interfaces of xSAConfigTest. The tests add, change and remove
 * process and family configurations, look up free ports and valid names, and write configuration
 * files and read them back. They also write instrument IDs to secure storage under the rules that
 * govern it. Each test builds a TestHost for a model and serial number and works on a fresh
 * xSAConfigTest from Open. A test that reloads after writing calls InstConfigStaticResetter.Reset
 * before loading again, and checks secure storage values through SecureStorage.
 */
using System;
using System.IO;
using System.Linq;
using Keysight.SA.InstConfInterfaces;
using Keysight.SA.Ccl.Pal;
using Xsa.InstConfiguration;
using Xunit;

/// <summary>
/// The maintenance and test interfaces, as Keysight's own tools use them once past the gate
/// (the gate stays shut here, so the tests construct xSAConfigTest directly).
/// </summary>
public class MaintenanceTests
{
    private const string Pxa = "N9030A", PxaSerial = "US12345678";

    /// <summary>
    /// Loads through the host first and only then builds xSAConfigTest. The tests read the loaded
    /// configuration, including the default SingleInstance, back through the new object, so this
    /// order is needed.
    /// </summary>
    private static xSAConfigTest Open(TestHost host, string filename = XsaConfigConstants.DefaultInstrumentFilename)
    {
        host.Load(filename);
        return new xSAConfigTest();
    }

    [Fact]
    public void ProcessConfigurationsAreAddedChangedAndRemoved()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);
            // IsDirty is cleared first, so that the later check reflects only the additions below.
            config.ClearDirty();

            // A name that already exists is refused. A configuration added by name alone is
            // expected to take the PXA family and socket port 5125, as checked further down.
            Assert.True(config.AddConfig("Second"));
            Assert.False(config.AddConfig("Second"));
            Assert.True(config.AddConfig("Third", ProductFamilyEnum.PXA));
            config.AddConfig(config.CreateProcessConfiguration("Fourth", "Fourth desk", false, ProductFamilyEnum.PXA));
            // The copy is built from Second, but it is expected to get a socket port of its own
            // instead of Second's 5125.
            IProcessConfigMaintenance copy = config.CreateProcessConfiguration("Copy", "Copy", config.GetConfiguration("Second"));
            config.AddConfig(copy);
            Assert.True(config.IsDirty);

            // Names are expected in alphabetical order, whatever order they were added in.
            Assert.Equal(new[] { "Copy", "Fourth", "Second", "SingleInstance", "Third" }, config.GetConfigurationNames());
            Assert.Equal(ProductFamilyEnum.PXA, config.GetProcessConfigFamilyName("Second"));
            Assert.Equal(5125, config.GetConfiguration("Second").SocketPort);
            Assert.NotEqual(config.GetConfiguration("Second").SocketPort, copy.SocketPort);

            config.ClearDirty();
            // A change made through the Configs entry and one made through the maintenance
            // interface of a GetConfiguration result each alter the live configuration and set
            // IsDirty.
            config.Configs["Fourth"].DisplayName = "Renamed";
            config.GetMaintenanceInterface(config.GetConfiguration("Third")).Enabled = false;
            Assert.True(config.IsDirty);
            Assert.Equal("Renamed", config.GetConfiguration("Fourth").DisplayName);
            Assert.DoesNotContain("Third", config.GetEnabledConfigurationNames());

            // Making the disabled Third configuration the default is expected to enable it again.
            config.DefaultConfiguration = "Third";
            Assert.True(config.GetConfiguration("Third").Enabled);
            config.SetCurrentProcessConfig("Second");
            Assert.Equal("Second", config.CurrentProcessConfigName);
            Assert.Contains("currentProcess=Second", config.ToString(true, true));
            Assert.Contains("Renamed", config.ToString(true, true));

            // Second is the current configuration and Third the default. Once both are removed,
            // the test expects Copy, the first of the remaining names, to become both current and
            // default. Removing a name a second time reports false.
            Assert.True(config.RemoveConfig("Second"));
            Assert.True(config.RemoveConfig("Third"));
            Assert.False(config.RemoveConfig("Third"));
            Assert.Equal("Copy", config.CurrentProcessConfigName);
            Assert.Equal("Copy", config.DefaultConfiguration);
        }
    }

    [Fact]
    public void PortCollisionsAreFoundAndNamesMadeValid()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);
            config.AddConfig("Second");
            IxSAProcessConfiguration second = config.GetConfiguration("Second");
            // unsaved is never passed to AddConfig, so its ports are checked without its being one
            // of the configurations.
            IProcessConfigMaintenance unsaved = config.CreateProcessConfiguration("New", "New", false, ProductFamilyEnum.PXA);
            CollisionInfo collision;

            // Worked case: socket port 5025 collides with SingleInstance, and the expected answer
            // is 5125, the port Second already uses. The CollisionInfo names the configuration
            // holding the port and the item, "Socket port". A free port such as 6000 comes back
            // unchanged, with Collided false.
            Assert.Equal(5125, config.ValidSocketPort(5025, second, out collision));
            Assert.True(collision.Collided);
            Assert.Equal("SingleInstance", collision.ConfigName);
            Assert.Equal("Socket port", collision.ItemName);
            Assert.Equal(6000, config.ValidSocketPort(6000, second, out collision));
            Assert.False(collision.Collided);
            // Expected numbers for the configuration that was never added: telnet 5023 becomes
            // 5223, and physics server port 3574 becomes 3576.
            Assert.Equal(5223, config.ValidTelnetPort(5023, unsaved));
            Assert.Equal(3576, config.ValidPhysicsServerPort(3574, unsaved));
            // HiSLIP device 0 collides with SingleInstance, and 1 is the expected replacement.
            Assert.Equal(1, config.ValidHiSlipDev(0, second, out collision));
            Assert.Equal("SingleInstance", collision.ConfigName);

            // The space and the run of two dashes are each expected to become a single underscore.
            Assert.Equal("a_b_c", config.ValidateConfigName("a b--c"));
        }
    }

    [Fact]
    public void EnablingAConfigurationWhosePortCollidesThrows()
    {
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            host.WriteModuleHostFile("One",
                "<xSAProcessConfiguration ConfigName='One' ProdFamily='CXA_x' ModelNum='M9290A' SerNum='MY00000001' />" +
                "<xSAProcessConfiguration ConfigName='Two' ProdFamily='CXA_x' Enabled='False' TelnetPort='5023' ModelNum='M9290A' SerNum='MY00000002' />");
            xSAConfigTest config = Open(host);

            // Two starts disabled with telnet port 5023. Enabling it through the setter is
            // expected to throw, with a message naming One as the configuration whose port it
            // collides with.
            var error = Assert.Throws<InvalidOperationException>(() => config.Configs["Two"].Enabled = true);
            Assert.Contains("collides with One", error.Message);
        }
    }

    [Fact]
    public void SlotBasedPortsComeFromThePortsTable()
    {
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            host.WriteModuleHostFile("One",
                "<xSAProcessConfiguration ConfigName='One' ProdFamily='CXA_x' ChassisNumber='1' SlotNumber='2' ModelNum='M9290A' SerNum='MY00000001' />" +
                "<xSAProcessConfiguration ConfigName='Two' ProdFamily='CXA_x' ChassisNumber='1' SlotNumber='7' SocketPort='6000' ModelNum='M9290A' SerNum='MY00000002' />");
            string mimo = Path.Combine(host.Load().GetConfigFileFolder(), "MimoConfig.xml");
            // MimoConfig.xml is written into the configuration folder. The first version breaks
            // off mid-element, and slot-based ports are expected to stay off with it. Only the
            // well-formed version, with MIMOModeFlag true, turns them on. Reset comes before each
            // Open so that the changed file counts.
            File.WriteAllText(mimo, "<MIMO><MIMOModeFlag>true");
            try
            {
                InstConfigStaticResetter.Reset();
                Assert.False(Open(host).UseSlotBasedPorts);
                File.WriteAllText(mimo, "<MIMO><MIMOModeFlag>true</MIMOModeFlag></MIMO>");
                InstConfigStaticResetter.Reset();
                xSAConfigTest config = Open(host);
                Assert.True(config.UseSlotBasedPorts);
                // With slot-based ports, Two's own SocketPort='6000' is not used. Chassis 1, slot
                // 7 is expected to give socket 5125, telnet 5123, HiSLIP 1 and physics server port
                // 3575 from the ports table.
                IxSAProcessConfiguration two = config.GetConfiguration("Two");
                Assert.Equal(5125, two.SocketPort);
                Assert.Equal(5123, two.TelnetPort);
                Assert.Equal(1, two.HiSLIPDeviceNumber);
                Assert.Equal(3575, config.Configs["Two"].PhysicsServerPort);
            }
            finally
            {
                // The MIMO file is deleted in finally, so that it cannot turn on slot-based ports
                // for later loads even if an assertion above fails.
                File.Delete(mimo);
            }
        }
    }

    [Fact]
    public void InstrumentConfigurationIsSavedAndReadBack()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);
            config.AddConfig("Second");
            config.DefaultConfiguration = "Second";
            // After two writes in a row, the system file and the PXA family file are each expected
            // to exist as .xml, .bak and .prior, with IsDirty cleared.
            config.WriteConfigFile();
            config.WriteConfigFile();

            Assert.False(config.IsDirty);
            foreach (string file in new[] { "xSAInstConfig", "PXA_xSAInstConfig" })
            {
                Assert.True(File.Exists(host.PathOf(file + ".xml")));
                Assert.True(File.Exists(host.PathOf(file + ".bak")));
                Assert.True(File.Exists(host.PathOf(file + ".prior")));
            }

            // Reset and then Load, so that the values checked below come from the files just
            // written.
            InstConfigStaticResetter.Reset();
            IxSAConfiguration read = host.Load();

            Assert.Equal(new[] { "Second", "SingleInstance" }, read.GetConfigurationNames());
            Assert.Equal("Second", read.DefaultConfigName);
            Assert.Equal(5125, read.GetConfiguration("Second").SocketPort);
            Assert.Equal(PhysicsImplementationEnum.RawData, read.PhysicsImplementation);
        }
    }

    [Fact]
    public void PcHostConfigurationIsSavedAndReadBack()
    {
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            xSAConfigTest config = Open(host);
            // On the PC host, making a VXT configuration the default is expected to make VXT the
            // current family after the reload, with its model M9420A as the reported model number.
            config.AddConfig("Vxt", ProductFamilyEnum.VXT);
            config.DefaultConfiguration = "Vxt";
            config.WriteConfigFile();

            InstConfigStaticResetter.Reset();
            IxSAConfiguration read = host.Load();

            Assert.Equal(new[] { "SingleInstance", "Vxt" }, read.GetConfigurationNames());
            Assert.Equal("Vxt", read.DefaultConfigName);
            Assert.Equal(ProductFamilyEnum.VXT, read.CurrentFamilyConfigName);
            Assert.Equal("M9420A", read.ModelNumber);
        }
    }

    [Fact]
    public void ReadOnlyFileIsMadeWriteable()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);
            string file = host.PathOf("locked.xml");
            File.WriteAllText(file, "x");
            File.SetAttributes(file, FileAttributes.ReadOnly);

            config.MakeFileWriteable(file);

            Assert.False(File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly));
        }
    }

    [Fact]
    public void InstrumentIdIsWrittenToSecureStorage()
    {
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            xSAConfigTest config = Open(host);

            // On the PC host, a new serial number and a manufacturing model ID are accepted, and
            // both end up in secure storage.
            Assert.True(config.SetInstrumentId("PCSERNO", "US00000002", "MFG1"));

            Assert.Equal("US00000002", SecureStorage.SerialNumber);
            string mfg;
            Assert.True(SecureStorage.TryGetInstrumentProperty(Keysight.SA.Ccl.ConfigFile.SecureStorageFieldKey.MfgModelId, out mfg));
            Assert.Equal("MFG1", mfg);
        }
    }

    [Fact]
    public void InstrumentIdChangesAreRefusedWhereTheRulesSaySo()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);

            // Without IsServiceScpi, three changes are refused: an unknown model, a serial number
            // with the XX prefix, and a change to another known model. Secure storage keeps
            // N9030A. Once IsServiceScpi is set, the change to N9020A with a new serial number
            // goes through, and the configuration reports both.
            Assert.False(config.SetInstrumentId("X9999Z", PxaSerial, ""));
            Assert.False(config.SetInstrumentId(Pxa, "XX12345678", ""));
            Assert.False(config.SetInstrumentId("N9020A", PxaSerial, ""));
            Assert.Equal(Pxa, SecureStorage.ModelNumber);

            config.IsServiceScpi = true;
            Assert.True(config.SetInstrumentId("N9020A", "US87654321", ""));
            Assert.Equal("N9020A", SecureStorage.ModelNumber);
            Assert.Equal("N9020A", config.ModelNumber);
            Assert.Equal("US87654321", config.SerialNumber);
        }
    }

    [Fact]
    public void ChangingAModuleHostIdLooksUpTheNewModelName()
    {
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            host.WriteModuleHostFile("Cxa",
                "<xSAProcessConfiguration ConfigName='Cxa' ProdFamily='CXA_x' ModelNum='M9290A' SerNum='MY12345678' />");
            IProcessConfigMaintenance cxa = Open(host).Configs["Cxa"];
            Assert.Equal("CXA-m", cxa.ModelName);

            // HostId is a model number and a serial number joined by a comma. Setting it is
            // expected to look up the new model in the product table, where M9420A gives the name
            // VXT.
            cxa.HostId = "M9420A,MY00000009";

            Assert.Equal("M9420A,MY00000009", cxa.HostId);
            Assert.Equal("VXT", cxa.ModelName);
        }
    }

    [Fact]
    public void PhysicsPathComesFromItsOwnFamilysRegistryEntryElseBesideTheWorkingFolder()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            // Each family is expected to read HardwarePath from its own registry key.
            // SingleInstance, a PXA configuration, uses the SA key, and the EXA configuration uses
            // the MTRX key.
            TestHost.SetRegistry(@"SOFTWARE\Keysight\SA\Physics", "HardwarePath", host.PathOf("sa"));
            TestHost.SetRegistry(@"SOFTWARE\Keysight\MTRX\Physics", "HardwarePath", host.PathOf("mtrx"));
            xSAConfigTest config = Open(host);
            config.AddFamilyConfig(ProductFamilyEnum.EXA);
            config.AddConfig("Exa", ProductFamilyEnum.EXA);

            Assert.Equal(host.PathOf("sa"), config.Configs["SingleInstance"].PhysicsPath);
            Assert.Equal(host.PathOf("mtrx"), config.Configs["Exa"].PhysicsPath);
        }
        string workingFolder = Environment.CurrentDirectory;
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            string physics = Directory.CreateDirectory(host.PathOf("xSA_Physics/SAHardwareControl/etc")).FullName;
            // The working folder is set to 1/2/3/4/5 under the host folder, five levels below the
            // xSA_Physics/SAHardwareControl/etc folder created at the host folder's top. That
            // folder is the expected path, compared after trimming a trailing slash.
            Environment.CurrentDirectory = Directory.CreateDirectory(host.PathOf("1/2/3/4/5")).FullName;
            try
            {
                Assert.Equal(physics, Open(host).Configs["SingleInstance"].PhysicsPath.TrimEnd('/'));
            }
            finally
            {
                // The working folder belongs to the whole process, so it is restored in finally to
                // keep the change out of later tests.
                Environment.CurrentDirectory = workingFolder;
            }
        }
    }

    [Fact]
    public void SerialNumberRules()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);

            // The accepted forms in this data are: two letters and eight digits with one of the
            // listed prefixes, MFG with seven digits, and a lone 0. Refused are an empty string, a
            // serial number one digit short, the XX prefix, and a stray letter among the digits.
            foreach (string good in new[] { "US12345678", "MY00000001", "MFG1234567", "NA00000000", "0", "AA00000000" })
                Assert.True(config.ValidSerialNumber(good, true), good);
            foreach (string bad in new[] { "", "US1234567", "XX12345678", "US1234567X", "MFG12345X7" })
                Assert.False(config.ValidSerialNumber(bad, true), bad);
            // AA00000000 is expected to count as a virtual instrument serial number, and the real
            // PXA serial number is not.
            Assert.True(config.IsVirtualInstrumentSerialNumber("AA00000000"));
            Assert.False(config.IsVirtualInstrumentSerialNumber(PxaSerial));
        }
    }

    [Fact]
    public void FamilyConfigurationsAreAddedAndRemoved()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);

            // A family can be added only once. The family keys are expected in the order EXA, PXA,
            // VXT, whatever order they were added in.
            Assert.True(config.AddFamilyConfig(ProductFamilyEnum.VXT));
            Assert.False(config.AddFamilyConfig(ProductFamilyEnum.VXT));
            config.CreateDefaultFamilyConfig(ProductFamilyEnum.EXA);
            Assert.Equal(new[] { ProductFamilyEnum.EXA, ProductFamilyEnum.PXA, ProductFamilyEnum.VXT }, config.FamilyConfigs.Keys.ToArray());

            // Removing PXA, the family of the loaded configuration, is refused. VXT can be removed
            // once, and a second removal reports false.
            Assert.False(config.RemoveFamilyConfig(ProductFamilyEnum.PXA));
            Assert.True(config.RemoveFamilyConfig(ProductFamilyEnum.VXT));
            Assert.False(config.RemoveFamilyConfig(ProductFamilyEnum.VXT));

            config.DefaultFamilyConfiguration = ProductFamilyEnum.EXA;
            Assert.Equal(ProductFamilyEnum.EXA, config.DefaultFamilyConfiguration);
            // Naming a process configuration that does not exist leaves SingleInstance as current.
            config.CurrentProcessConfigName = "Missing";
            Assert.Equal("SingleInstance", config.CurrentProcessConfigName);
        }
    }

    [Fact]
    public void MultipleInstancesOnlyWhereTheModelAllowsThem()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);
            // The N9030A entry in the product table does not allow multiple instances, so setting
            // true is expected to have no effect. The M90XA entry does allow them, so that host
            // starts with true, and setting false is kept.
            config.AllowMultiInstance = true;
            Assert.False(config.AllowMultiInstance);
        }
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            xSAConfigTest config = Open(host, "M90XA.xml");
            Assert.True(config.AllowMultiInstance);
            config.AllowMultiInstance = false;
            Assert.False(config.AllowMultiInstance);
        }
    }

    [Fact]
    public void ResetToDefaultLeavesAWorkingDefaultConfiguration()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);
            config.AddConfig("Second");

            // ResetToDefault is expected to drop Second and leave only the default configuration,
            // for the PXA family and the N9030A model.
            config.ResetToDefault();

            Assert.Equal(new[] { "SingleInstance" }, config.GetConfigurationNames());
            Assert.Equal(ProductFamilyEnum.PXA, config.CurrentFamilyConfig.ProductFamily);
            Assert.Equal(Pxa, config.ModelNumber);
        }
    }

    [Fact]
    public void FileNamesFollowTheInstrumentFilenameAndStandaloneSetting()
    {
        using (var host = new TestHost(Pxa, PxaSerial))
        {
            xSAConfigTest config = Open(host);

            // An instrument file named Bench.xml is expected to become BenchConfig.xml, both as
            // the system file entry and as InstrumentFilename. The extension is matched regardless
            // of case, so Lab.XML becomes LabConfig.xml.
            config.InstrumentFilename = host.PathOf("Bench.xml");
            Assert.Equal("BenchConfig.xml", config.FileMapping.FindSystemFile().Filename);
            Assert.Equal("BenchConfig.xml", Path.GetFileName(config.InstrumentFilename));
            config.InstrumentFilename = host.PathOf("Lab.XML");
            Assert.Equal("LabConfig.xml", Path.GetFileName(config.InstrumentFilename));

            // Changing IsStandaloneApp also marks the configuration dirty.
            config.IsStandaloneApp = true;
            Assert.True(config.IsStandaloneApp);
            Assert.True(config.IsDirty);
        }
    }
}

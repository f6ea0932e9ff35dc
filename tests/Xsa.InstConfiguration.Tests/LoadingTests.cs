/*
 * Tests how loading through TestHost turns a model, a serial number and an optional file into the
 * read-only configuration. Each host is built from the model and serial number that secure storage
 * is meant to report, and a test writes a file before Load when it needs one. The cases cover: no
 * file, a matching file, a file for another model, unprogrammed storage, a PC host with module
 * entries, a corrupt file with a good backup, fallbacks for the default configuration, and a
 * modular chassis file name.
 */
using System;
using System.IO;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;
using Xunit;

public class LoadingTests
{
    /// <summary>
    /// This is a PXA (N9030A) file in which Remote is the default and has its own ports, and
    /// SingleInstance is disabled. Later tests edit it with Replace, so the attribute text they
    /// replace must stay exactly as written here.
    /// </summary>
    private const string PxaFile =
        "<xSAConfiguration ModelNum='N9030A' SerNum='US12345678' DefaultConfig='Remote' PhysImpl='RawData' />" +
        "<xSAProcessConfiguration ConfigName='Remote' DisplayName='Remote desk' ProdFamily='PXA' SocketPort='5125' TelnetPort='5123' HiSlipDev='1' PhysicsServerPort='3575' />" +
        "<xSAProcessConfiguration ConfigName='SingleInstance' ProdFamily='PXA' Enabled='False' />";

    [Fact]
    public void InstrumentWithoutFileGetsTheDefaultConfiguration()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            IxSAConfiguration config = host.Load();

            // Load is expected to mark the configuration as loaded and to hand back the same
            // object that GetReadOnlyInterface returns.
            Assert.True(xSAConfigMaintenance.IsLoaded);
            Assert.Same(config, xSAConfigMaintenance.GetReadOnlyInterface());
            Assert.Equal(new[] { "SingleInstance" }, config.GetConfigurationNames());
            Assert.Equal(ProductFamilyEnum.PXA, config.CurrentFamilyConfigName);
            Assert.Equal("N9030A", config.ModelNumber);
            Assert.Equal("PXA", config.ModelName);
            Assert.Equal("US12345678", config.SerialNumber);
            IxSAProcessConfiguration current = config.CurrentProcessConfig;
            Assert.Equal(XsaConfigConstants.DefaultSocketPort, current.SocketPort);
            Assert.Equal(XsaConfigConstants.DefaultTelnetPort, current.TelnetPort);
            Assert.False(config.IsCurrentProcessConfigDisplayable);
        }
    }

    [Fact]
    public void InstrumentReadsItsFile()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            host.Write("xSAInstConfig.xml", PxaFile);

            IxSAConfiguration config = host.Load();

            Assert.Equal(new[] { "Remote", "SingleInstance" }, config.GetConfigurationNames());
            // SingleInstance is left out of the enabled names because the file sets
            // Enabled='False'.
            Assert.Equal(new[] { "Remote" }, config.GetEnabledConfigurationNames());
            Assert.Equal("Remote", config.DefaultConfigName);
            Assert.Equal("Remote", config.CurrentProcessConfigName);
            Assert.Equal(5125, config.CurrentProcessConfig.SocketPort);
            Assert.Equal(1, config.CurrentProcessConfig.HiSLIPDeviceNumber);
            Assert.Equal(PhysicsImplementationEnum.RawData, config.PhysicsImplementation);
        }
    }

    [Fact]
    public void InstrumentIgnoresAFileOfAnotherModel()
    {
        // The host is an N9020A but the file names N9030A. The file's configurations are expected
        // to be dropped, and the host's own model number kept.
        using (var host = new TestHost("N9020A", "US12345678"))
        {
            host.Write("xSAInstConfig.xml", PxaFile);

            IxSAConfiguration config = host.Load();

            Assert.Equal(new[] { "SingleInstance" }, config.GetConfigurationNames());
            Assert.Equal("N9020A", config.ModelNumber);
        }
    }

    [Fact]
    public void UnprogrammedSecureStorageIgnoresTheFile()
    {
        // The secure storage stub treats "0" as an unprogrammed value. With it, the file is
        // ignored and the model falls back to N9010A instead of the file's N9030A.
        using (var host = new TestHost("0", "0"))
        {
            host.Write("xSAInstConfig.xml", PxaFile);

            IxSAConfiguration config = host.Load();

            Assert.False(config.IsControllerSecureStorageInitialized);
            Assert.Equal(new[] { "SingleInstance" }, config.GetConfigurationNames());
            Assert.Equal("N9010A", config.ModelNumber);
        }
    }

    [Fact]
    public void PcHostTakesModelAndSerialFromTheFile()
    {
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            // On the PCSERNO host, the module file gives each configuration its own model and
            // serial number. Cxa is expected to be current, so the top-level ModelNumber and
            // SerialNumber report Cxa's values.
            host.WriteModuleHostFile("Cxa",
                "<xSAProcessConfiguration ConfigName='Cxa' ProdFamily='CXA_x' ModelNum='M9290A' SerNum='MY12345678' />" +
                "<xSAProcessConfiguration ConfigName='Vxt' ProdFamily='VXT' SocketPort='5125' TelnetPort='5123' HiSlipDev='1' ModelNum='M9420A' SerNum='MY87654321' />");

            IxSAConfiguration config = host.Load();

            Assert.Equal(new[] { "Cxa", "Vxt" }, config.GetConfigurationNames());
            Assert.Equal("M9290A", config.ModelNumber);
            Assert.Equal("MY12345678", config.SerialNumber);
            Assert.Equal(ProductFamilyEnum.CXA_x, config.CurrentFamilyConfigName);
            Assert.Equal(ProductFamilyEnum.VXT, config.GetProcessConfigFamilyName("Vxt"));
            Assert.Equal("M9420A", config.GetConfiguration("Vxt").HostIdModel);
            // HostIdModel differs by level: the Vxt configuration reports its module model M9420A,
            // while the configuration as a whole reports the PC's PCSERNO.
            Assert.Equal("PCSERNO", config.HostIdModel);
        }
    }

    [Fact]
    public void CorruptFileIsReadAndRestoredFromItsBackup()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            // Only the .bak file holds valid XML, and the .xml file breaks off mid-element. The
            // expected result is read from the backup, and the main file is rewritten with the
            // same text.
            host.Write("xSAInstConfig.bak", PxaFile);
            File.WriteAllText(host.PathOf("xSAInstConfig.xml"), "<item><xSAConfiguration");

            IxSAConfiguration config = host.Load();

            Assert.Equal("Remote", config.DefaultConfigName);
            Assert.Equal(File.ReadAllText(host.PathOf("xSAInstConfig.bak")), File.ReadAllText(host.PathOf("xSAInstConfig.xml")));
        }
    }

    [Fact]
    public void MissingDefaultConfigAttributeFallsBackToTheDefaultConfiguration()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            // Without DefaultConfig the whole file is set aside. Only the default SingleInstance
            // remains, and it is enabled even though the file disabled it.
            host.Write("xSAInstConfig.xml", PxaFile.Replace("DefaultConfig='Remote'", ""));

            IxSAConfiguration config = host.Load();

            Assert.Equal(new[] { "SingleInstance" }, config.GetConfigurationNames());
            Assert.True(config.CurrentProcessConfig.Enabled);
        }
    }

    [Fact]
    public void DefaultConfigNamingNoConfigurationFallsBack()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            // When DefaultConfig names a configuration that does not exist, the default falls back
            // to SingleInstance.
            host.Write("xSAInstConfig.xml", PxaFile.Replace("DefaultConfig='Remote'", "DefaultConfig='Gone'"));
            Assert.Equal("SingleInstance", host.Load().DefaultConfigName);
        }
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            // Here SingleInstance is renamed to Spare and marked NotInstalled, so the fallback is
            // expected to be Remote instead.
            host.Write("xSAInstConfig.xml", PxaFile.Replace("DefaultConfig='Remote'", "DefaultConfig='Gone'")
                .Replace("ConfigName='SingleInstance'", "ConfigName='Spare' HWStatus='NotInstalled'"));
            Assert.Equal("Remote", host.Load().DefaultConfigName);
        }
    }

    [Fact]
    public void ModularChassisFileNameAllowsSeveralDisplayableInstances()
    {
        using (var host = new TestHost("PCSERNO", "US00000001"))
        {
            // The file on disk is the model number with Config.xml appended, while Load is given
            // M90XA.xml. The M90XA entry in the product table allows multiple instances, so
            // AllowMultiInstance is expected to be true.
            host.Write("M90XAConfig.xml",
                "<xSAConfiguration ModelNum='M90XA' SerNum='MY12345678' ModSerNumSrc='Config' DefaultConfig='Left' />" +
                "<xSAProcessConfiguration ConfigName='Left' DisplayName='Left module' ProdFamily='CXA_x' ModelNum='M9290A' SerNum='MY00000001' />" +
                "<xSAProcessConfiguration ConfigName='Right' DisplayName='Right module' ProdFamily='CXA_x' SocketPort='5125' TelnetPort='5123' HiSlipDev='1' ModelNum='M9290A' SerNum='MY00000002' />");

            IxSAConfiguration config = host.Load("M90XA.xml");

            Assert.True(config.AllowMultiInstance);
            Assert.Equal(new[] { "Left", "Right" }, config.GetConfigurationNames());
            Assert.Equal("Right module", config.GetProcessConfigDisplayName("Right"));
        }
    }
}

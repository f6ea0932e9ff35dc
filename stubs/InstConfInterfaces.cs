// Stand-in for the Keysight.SA.InstConfInterfaces assembly (enums and interfaces), which
// can't be had. Written from the members that Xsa.InstConfiguration uses.
namespace Keysight.SA.InstConfInterfaces
{
    public enum ProductFamilyEnum
    {
        Undefined, UnknownApp, UndefinedProduct, UnsupportedProduct,
        EXA, MXA, PXA, UXA, CXA_x, FSx,
        VXT,
        FSX_NoHW, FSW, MXA_X, EXA_Legacy, Smithfield, Shasta, Handheld, XApp, Kiev, AXPXSA, DDPP,
        XSeriesShared, pfVSignalAnalyzer,
        SIGAN, PNA, EMI, WCTS, WCDS, ORACLE, XAPP, BSE, NFA, HANDHELD, RCT
    }

    public enum PhysicsImplementationEnum
    {
        Undefined, NullPhysics, ProductSpecific, RawData, DomainCorrection, Full, Tuali, X64Physics
    }

    /// <summary>Where the model and serial number come from.</summary>
    public enum xSAModelSerNumSource
    {
        /// <summary>The configuration file's own values.</summary>
        Instrument = 0,
        /// <summary>The host's secure storage.</summary>
        OperatingSystem = 1,
        Host = OperatingSystem,
        /// <summary>The module's host ID, kept in the process configuration.</summary>
        Module = 2,
        Config = Module
    }

    public enum xSALaunchEnum { Internal }

    public enum HWStatusEnum { UseDiscoveredHW, NotInstalled }

    public enum XFamilyUsage { ModuleWithProcessSettings, SingleInstanceUsage }

    public interface IxSAHostID
    {
        bool HostIdEnabled { get; }
        string ModelName { get; }
        string HostIdModel { get; }
        string HostIdSerialNumber { get; }
    }

    public interface IxSAConfigSettings
    {
    }

    public interface IPorts
    {
        int Index { get; }
        int HiSLIPDeviceNumber { get; }
        int SocketPort { get; }
        int TelnetPort { get; }
        int PhysicsServerPort { get; }
    }

    public interface IxSAFamilyConfiguration : IxSAHostID
    {
        string HostId { get; }
        string ModelNumber { get; }
        string SerialNumber { get; }
        ProductFamilyEnum ProductFamily { get; }
        bool UsesSerialNumber { get; }
        PhysicsImplementationEnum PhysicsImplementation { get; }
        bool IsMutableModelSerialNumber { get; }
        xSAModelSerNumSource ModelSerialNumberSource { get; }
    }

    public interface IxSAProcessConfiguration : IxSAHostID
    {
        string ConfigurationName { get; }
        string DisplayName { get; }
        ProductFamilyEnum ProductFamily { get; }
        bool Enabled { get; }
        int HiSLIPDeviceNumber { get; }
        int SocketPort { get; }
        int TelnetPort { get; }
        int PhysicsServerPort { get; }
    }

    /// <summary>Read-only view of the instrument configuration.</summary>
    public interface IxSAConfiguration
    {
        bool AllowMultiInstance { get; }
        IxSAFamilyConfiguration CurrentFamilyConfig { get; }
        ProductFamilyEnum CurrentFamilyConfigName { get; set; }
        IxSAFamilyConfiguration GetFamilyConfiguration(ProductFamilyEnum familyName);
        ProductFamilyEnum[] GetFamilyConfigurationNames();
        IxSAProcessConfiguration CurrentProcessConfig { get; }
        string CurrentProcessConfigName { get; }
        IxSAProcessConfiguration GetConfiguration(string configName);
        string[] GetConfigurationNames();
        string[] GetEnabledConfigurationNames();
        string[] GetEnabledConfigurationNames(PhysicsImplementationEnum? physicsImpl);
        string GetProcessConfigDisplayName(string configName);
        ProductFamilyEnum? GetProcessConfigFamilyName(string configName);
        string GetConfigFileFolder();
        bool HostIdEnabled { get; }
        string HostIdModel { get; }
        string HostIdSerialNumber { get; }
        bool IsCurrentProcessConfigDisplayable { get; }
        bool IsProcessConfigDisplayable(string configName);
        bool IsProcessConfigDisplayable(IxSAProcessConfiguration config);
        IPorts GetPortsFromTable(int chassisNumber, int slotNumber);
        bool IsControllerSecureStorageInitialized { get; }
        bool IsSecureStorageInitialized { get; }
        bool IsSimulatedPhysics { get; }
        bool IsStandaloneApp { get; }
        string ModelName { get; }
        string ModelNumber { get; }
        PhysicsImplementationEnum PhysicsImplementation { get; }
        string DefaultConfigName { get; }
        string SerialNumber { get; }
        bool UsesSerialNumber { get; }
        IxSAConfigSettings Settings { get; }
        bool ValidConfigurationExists { get; }
        bool UseSlotBasedPorts { get; }
        string ToString(bool verbose, bool includeProcessConfigs);
    }
}

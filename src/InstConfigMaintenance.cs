/*
 * Declares the writable side of the instrument configuration model as four interfaces, with no
 * implementation of its own. IxSAConfigMaintenance extends IxSAConfiguration and IxSAHostID with
 * members to add, create, remove, read, write and validate configurations, and IxSAConfigTest
 * extends it further with family-level, file-mapping and reset members. Its Configs and
 * FamilyConfigs collections expose IProcessConfigMaintenance and IFamilyConfigMaintenance values,
 * each of which extends its matching configuration contract and IxSAHostID with settable members.
 * The GetMaintenanceInterface overloads take a configuration of the read-side type and return the
 * matching maintenance type.
 */
using System.Collections.Generic;

using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
    {//   nested 1
    /// <summary>
    /// Any implementer must also satisfy IxSAConfiguration and IxSAHostID, so one object serves as
    /// both the read view and this editing view of the configuration.
    /// </summary>
    public interface IxSAConfigMaintenance : IxSAConfiguration, IxSAHostID
        {
        /// <summary>
        /// The two AddConfig overloads differ in input and result: this one takes a built
        /// configuration object and returns nothing, while the next takes only a name and returns a
        /// bool.
        /// </summary>
        void AddConfig(IxSAProcessConfiguration config);
        bool AddConfig(string configName);

        /// <summary>
        /// Being a SortedDictionary, this collection and FamilyConfigs enumerate in key order as
        /// set by whatever comparer the implementation supplies, not in insertion order.
        /// </summary>
        SortedDictionary<string, IProcessConfigMaintenance> Configs { get; }
        void ClearDirty();
        void CreateDefaultFamilyConfig(ProductFamilyEnum prodFamily);
        IProcessConfigMaintenance CreateProcessConfiguration(string configName, string displayName,
                    bool isStandalone, xSAModelSerNumSource modSerNumSrc);
        /// <summary>
        /// Overload of the previous method that takes an existing configuration in place of the
        /// standalone flag and serial-number source.
        /// </summary>
        IProcessConfigMaintenance CreateProcessConfiguration(string configName, string displayName,
                                                             IxSAProcessConfiguration cloneFrom);

        string DefaultConfiguration { get; set; }

        IFamilyConfigMaintenance GetMaintenanceInterface(IxSAFamilyConfiguration familyConfig);
        IProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration procConfig);

        /// <summary>
        /// The nullable return lets the implementation give back null instead of an enum value.
        /// </summary>
        PhysicsImplementationEnum? GetPhysicsImplViaConfigName(string configName);
        SortedDictionary<ProductFamilyEnum, IFamilyConfigMaintenance> FamilyConfigs { get; }

        string HostId { get; set; }
        bool IsDirty { get; }
        bool IsMutableModelSerialNumber { get; }
        bool IsServiceScpi { get; set; }
        bool IsVirtualInstrumentSerialNumber(string value);
        string ModelName { get; set; }
        string ModelNumber { get; set; }
        xSAModelSerNumSource ModelSerialNumberSource { get; set; }
        PhysicsImplementationEnum PhysicsImplementation { get; set; }
        void ReadConfigFile(string currentConfig = "");
        void ReadSecureStorage();
        bool RemoveConfig(string configName);
        string SerialNumber { get; set; }
        void SetCurrentProcessConfig(string configName);
        bool SetInstrumentId(string modelNumber, string serialNumber, string mfgModelId);
        string ToString(bool verbose, bool includeProcessConfigs);
        bool UsesSerialNumber { get; set; }
        /// <summary>
        /// The port and HiSLIP validators share one shape: each takes a proposed value and the
        /// configuration being edited and returns an int, and the overloads without an out
        /// parameter omit CollisionInfo. Because silent is optional with default false, that
        /// default is compiled into each call site.
        /// </summary>
        int ValidHiSlipDev(int value, IxSAProcessConfiguration curConfig,
                    out CollisionInfo collisionInfo, bool silent = false);
        int ValidSocketPort(int value, IxSAProcessConfiguration curConfig,
                    out CollisionInfo collisionInfo, bool silent = false);
        int ValidSocketPort(int value, IxSAProcessConfiguration curConfig, bool silent = false);
        int ValidTelnetPort(int value, IxSAProcessConfiguration curConfig,
                    out CollisionInfo collisionInfo, bool silent = false);
        int ValidTelnetPort(int value, IxSAProcessConfiguration curConfig, bool silent = false);
        int ValidPhysicsServerPort(int value, IxSAProcessConfiguration curConfig,
                    out CollisionInfo collisionInfo, bool silent = false);
        int ValidPhysicsServerPort(int value, IxSAProcessConfiguration curConfig, bool silent = false);
        string ValidateConfigName(string proposedName);
        void WriteConfigFile();
        } // IxSAConfigMaintenance

    /// <summary>
    /// Extends the maintenance contract, so an object typed as IxSAConfigTest can be passed
    /// wherever IxSAConfigMaintenance is expected.
    /// </summary>
    public interface IxSAConfigTest : IxSAConfigMaintenance
        {
        /// <summary>
        /// Adds a third AddConfig overload that also names the product family.
        /// </summary>
        bool AddConfig(string configName, ProductFamilyEnum prodFamily);
        bool AddFamilyConfig(ProductFamilyEnum familyName);

        bool AllowMultiInstance { get; set; }
        IProcessConfigMaintenance CreateProcessConfiguration(string configName, string displayName,
                                bool isStandalone, ProductFamilyEnum prodFamily);

        string CurrentProcessConfigName { get; set; }
        ProductFamilyEnum DefaultFamilyConfiguration { get; set; }
        FileMap FileMapping { get; }
        string InstrumentFilename { get; set; }
        bool IsStandaloneApp { get; set; }
        void MakeFileWriteable(string fullFilename);
        bool RemoveFamilyConfig(ProductFamilyEnum familyName);
        void ResetToDefault();
        bool SetFileMappingVersion(ProductFamilyEnum family, int version);
        bool ValidSerialNumber(string value, bool silent = false);
        }

    public interface IFamilyConfigMaintenance : IxSAFamilyConfiguration, IxSAHostID
        {
        string HostId { get; set; }
        bool HostIdEnabled { get; set; }
        string HostIdModel { get; set; }
        string HostIdSerialNumber { get; set; }
        string ModelName { get; set; }
        bool UsesSerialNumber { get; set; }
        }

    /// <summary>
    /// Unlike IFamilyConfigMaintenance, this also exposes networking and bus-location members, so
    /// each process configuration carries its own ports and slot values.
    /// </summary>
    public interface IProcessConfigMaintenance : IxSAProcessConfiguration, IxSAHostID
        {
        string DisplayName { get; set; }
        bool Enabled { get; set; }
        int HiSLIPDeviceNumber { get; set; }
        bool IsModuleSecureStorageInitialized { get; set; }
        xSALaunchEnum LaunchType { get; set; }

        string HostId { get; set; }
        bool HostIdEnabled { get; set; }
        string ModelName { get; set; }
        string HostIdModel { get; set; }
        string HostIdSerialNumber { get; set; }

        HWStatusEnum HWStatus { get; set; }
        string PhysicsConfigurationName { get; set; }
        string PhysicsPath { get; set; }
        int PhysicsServerPort { get; set; }
        ProductFamilyEnum ProductFamily { get; set; }
        int SocketPort { get; set; }
        int TelnetPort { get; set; }

        /// <summary>
        /// ChassisNumber, BusNumber and DeviceNumber are short while SlotNumber is int, so values
        /// assigned to the first three must fit in 16 signed bits.
        /// </summary>
        short ChassisNumber { get; set; }
        short BusNumber { get; set; }
        short DeviceNumber { get; set; }
        int SlotNumber { get; set; }
        } // IProcessConfigMaintenance
    }//   nested 1

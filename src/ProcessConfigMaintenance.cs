/*
 * Wraps one ProcessConfiguration and exposes it through the maintenance, process-configuration and
 * host-ID interfaces. Most properties pass reads and writes straight to the wrapped object. The
 * four port properties instead consult the XsaConfiguration singleton on each access. When
 * slot-based ports are on, they return values looked up by this process's chassis and slot numbers
 * and ignore writes; otherwise they read and write the explicit port values stored on the wrapped
 * configuration.
 */
#region

using Keysight.SA.InstConfInterfaces;

#endregion

namespace Xsa.InstConfiguration
{
/// <summary>
/// Holds no state of its own beyond the wrapped reference, so two wrappers around the same
/// ProcessConfiguration see each other's changes.
/// </summary>
internal class ProcessConfigMaintenance : IProcessConfigMaintenance, IxSAProcessConfiguration, IxSAHostID
{

        #region Fields

        /// <summary>
        /// Never reassigned after construction; every property dereferences it without a null
        /// check.
        /// </summary>
        private ProcessConfiguration _procConfig;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// The as cast yields null when the argument is null or some other IxSAProcessConfiguration
        /// implementation, and any later property access then throws NullReferenceException.
        /// </summary>
        public ProcessConfigMaintenance(IxSAProcessConfiguration procConfig) {
            _procConfig = procConfig as ProcessConfiguration;
        }

        public ProcessConfigMaintenance(ProcessConfiguration procConfig) {
            _procConfig = procConfig;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the concrete wrapped object to code in this assembly.
        /// </summary>
        internal ProcessConfiguration ProcConfig {
            get {
                return _procConfig;
            }
        }

        public string ConfigurationName {
            get {
                return _procConfig.ConfigurationName;
            }
        }

        public string DisplayName {
            get {
                return _procConfig.DisplayName;
            }
            set {
                _procConfig.DisplayName = value;
            }
        }

        public ProductFamilyEnum ProductFamily {
            get {
                return _procConfig.ProductFamily;
            }
            set {
                _procConfig.ProductFamily = value;
            }
        }

        public bool Enabled {
            get {
                return _procConfig.Enabled;
            }
            set {
                _procConfig.Enabled = value;
            }
        }

        /// <summary>
        /// The mode is read from XsaConfiguration.Instance on every get and set, so switching
        /// UseSlotBasedPorts changes the result without touching this object; the explicit value
        /// stored while the mode was off comes back when it is turned off again.
        /// </summary>
        public int HiSLIPDeviceNumber {
            get {
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    // The table lookup is keyed by the current ChassisNumber and SlotNumber, so
                    // changing either moves this process to another table entry.
                    IPorts procPorts = XsaConfiguration.Instance
                        .GetPortsFromTable(ChassisNumber, SlotNumber);
                    return procPorts.HiSLIPDeviceNumber;
                }
                else {
                    return _procConfig.ExplicitHiSLIPDeviceNumber;
                }
            }
            set {
                // In slot-based mode the assignment is dropped without error: setting 3 leaves
                // ExplicitHiSLIPDeviceNumber unchanged, and the getter keeps returning the table
                // value.
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    return;
                }
                _procConfig.ExplicitHiSLIPDeviceNumber = value;
            }
        }

        public xSALaunchEnum LaunchType {
            get {
                return _procConfig.LaunchType;
            }
            set {
                _procConfig.LaunchType = value;
            }
        }


        public HWStatusEnum HWStatus {
            get {
                return _procConfig.HWStatus;
            }
            set {
                _procConfig.HWStatus = value;
            }
        }

        public string PhysicsConfigurationName {
            get {
                return _procConfig.PhysicsConfigurationName;
            }
            set {
                _procConfig.PhysicsConfigurationName = value;
            }
        }

        public string PhysicsPath {
            get {
                return _procConfig.PhysicsPath;
            }
            set {
                _procConfig.PhysicsPath = value;
            }
        }

        /// <summary>
        /// Follows the same slot-based or explicit rule as HiSLIPDeviceNumber, using the table's
        /// PhysicsServerPort.
        /// </summary>
        public int PhysicsServerPort {
            get {
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    IPorts procPorts = XsaConfiguration.Instance
                        .GetPortsFromTable(ChassisNumber, SlotNumber);
                    return procPorts.PhysicsServerPort;
                }
                else {
                    return _procConfig.ExplicitPhysicsServerPort;
                }
            }
            set {
                // Writes are ignored in slot-based mode, as for the other ports.
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    return;
                }
                _procConfig.ExplicitPhysicsServerPort = value;
            }
        }

        /// <summary>
        /// Same rule again for SocketPort: the table value by chassis and slot when slot-based
        /// ports are on, ExplicitSocketPort otherwise.
        /// </summary>
        public int SocketPort {
            get {
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    IPorts procPorts = XsaConfiguration.Instance
                        .GetPortsFromTable(ChassisNumber, SlotNumber);
                    return procPorts.SocketPort;
                }
                else {
                    return _procConfig.ExplicitSocketPort;
                }
            }
            set {
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    return;
                }
                _procConfig.ExplicitSocketPort = value;
            }
        }

        /// <summary>
        /// TelnetPort is the last of the four ports with this rule; each getter performs its own
        /// table lookup rather than caching the result.
        /// </summary>
        public int TelnetPort {
            get {
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    IPorts procPorts = XsaConfiguration.Instance
                        .GetPortsFromTable(ChassisNumber, SlotNumber);
                    return procPorts.TelnetPort;
                }
                else {
                    return _procConfig.ExplicitTelnetPort;
                }
            }
            set {
                if (XsaConfiguration.Instance.UseSlotBasedPorts) {
                    return;
                }
                _procConfig.ExplicitTelnetPort = value;
            }
        }

        /// <summary>
        /// Besides being forwarded, this value and SlotNumber select the table entry that the port
        /// getters read in slot-based mode.
        /// </summary>
        public short ChassisNumber {
            get {
                return _procConfig.ChassisNumber;
            }
            set {
                _procConfig.ChassisNumber = value;
            }
        }

        public short BusNumber {
            get {
                return _procConfig.BusNumber;
            }
            set {
                _procConfig.BusNumber = value;
            }
        }

        public short DeviceNumber {
            get {
                return _procConfig.DeviceNumber;
            }
            set {
                _procConfig.DeviceNumber = value;
            }
        }

        /// <summary>
        /// Changing the slot in slot-based mode changes every port getter's result on its next
        /// read; for example, moving from slot 2 to slot 3 makes TelnetPort return slot 3's table
        /// value.
        /// </summary>
        public int SlotNumber {
            get {
                return _procConfig.SlotNumber;
            }
            set {
                _procConfig.SlotNumber = value;
            }
        }

        public short PCIAddress {
            get {
                return _procConfig.PCIAddress;
            }
            set {
                _procConfig.PCIAddress = value;
            }
        }

        /// <summary>
        /// Pass-through to the wrapped configuration's flag in both directions.
        /// </summary>
        public bool IsModuleSecureStorageInitialized {
            get {
                return _procConfig.IsModuleSecureStorageInitialized;
            }
            set {
                _procConfig.IsModuleSecureStorageInitialized = value;
            }
        }

        /// <summary>
        /// The host-ID properties from here down implement IxSAHostID by forwarding to the wrapped
        /// object, with no validation in this class.
        /// </summary>
        public string HostId {
            get {
                return _procConfig.HostId;
            }
            set {
                _procConfig.HostId = value;
            }
        }

        public bool HostIdEnabled {
            get {
                return _procConfig.HostIdEnabled;
            }
            set {
                _procConfig.HostIdEnabled = value;
            }
        }

        public string ModelName {
            get {
                return _procConfig.ModelName;
            }
            set {
                _procConfig.ModelName = value;
            }
        }

        public string HostIdModel {
            get {
                return _procConfig.HostIdModel;
            }
            set {
                _procConfig.HostIdModel = value;
            }
        }

        public string HostIdSerialNumber {
            get {
                return _procConfig.HostIdSerialNumber;
            }
            set {
                _procConfig.HostIdSerialNumber = value;
            }
        }

        #endregion
    }
}

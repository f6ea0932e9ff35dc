/*
 * Holds the settings of one analyzer process configuration: name, display name, product family,
 * remote-control ports, HiSLIP device number, physics settings, launch and hardware-status
 * choices, PCI and chassis location, and a per-process host ID. An object is built in one of three
 * ways: by cloning another one, from a host ID, or from defaults taken from the registry and
 * product tables. CreateConfig then overlays the attributes of an XML element through ParseXML,
 * and WriteToXmlDoc turns the state back into an element. Port setters send values through
 * XsaConfiguration's validators. Most setters mark the object dirty when a stored value changes,
 * and parsing or writing clears that mark. The public port getters read a slot-based port table
 * when XsaConfiguration enables it, and otherwise return the stored values.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Keysight.SA.InstConfInterfaces;
using System.IO;

namespace Xsa.InstConfiguration
{
    internal class ProcessConfiguration : IxSAProcessConfiguration, IxSAHostID
    {
        /// <summary>
        /// Guard for InitializeStatics; the method only sets it, so every call after the first
        /// returns at once.
        /// </summary>
        static private bool _staticsInitialized = false;
        /// <summary>
        /// Cached result of GetDefaultPhysicsPath; null means it has not been looked up yet, and
        /// the PhysicsPath getter fills it on demand.
        /// </summary>
        private string _defaultPhysicsPath = null;
        /// <summary>
        /// Port defaults used by ResetPorts, which writes them straight into the fields without
        /// validation.
        /// </summary>
        static private int _defaultTelnetPort = XsaConfigConstants.DefaultTelnetPort;
        static private int _defaultSocketPort = XsaConfigConstants.DefaultSocketPort;

        /// <summary>
        /// Element name written by WriteToXmlDoc for each process configuration.
        /// </summary>
        internal const string Node_ProcessConfig = "xSAProcessConfiguration";
        /// <summary>
        /// XML attribute names read by ParseXML and written by WriteXmlAttributes. TelnetPort and
        /// SocketPort are also used as registry value names in Initialize.
        /// </summary>
        private const string TokenKey_ConfigName = "ConfigName";
        private const string TokenKey_DisplayName =  "DisplayName";
        private const string TokenKey_ProductFamily =  "ProdFamily";
        private const string TokenKey_Enabled = "Enabled";
        private const string TokenKey_HiSlipDev = "HiSlipDev";
        private const string TokenKey_Launch = "Launch";
        private const string TokenKey_HWStatus = "HWStatus";
        private const string TokenKey_PhysicsConfig = "PhysicsConfig";
        /// <summary>
        /// Registry value name for the physics path, read only by GetDefaultPhysicsPath and never
        /// written as an XML attribute.
        /// </summary>
        private const string TokenKey_PhysicsPath = "HardwarePath";
        private const string TokenKey_ServerPort = "PhysicsServerPort";
        private const string TokenKey_SocketPort = "SocketPort";
        private const string TokenKey_TelnetPort = "TelnetPort";
        private const string TokenKey_ChassisNumber = "ChassisNumber";
        private const string TokenKey_BusNumber = "BusNumber";
        private const string TokenKey_DeviceNumber = "DeviceNumber";
        private const string TokenKey_SlotNumber = "SlotNumber";
        private const string TokenKey_PCIAddress = "PCIAddress";

        /// <summary>
        /// Readable port names used in the collision messages thrown by the Enabled setter and
        /// returned by PortNumberEnumToString.
        /// </summary>
        internal const string PortName_Telnet = "Telnet port";
        internal const string PortName_Socket = "Socket port";
        internal const string PortName_PhysicsServer = "Physics Server port";
        internal const string PortName_HiSlipDev = "HiSLIP device number";
        internal const string PortName_Unknown = "Unknown external port";
        /// <summary>
        /// Selects a port for GetPort and SetPort; Unknown reads as -1 and a write to it is
        /// ignored.
        /// </summary>
        internal enum PortNumberEnum { Telnet, Socket, PhysicsServer, Unknown };

        private static void InitializeStatics()
        {
            if (_staticsInitialized) 
                return;
            _staticsInitialized = true;
        }
        
        /// <summary>
        /// Stays false while a constructor runs. The Explicit*Port setters pass its negation to the
        /// validators, so ports set during construction are validated in the other mode from later
        /// changes.
        /// </summary>
        private bool _initializationComplete = false;
        
        private string _name;
        private string _displayName;
        private int _hislipDev;
        private string _physicsConfigName;
        private ProductFamilyEnum _prodFamily;
        private int _serverPort;
        private int _socketPort;
        private int _telnetPort;
        private bool _enabled;
        private xSALaunchEnum _launchType;

        /// <summary>
        /// Starts disabled with empty model, serial and host strings; constructors and ParseXML
        /// fill it in.
        /// </summary>
        private XsaHostId _hostId = new XsaHostId(false, "", "", "");
        private string _physicsPath = string.Empty;
        private HWStatusEnum _hwStatus = HWStatusEnum.UseDiscoveredHW;

        /// <summary>
        /// Starts true, so a new configuration counts as unsaved until ParseXML or
        /// WriteXmlAttributes clears the flag.
        /// </summary>
        private bool _isDirty = true;

        /// <summary>
        /// -1 marks each location field as unset. WriteXmlAttributes writes only values of 0 or
        /// more, and ParseXML narrows the parsed ints to short for every field except the slot
        /// number.
        /// </summary>
        private short _chassisNumber = -1;
        private short _busNumber = -1;      // EXF PCI Bus Number for this SpecAn process.
        private short _deviceNumber = -1;   // EXF PCI Device number for this SpecAn process.
        private int   _slotNumber = -1;
        private short _pciAddress = -1;

        // used internally in XSAConfiguration as an inital false state for while waiting to use the config file stored set.  Set from
        // an accessor because otherwise the SecureStorageProtocol code is going to try to initialize until the Host ID is set.
        private bool _moduleSecureStorageInitialized = true;

        // this is the generic version for cloning an existing process config to create a new one.
        internal ProcessConfiguration(string configName, string displayName, ProcessConfiguration cloneFrom)
        {
            // Clone constructor: copies the ports, physics settings, family, launch type, hardware
            // status and host ID of an existing configuration under a new validated name. The
            // location fields are not copied and stay -1.
            InitializeStatics();

            _name = XsaConfiguration.ValidateConfigName(configName);
            _displayName = displayName;
            // Reads cloneFrom's public port getters, so under slot-based ports the table values
            // are copied, not cloneFrom's stored fields. Each value then passes through the
            // validating Explicit setter while _initializationComplete is still false.
            ExplicitTelnetPort = cloneFrom.TelnetPort;
            ExplicitSocketPort = cloneFrom.SocketPort;
            ExplicitHiSLIPDeviceNumber = cloneFrom.HiSLIPDeviceNumber;
            ExplicitPhysicsServerPort = cloneFrom.PhysicsServerPort;
            _physicsConfigName = cloneFrom._physicsConfigName;
            _prodFamily = cloneFrom._prodFamily;
            _enabled = cloneFrom._enabled;
            // The host ID is filled in through Copy into this object's own XsaHostId instance, so
            // the two configurations do not hold the same host ID object.
            _hostId.Copy(cloneFrom._hostId);
            _launchType = cloneFrom._launchType;
            _physicsPath = cloneFrom._physicsPath;
            _hwStatus = cloneFrom._hwStatus;

            // Looks up and caches the default physics path for the copied family now, instead of
            // waiting for the PhysicsPath getter.
            _defaultPhysicsPath = GetDefaultPhysicsPath(_prodFamily.ToString());
            _initializationComplete = true;
        }

        /// <summary>
        /// Passes a null family, so Initialize receives an empty family string, Enum.Parse fails on
        /// it and the catch branch decides the family.
        /// </summary>
        internal ProcessConfiguration(string configName, string displayName, bool isStandalone, xSAModelSerNumSource modSerNumSrc)
            : this(configName, displayName, isStandalone, modSerNumSrc, null)
        {
        }

        internal ProcessConfiguration(string configName, string displayName, bool isStandalone, ProductFamilyEnum prodFamily)
            : this(configName, displayName, isStandalone, null, prodFamily)
        {
        }

        /// <summary>
        /// Builds a configuration named "Model_Serial" from a host ID; model "M1" with serial "S2"
        /// gives the name "M1_S2". The name does not go through ValidateConfigName.
        /// </summary>
        internal ProcessConfiguration(XsaHostId hostID, bool isStandalone, xSAModelSerNumSource modSerNumSrc)
        {
            InitializeStatics();

            // The family comes from the model number. Initialize parses the family name
            // successfully and then sets ModelNumber to the family's default model number,
            // replacing the value copied on the next line.
            _prodFamily = ProductNames.GetProductFamilyFromModelNumber(hostID.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
            _hostId.ModelNumber = hostID.ModelNumber;
            _hostId.SerialNumber = hostID.SerialNumber;
            _name = $"{hostID.ModelNumber}_{hostID.SerialNumber}";
            Initialize(isStandalone, modSerNumSrc, _prodFamily.ToString());
        }

        internal ProcessConfiguration(string configName, string displayName, bool isStandalone,
                                    xSAModelSerNumSource? modSerNumSrc, ProductFamilyEnum? prodFamily )
        {
            InitializeStatics();

            _name = XsaConfiguration.ValidateConfigName(configName);
            _displayName = displayName;
            // A non-null family becomes its enum name, which Enum.Parse in Initialize turns back
            // into the same value; null becomes an empty string, which sends Initialize down the
            // catch path.
            Initialize(isStandalone, modSerNumSrc, (prodFamily == null) ? string.Empty : prodFamily.ToString());
        }

        private void Initialize(bool isStandalone, xSAModelSerNumSource? modelSerNumSource = null,
                    string prodFamily = "")
        {
            // Standalone processes get -1 for the telnet and socket ports; other processes start
            // from the constants, which registry values for the family may override.
            if (isStandalone )
            {
                _telnetPort = -1;
                _socketPort = -1;
            }
            else
            {
                _telnetPort = XsaConfigConstants.DefaultTelnetPort;
                _socketPort = XsaConfigConstants.DefaultSocketPort;

                if (!string.IsNullOrEmpty(prodFamily))
                {
                    // Registry values under the SCPI key, looked up by family name, may replace
                    // the telnet and socket defaults. The physics default path is cached only when
                    // a family is known.
                    RegHelper.TryGetKeyValue(RegistryKeys.SCPI, TokenKey_TelnetPort, prodFamily, out _telnetPort, _telnetPort, false);
                    RegHelper.TryGetKeyValue(RegistryKeys.SCPI, TokenKey_SocketPort, prodFamily, out _socketPort, _socketPort, false);
                    _defaultPhysicsPath = GetDefaultPhysicsPath(prodFamily);
                }

            }
            // The fields already hold these values, so each Explicit setter changes the field and
            // marks it dirty only if the validator returns a different number, for example when
            // another configuration already uses the port.
            ExplicitTelnetPort = _telnetPort;
            ExplicitSocketPort = _socketPort;
            // The HiSLIP device number and physics server port are set through the same validating
            // setters, which may move them away from the values given here.
            ExplicitHiSLIPDeviceNumber = 0;
            ExplicitPhysicsServerPort = 3574;
            _enabled = true;
            // Set first from the caller's source, so the catch branch sees the same value if the
            // family cannot be parsed.
            _hostId.Enabled = (modelSerNumSource == xSAModelSerNumSource.Module);
            try
            {
                // Enum.Parse ignores case and throws on an empty or unknown name, which moves
                // control to the catch block.
                _prodFamily = (ProductFamilyEnum)Enum.Parse(typeof(ProductFamilyEnum), prodFamily, true);
                _physicsConfigName = ProductNames.GetProductFamilyDefaultPhysicsConfigName(_prodFamily, RegAndConfigHelper.OnProductNameValueAccessError);
                // The family's own default source replaces the caller's argument, so the host ID
                // is enabled only for families whose default source is Module.
                modelSerNumSource = ProductNames.GetProductFamilyDefaultxSAModelSerNumSource(_prodFamily, RegAndConfigHelper.OnProductNameValueAccessError);
                _hostId.Enabled = (modelSerNumSource == xSAModelSerNumSource.Module);
                _hostId.ModelNumber = ProductNames.GetProductFamilyDefaultModelNumber(_prodFamily, RegAndConfigHelper.OnProductNameValueAccessError);
            }
            catch
            {
                // Fallback when no family could be parsed: uses "Genova" as the physics
                // configuration and tries to get the model and serial from a name of the form
                // "Model_Serial". "M1_S2" splits into two parts, "A_B_C" into three and is
                // skipped, and "_M1_" gives one part because empty entries are dropped.
                _physicsConfigName = "Genova";
                _hostId.Enabled = (modelSerNumSource == xSAModelSerNumSource.Module);
                string[] strList = _name.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                if (2 == strList.Length && string.IsNullOrEmpty(HostIdModel) )
                {
                    // A valid model number in the first part sets the model, the family and that
                    // family's physics configuration. Otherwise _prodFamily keeps whatever value
                    // it already had.
                    if (ProductNames.IsValidModelNumber(strList[0]))
                    {
                        _hostId.ModelNumber = strList[0];
                        _prodFamily = ProductNames.GetProductFamilyFromModelNumber(_hostId.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
                        _physicsConfigName = ProductNames.GetProductFamilyDefaultPhysicsConfigName(_prodFamily, RegAndConfigHelper.OnProductNameValueAccessError);
                    }
                    // The second part becomes the serial number only if XsaConfiguration accepts
                    // it.
                    if ( XsaConfiguration.Instance.ValidSerialNumber(strList[1], false) )
                    {
                        _hostId.SerialNumber = strList[1];
                    }
                }
            }
            // Clears the physics path so the PhysicsPath getter works it out on first read, and
            // resets every location field to -1. From here on, the Explicit setters use the
            // after-construction validation mode.
            _physicsPath = string.Empty;
            _initializationComplete = true;
            _chassisNumber = -1;
            _busNumber = -1;
            _deviceNumber = -1;
            _slotNumber = -1;
            _pciAddress = -1;
            
        }

        /// <summary>
        /// Builds a configuration from one XML element. A missing ConfigName posts a debug error
        /// and returns null. A missing DisplayName becomes the config name, or an empty string for
        /// the single-instance configuration.
        /// </summary>
        internal static ProcessConfiguration CreateConfig(XmlElement processElement, int version, bool isStandalone, string debugContext, xSAModelSerNumSource modSerNumSrc)
        {
            ProcessConfiguration xSAProcessConfiguration = null;
            XmlAttribute attr = processElement.Attributes[TokenKey_ConfigName];
            string configName = string.Empty;
            if (!XmlParseUtil.TryGetStringValue(attr, true, out configName))
            {
                RegAndConfigHelper.PostDebugError(typeof(ProcessConfiguration).Name +
                   ".ParseProcessConfigurations()", false,
                   string.Format("Required {0} attribute {1} nodes missing in {2}", Node_ProcessConfig, TokenKey_ConfigName, debugContext), RegAndConfigHelper.PostInstErrorEnum.NoError);
                return null;
            }

            attr = processElement.Attributes[TokenKey_DisplayName];
            string displayName = string.Empty;
            if (!XmlParseUtil.TryGetStringValue(attr, true, out displayName))
            {        // not sure how to handle this for SingleInstance
                displayName = (configName == XsaConfigConstants.SingleInstanceConfigName) ? string.Empty : configName;
            }

            attr = processElement.Attributes[TokenKey_ProductFamily];
            ProductFamilyEnum prodFamilyEnum = 0;
            // With no usable family attribute, the family is left for Initialize's fallback and
            // ParseXML to decide. With one, a registered family config's model/serial source
            // replaces the argument.
            if (!XmlParseUtil.TryGetEnumValue<ProductFamilyEnum>(attr, out prodFamilyEnum, 0))
                xSAProcessConfiguration = new ProcessConfiguration(configName, displayName, isStandalone, modSerNumSrc);
            else
            {
                if (XsaConfiguration.Instance.FamilyConfigs.ContainsKey(prodFamilyEnum))
                    modSerNumSrc = XsaConfiguration.Instance.FamilyConfigs[prodFamilyEnum].ModelSerialNumberSource;

                // Only VXT passes its family into the constructor. Other families go through the
                // overload without a family, so ParseXML sets their family later from the
                // attribute or the model number.
                xSAProcessConfiguration = prodFamilyEnum == ProductFamilyEnum.VXT
                    ? new ProcessConfiguration(configName, displayName, isStandalone, modSerNumSrc, prodFamilyEnum)
                    : new ProcessConfiguration(configName, displayName, isStandalone, modSerNumSrc);
            }
            // Attributes found in the element now overwrite the defaults that the constructor set
            // up.
            xSAProcessConfiguration.ParseXML(processElement, version, debugContext);
            return xSAProcessConfiguration;
        }

        /// <summary>
        /// Finds the default physics directory. The registry's HardwarePath value for the family
        /// comes first. Failing that, it tries in turn a folder next to the SA_BaseInst part of the
        /// assembly path, a path five levels above the current directory, and a fixed installation
        /// directory.
        /// </summary>
        private static string GetDefaultPhysicsPath(string prodFamily)
        {
            string physicsPath;
            if (!RegHelper.TryGetKeyValue(RegistryKeys.Physics, TokenKey_PhysicsPath, prodFamily, out physicsPath))
            {
                string assemblybasepath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // For an assembly at D:\x\SA_BaseInst\bin\a.dll, the prefix is D:\x\ and the
                // candidate is D:\x\SA_ThirdPartyComponents\Physics\etc.
                if (assemblybasepath.Contains("SA_BaseInst"))
                {
                    string prefix = assemblybasepath.Substring(0, assemblybasepath.IndexOf("SA_BaseInst"));
                    physicsPath = Path.Combine(prefix, "SA_ThirdPartyComponents\\Physics\\etc");
                }

                if (string.IsNullOrEmpty(physicsPath) || !Directory.Exists(physicsPath)) // relative path as last resort.
                {
                    physicsPath = Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory, "..\\..\\..\\..\\..\\xSA_Physics\\SAHardwareControl\\etc\\"));
                }

                // The fixed directory is used whether or not it exists, so a non-empty path is
                // always returned.
                if (!Directory.Exists(physicsPath)) // Finally, use the default location if we didn't find something better
                {
                    physicsPath = @"C:\Program Files\Agilent\SignalAnalysis\Physics\SAHardwareControl\etc";
                }

                if (RegAndConfigHelper.DebugSwitch.TraceWarning)
                    RegAndConfigHelper.PostDebugWarning("xSAProcessConfiguration.GetPhysicsPath()", false,
                                                        "Default physics path not found in registry, using: " + physicsPath, RegAndConfigHelper.PostInstErrorEnum.NoError);
            }

            return physicsPath;
        }

        /// <summary>
        /// Restores the default telnet and socket ports without collision checks and marks the
        /// configuration dirty.
        /// </summary>
        internal void ResetPorts()
        {
            _telnetPort = _defaultTelnetPort;
            _socketPort = _defaultSocketPort;
            _isDirty = true;
        }
        internal bool IsDirty {  get { return _isDirty; } }

        internal void ClearDirty() { _isDirty = false; }

        /// <summary>
        /// Returns the live host ID object; changes made through it skip the checks in the HostId*
        /// setters and do not mark the configuration dirty.
        /// </summary>
        internal XsaHostId HostIdObject { get { return _hostId; } }

        /// <summary>
        /// Overlays the XML attributes onto the fields. A missing or unparseable attribute leaves
        /// the constructor's value in place, except that Enabled falls back to true. Port values
        /// are written straight to the fields with no collision validation, and the dirty flag is
        /// cleared at the end.
        /// </summary>
        private void ParseXML(XmlElement processElement, int version, string debugContext)
        {
            int intValue = 0;
            string strValue = string.Empty;
            XmlAttribute attr;

            attr = processElement.Attributes[TokenKey_HiSlipDev];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _hislipDev = intValue;

            attr = processElement.Attributes[TokenKey_PhysicsConfig];
            if (XmlParseUtil.TryGetStringValue(attr, false, out strValue))
                _physicsConfigName = strValue;

            attr = processElement.Attributes[TokenKey_ProductFamily];
            // The physics configuration must be read before this line, because it picks the
            // fallback family: "Genova" gives AXPXSA and anything else gives Kiev.
            ProductFamilyEnum defaultFamily = _physicsConfigName == "Genova" ? ProductFamilyEnum.AXPXSA : ProductFamilyEnum.Kiev;
            XmlParseUtil.TryGetEnumValue<ProductFamilyEnum>(attr, out _prodFamily, defaultFamily);

            attr = processElement.Attributes[TokenKey_ServerPort];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _serverPort = intValue;

            attr = processElement.Attributes[TokenKey_SocketPort];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _socketPort = intValue;

            attr = processElement.Attributes[TokenKey_TelnetPort];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _telnetPort = intValue;

            attr = processElement.Attributes[TokenKey_ChassisNumber];
            // In the default unchecked context the cast wraps values outside the short range;
            // 70000 becomes 4464.
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _chassisNumber = (short) intValue;

            attr = processElement.Attributes[TokenKey_BusNumber];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _busNumber = (short)intValue;
            
            attr = processElement.Attributes[TokenKey_PCIAddress];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _pciAddress = (short)intValue;
            
            attr = processElement.Attributes[TokenKey_DeviceNumber];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
                _deviceNumber = (short)intValue;

            attr = processElement.Attributes[TokenKey_SlotNumber];
            if (XmlParseUtil.TryGetIntValue(attr, out intValue))
            {
                _slotNumber = intValue;
            }

            bool enabled = false;
            attr = processElement.Attributes[TokenKey_Enabled];
            if (XmlParseUtil.TryGetBoolValue(attr, out enabled))
                _enabled = enabled;
            else
                _enabled = true;
            
            attr = processElement.Attributes[TokenKey_Launch];
            XmlParseUtil.TryGetEnumValue<xSALaunchEnum>(attr, out _launchType, xSALaunchEnum.Internal);
            
            attr = processElement.Attributes[TokenKey_HWStatus];
            XmlParseUtil.TryGetEnumValue<HWStatusEnum>(attr, out _hwStatus, HWStatusEnum.UseDiscoveredHW);

            // Whether the family supports module process settings controls how the host ID reads
            // its model and serial attributes.
            bool aHostIDSupportsProcessSettings = ProductNames.ProductFamilyHasAttribute(_prodFamily, XFamilyUsage.ModuleWithProcessSettings);
            _hostId.ParseModelNum(processElement, debugContext, aHostIDSupportsProcessSettings);
            _hostId.ParseSerNum(processElement, debugContext, aHostIDSupportsProcessSettings);
            // A valid model number overrides the family read from the ProdFamily attribute, so the
            // model number decides the family.
            if (ProductNames.IsValidModelNumber(_hostId.ModelNumber))
            {
                _prodFamily = ProductNames.GetProductFamilyFromModelNumber(_hostId.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
            }

            _isDirty = false;
        }

        /// <summary>
        /// The element is created by the document but not inserted into it; the caller must append
        /// the returned node.
        /// </summary>
        internal XmlNode WriteToXmlDoc(XmlDocument configFile, int version)
        {
            var processElement = configFile.CreateElement(Node_ProcessConfig);
            WriteXmlAttributes(processElement, version);
            return processElement;
        }

        /// <summary>
        /// Writes stored fields, not slot-table values. The family attribute is written only for
        /// versions after Ver_SingleFile, and each location attribute only when it is 0 or more.
        /// The dirty flag is cleared because the element now matches the state.
        /// </summary>
        private void WriteXmlAttributes(XmlElement processConfigElement, int version)
        {
            processConfigElement.SetAttribute(TokenKey_ConfigName, _name);
            processConfigElement.SetAttribute(TokenKey_DisplayName, _displayName);
            if (version > XsaConfigConstants.Ver_SingleFile)
                processConfigElement.SetAttribute(TokenKey_ProductFamily, _prodFamily.ToString());

            processConfigElement.SetAttribute(TokenKey_HiSlipDev, _hislipDev.ToString());
            processConfigElement.SetAttribute(TokenKey_SocketPort, _socketPort.ToString());
            processConfigElement.SetAttribute(TokenKey_TelnetPort, _telnetPort.ToString());
            processConfigElement.SetAttribute(TokenKey_PhysicsConfig, _physicsConfigName );
            processConfigElement.SetAttribute(TokenKey_ServerPort, _serverPort.ToString());
            processConfigElement.SetAttribute(TokenKey_Enabled, _enabled.ToString());
            processConfigElement.SetAttribute(TokenKey_Launch, _launchType.ToString());
            processConfigElement.SetAttribute(TokenKey_HWStatus, _hwStatus.ToString());
            if (_chassisNumber >= 0)
            processConfigElement.SetAttribute(TokenKey_ChassisNumber, _chassisNumber.ToString());
            if (_busNumber >= 0)
                processConfigElement.SetAttribute(TokenKey_BusNumber, _busNumber.ToString());
            if (_deviceNumber >= 0)
                processConfigElement.SetAttribute(TokenKey_DeviceNumber, _deviceNumber.ToString());
            if (_slotNumber >= 0)
                processConfigElement.SetAttribute(TokenKey_SlotNumber, _slotNumber.ToString());
            if (_pciAddress >= 0)
                processConfigElement.SetAttribute(TokenKey_PCIAddress, _pciAddress.ToString());
            _hostId.WriteXML(processConfigElement, false);
            _isDirty = false;
        }
        
        #region IxSAHostID Members

        // Host IDs are kept in the process configuration, because IDs can be specific to the application environment (PC host name)

        public string HostId
        {
            // Passes straight through to the host ID object, with no validation and no dirty
            // marking.
            get
            {
                return _hostId.HostId;
            }
            internal set
            {
                _hostId.HostId = value;
            }
        }

        /// <summary>
        /// Disabling is always accepted. Enabling first makes sure a family config exists, then
        /// keeps the host ID disabled with a warning unless the family's model/serial source is
        /// Module.
        /// </summary>
        public bool HostIdEnabled
        {
            get
            {
                return _hostId.Enabled;
            }
            internal set
            {
                if ( value )
                {
                    ProductFamilyEnum eFam = ProductFamily;
                    if (!XsaConfiguration.Instance.FamilyConfigs.ContainsKey(eFam))
                        XsaConfiguration.Instance.CreateDefaultFamilyConfig(eFam);
                    xSAModelSerNumSource msnSrc = XsaConfiguration.Instance.FamilyConfigs[eFam].ModelSerialNumberSource;
                    if ( msnSrc != xSAModelSerNumSource.Module )
                    {
                        RegAndConfigHelper.PostDebugWarning(GetType().Name+".HostIdEnabled", false, "Process Config HostIdEnabled forced to false when ModuleSerialNumberSource != Module", RegAndConfigHelper.PostInstErrorEnum.NoError);
                        _hostId.Enabled = false;
                        return;
                    }
                }
                _hostId.Enabled = value;
            }
        }

        public string ModelName
        {
            get
            {
                return _hostId.ModelName;
            }
            internal set
            {
                // The name is mapped to a model number, and names whose model has no module host
                // ID support are rejected with a warning.
                if ( !ProductNames.HasModuleHostID(ProductNames.GetModelNumberFromModelName(value, RegAndConfigHelper.OnProductNameValueAccessError)) )
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".HostIdModel", false,
                        $"Model {value} does not support process config level Host IDs", RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }
                _hostId.ModelName = value;
            }
        }

        public string HostIdModel
        {
            get
            {
                return _hostId.ModelNumber;
            }
            // Unsupported models are rejected before the empty check, and an empty value is then
            // ignored. A supported number first updates the model name through the ModelName
            // setter, either when the name is fixed or empty, or when a reserved name maps to a
            // different number. The number is stored last, so name and number stay matched.
            internal set
            {
                if (!ProductNames.HasModuleHostID(value) )
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".HostIdModel", false, 
                        $"Model {value} does not support process config level Host IDs", RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }                

                if ( string.IsNullOrEmpty(value) )
                {
                    return; // Just accept and preserve Model name/number until a real number comes along.
                }
               
                // don't let the model name and number get out of sync
                if (!ProductNames.IsMutableModelName(value) || string.IsNullOrEmpty(_hostId.ModelName))
                    this.ModelName = ProductNames.GetModelNameFromModelNumber(value, RegAndConfigHelper.OnProductNameValueAccessError);
                if (ProductNames.IsReservedModelName(_hostId.ModelName))
                {
                    string modelNumber = ProductNames.GetModelNumberFromModelName(_hostId.ModelName, RegAndConfigHelper.OnProductNameValueAccessError);
                    if (modelNumber != value)
                        this.ModelName = ProductNames.GetModelNameFromModelNumber(value, RegAndConfigHelper.OnProductNameValueAccessError);                    
                }
                _hostId.ModelNumber = value;
            }
        }

        public string HostIdSerialNumber
        {
            get
            {
                return _hostId.SerialNumber;
            }
            internal set
            {
                // Support is checked against the stored model number, not the value, so the model
                // must be set before the serial. An empty string is allowed so the serial can be
                // cleared.
                if (!ProductNames.HasModuleHostID(_hostId.ModelNumber))
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".HostIdSerialNumber", false,
                        $"Model {value} does not support process config level Host IDs", RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }

                if ((value != string.Empty) && !XsaConfiguration.Instance.ValidSerialNumber(value, false))
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".HostIdSerialNumber", false,
                        $"Model '{value}' is not a valid serial number", RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }
                _hostId.SerialNumber = value;
            }
        }

        #endregion

        #region IxSAProcessConfiguration Members
        
        /// <summary>
        /// Set only by the constructors; no setter exists.
        /// </summary>
        public string ConfigurationName
        {
            get { return _name; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            internal set 
            {
                if (_displayName == value)
                    return;
                _displayName = value;
                _isDirty = true;
            }
        }

        /// <summary>
        /// Gets/Sets the product family associated with the module mated to this host.  
        /// </summary>
        public ProductFamilyEnum ProductFamily
        {
            get { return _prodFamily; }
            // Refused with a warning while the host ID is enabled. Otherwise it creates a default
            // family config when none exists, which the PhysicsPath getter needs for its lookup.
            internal set 
            {
                if ( _prodFamily == value)
                    return;
                if (HostIdEnabled)
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".ProductFamily", false, "Process Config ProductFamily can't be changed when process HostIdEnabled is true.", RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }
                if (!XsaConfiguration.Instance.FamilyConfigs.ContainsKey(value))
                    XsaConfiguration.Instance.CreateDefaultFamilyConfig(value);
                _prodFamily = value;
                _isDirty = true;
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            // Only a change from disabled to enabled checks for collisions. Each stored port and
            // the HiSLIP device number go through the validator with collision information, and if
            // any comes back changed the method throws, naming the other configuration and its
            // item.
            internal set
            {
                if (value && !_enabled)
                {    // just being enabled, so make sure everything is okay
                    CollisionInfo collInfo;
                    if (_telnetPort != XsaConfiguration.ValidTelnetPort(_telnetPort, this, out collInfo, true))
                        throw new InvalidOperationException(string.Format("Cannot enable {0}; {1} collides with {2}'s {3}", _name, PortName_Telnet, collInfo.ConfigName, collInfo.ItemName));
                    if (_socketPort != XsaConfiguration.ValidSocketPort(_socketPort, this, out collInfo, true))
                        throw new InvalidOperationException(string.Format("Cannot enable {0}; {1} collides with {2}'s {3}", _name, PortName_Socket, collInfo.ConfigName, collInfo.ItemName));
                    if (_serverPort != XsaConfiguration.ValidPhysicsServerPort(_serverPort, this, out collInfo, true))
                        throw new InvalidOperationException(string.Format("Cannot enable {0}; {1} collides with {2}'s {3}", _name, PortName_PhysicsServer, collInfo.ConfigName, collInfo.ItemName));
                    if (_hislipDev != XsaConfiguration.ValidHiSlipDev(_hislipDev, this, out collInfo, true))
                        throw new InvalidOperationException(string.Format("Cannot enable {0}; {1} collides with {2}'s {3}", _name, PortName_HiSlipDev, collInfo.ConfigName, collInfo.ItemName));
                }

                if (_enabled != value)
                    _isDirty = true;
                _enabled = value;
            }
        }

        public int HiSLIPDeviceNumber
        {
            // Under slot-based ports the value comes from the port table for this chassis and slot
            // number; otherwise it is the stored number.
            get {
                if (XsaConfiguration.Instance.UseSlotBasedPorts)
                    return XsaConfiguration.Instance.GetPortsFromTable(ChassisNumber, SlotNumber).HiSLIPDeviceNumber;
                else
                    return _hislipDev;
            }
        }

       internal int ExplicitHiSLIPDeviceNumber
        {
            get {   return _hislipDev;  }
            // Always validated with false as the last argument, whatever the initialization state.
            // The stored value is the validator's result, which may differ from the value
            // requested.
            set
            {
                int validDev = XsaConfiguration.ValidHiSlipDev(value, this, false);
                if (_hislipDev == validDev)
                    return;
                _hislipDev = validDev;
                _isDirty = true;
            }
        }

        public xSALaunchEnum LaunchType
        {
            get { return _launchType; }
            internal set
            {
                if (_launchType == value)
                    return;
                _launchType = value;
                _isDirty = true;
            }
        }

        public HWStatusEnum HWStatus
        {
            get { return _hwStatus; }
            internal set
            {
                if (_hwStatus == value)
                    return;
                _hwStatus = value;
                _isDirty = true;
            }
        }
        
        public string PhysicsConfigurationName
        {
            get { return _physicsConfigName; }
            internal set 
            {
                if (_physicsConfigName == value)
                    return;
                _physicsConfigName = value;
                _isDirty = true;
            }
        }

        public string PhysicsPath
        {
            // On first read, an empty path is filled in and cached. X64 physics uses the
            // configuration file folder, falling back to the assembly's folder if that does not
            // exist; other implementations use the cached family default path. The lookup assumes
            // FamilyConfigs has an entry for the current family.
            get 
            {
                if (string.IsNullOrEmpty(_physicsPath))
                {
                    if (XsaConfiguration.Instance.FamilyConfigs[ProductFamily].PhysicsImplementation == PhysicsImplementationEnum.X64Physics)
                    {
                        _physicsPath = XsaConfiguration.Instance.GetConfigFileFolder();                     
                        if ( !Directory.Exists(_physicsPath) ) // failover if something is wrong
                            _physicsPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    }
                    else
                    {
                        if (_defaultPhysicsPath == null)
                            _defaultPhysicsPath = GetDefaultPhysicsPath(_prodFamily.ToString());
                        _physicsPath = _defaultPhysicsPath;
                    }                    
                }

                return _physicsPath;
            }
            // Does not mark the configuration dirty. Setting an empty or null value makes the
            // getter work the path out again on its next read.
            internal set 
            {
                if (_physicsPath == value)
                    return;
                _physicsPath = value;
            }
        }

        public int PhysicsServerPort
        {
            // Slot-based lookups depend on ChassisNumber and SlotNumber, so changing those changes
            // the port reported here.
            get
            {
                if (XsaConfiguration.Instance.UseSlotBasedPorts)
                    return XsaConfiguration.Instance.GetPortsFromTable(ChassisNumber, SlotNumber).PhysicsServerPort;
                else
                    return _serverPort;
            }
        }

        public int ExplicitPhysicsServerPort
        {
            get { return _serverPort; }
            // Stores the validator's result, so after a collision the stored port can differ from
            // the one requested.
            internal set
            {
                int validServer = XsaConfiguration.ValidPhysicsServerPort(value, this, !_initializationComplete);
                if (_serverPort == validServer)
                    return;
                _serverPort = validServer;
                _isDirty = true;
            }
        }
        
        public int SocketPort
        {
            get
            {
                if (XsaConfiguration.Instance.UseSlotBasedPorts) 
                    return XsaConfiguration.Instance.GetPortsFromTable(ChassisNumber, SlotNumber).SocketPort;
                else
                    return _socketPort;
            }
        }

        public int ExplicitSocketPort
        {
            get { return _socketPort;  }
            internal set
            {
                // Validation mode depends on whether construction has finished; the stored value
                // is the validator's result.
                int validSocket = XsaConfiguration.ValidSocketPort(value, this, !_initializationComplete);
                if (_socketPort == validSocket)
                    return;
                _socketPort = validSocket;
                _isDirty = true;
            }
        }

        public int TelnetPort
        {
            get {
                if (XsaConfiguration.Instance.UseSlotBasedPorts)
                    return XsaConfiguration.Instance.GetPortsFromTable(ChassisNumber, SlotNumber).TelnetPort;
                else
                    return _telnetPort;
            }
        }

        public int ExplicitTelnetPort
        {
            get { return _telnetPort; }
            internal set
            {
                // Same pattern as the socket port: validated, then stored and marked dirty only
                // when the result differs from the current value.
                int validTelnet = XsaConfiguration.ValidTelnetPort(value, this, !_initializationComplete);
                if (_telnetPort == validTelnet)
                    return;
                _telnetPort = validTelnet;
                _isDirty = true;
            }
        }

        public short ChassisNumber { 
            get
            {
                return _chassisNumber;
            }
            // Location setters take any value without validation and mark the configuration dirty
            // only on a real change. Chassis and slot numbers also select the row of the
            // slot-based port table.
            set
            {
                if (value != _chassisNumber)
                    _isDirty = true;
                _chassisNumber = value;
            }
        }

        public short BusNumber {
            get
            {
                return _busNumber;
            }
            set
            {
                if (value != _busNumber)
                    _isDirty = true;   
                _busNumber = value;
            }
        }
        
        public short DeviceNumber { 
            get
            {
                return _deviceNumber;
            }
            set
            {
                if (value != _deviceNumber)
                    _isDirty = true;
                _deviceNumber = value;
            }
        }


        public int SlotNumber
        {
            get
            {
                return _slotNumber;
            }
            set
            {
                if (value != _slotNumber)
                    _isDirty = true;
                _slotNumber = value;
            }
        }

        public short PCIAddress
        {
            get
            {
                return _pciAddress;
            }
            set
            {
                if (value != _pciAddress)
                    _isDirty = true;
                _pciAddress = value;
            }
        }

        public bool IsModuleSecureStorageInitialized
        {
            // Reports true whenever the host ID is disabled, whatever the stored flag says.
            get
            {
                // allow return true until the HostId is initialized or it's the first time in the middle of the false state
                // during startup.
                return (!HostIdEnabled) ? true : _moduleSecureStorageInitialized;
            }
            internal set
            {
                // While the host ID is disabled, a false flag is reset to true and the new value
                // is ignored. With the host ID disabled and the flag false, setting false leaves
                // it true.
                if (!HostIdEnabled && !_moduleSecureStorageInitialized)
                {
                    _moduleSecureStorageInitialized = true;
                    return;
                }
                _moduleSecureStorageInitialized = value;
            }
        }


        #endregion

        /// <summary>
        /// Reads through the slot-aware public getters, while SetPort writes the stored fields.
        /// Under slot-based ports a value written with SetPort may therefore not be the one GetPort
        /// returns.
        /// </summary>
        internal int GetPort(PortNumberEnum port)
        {
            switch (port)
            {
                case PortNumberEnum.Telnet: return this.TelnetPort;
                case PortNumberEnum.Socket: return this.SocketPort;                 
                case PortNumberEnum.PhysicsServer: return this.PhysicsServerPort;
                case PortNumberEnum.Unknown:
                    return -1;
                default:
                    RegAndConfigHelper.PostDebugError(GetType().Name + ".GetPort()", false, string.Format("Unknown PortNumberEnum value {0}, please update code!", port), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return -1;
            }
        }

        internal void SetPort(PortNumberEnum port, int value)
        {
            switch (port)
            {
                case PortNumberEnum.Telnet:       this.ExplicitTelnetPort = value; break;
                case PortNumberEnum.Socket:      this.ExplicitSocketPort = value; break; 
                case PortNumberEnum.PhysicsServer:this.ExplicitPhysicsServerPort = value; break;
                case PortNumberEnum.Unknown:
                    break;
                default:
                    RegAndConfigHelper.PostDebugError(GetType().Name + ".SetPort()", false, string.Format("Unknown PortNumberEnum value {0}, please update code!", port), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    break;
            }
        }

        /// <summary>
        /// Maps a port to its readable name; any value that is not recognised posts a debug error
        /// and falls back to the unknown name.
        /// </summary>
        internal static string PortNumberEnumToString(PortNumberEnum port)
        {
            switch (port)
            {
                case PortNumberEnum.Telnet:        return ProcessConfiguration.PortName_Telnet;
                case PortNumberEnum.Socket:        return ProcessConfiguration.PortName_Socket;
                case PortNumberEnum.PhysicsServer: return ProcessConfiguration.PortName_PhysicsServer;
                case PortNumberEnum.Unknown:       return ProcessConfiguration.PortName_Unknown;
                default:
                    RegAndConfigHelper.PostDebugError(typeof(ProcessConfiguration).Name + ".PortNumberEnumToString()", false, string.Format("Unknown PortNumberEnum value {0}, please update code!", port), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return ProcessConfiguration.PortName_Unknown;
            }
        }

		/// <summary>
		/// Short form with ports but without physics details.
		/// </summary>
		public override string ToString()
		{
			return ToString(false,true);
		}

		/// <summary>
		/// Uses the stored fields, so the physics path is empty until the PhysicsPath getter has
		/// filled it. Name "A", display "B", family Kiev, disabled, with ports included gives "A,
		/// 'B', 'Kiev', Disabled, socket=1, telnet=2, hislip=0" for socket 1, telnet 2 and HiSLIP
		/// 0.
		/// </summary>
		public string ToString(bool includePhysics, bool includePorts)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(_name);
			sb.AppendFormat(", '{0}', '{1}'", _displayName,_prodFamily);
            if (!_enabled)
                sb.Append(", Disabled");
            if (includePorts)
            {
                sb.AppendFormat(", socket={0}", _socketPort);
                sb.AppendFormat(", telnet={0}", _telnetPort);
                sb.AppendFormat(", hislip={0}", _hislipDev);
            }
			if (includePhysics)
			{
				sb.AppendFormat(", server={0}", _serverPort);
				sb.AppendFormat(", path={0}", _physicsPath);
				sb.AppendFormat(", config={0}", _physicsConfigName);
			}
			return sb.ToString();
		}
	}
}

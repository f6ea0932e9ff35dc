/*
 * Holds the singleton's state and lifecycle: construction from an instrument file name, loading
 * from secure storage and XML files, fallback to generated defaults, and writing back.
 * CreateInstance builds the single instance under the static lock. Initialize then reads secure
 * storage before the files, because file parsing refuses to run while storage is uninitialized.
 * ReadConfigFile resets all state, parses each mapped file, validates the default configuration
 * and rebuilds defaults on any failure. WriteConfigFile keeps each file's previous version as a
 * prior copy, writes fresh XML and then a backup copy, which the reader restores from when loading
 * fails.
 */
namespace Xsa.InstConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Xml;
    using System.Xml.Linq;
    using Keysight.SA.Ccl.Pal;
    using Keysight.SA.InstConfInterfaces;

    // Top-level persisted configuration information
    internal partial class XsaConfiguration : IxSAConfiguration, IxSAHostID
    {
        #region Members
        
        /// <summary>
        /// Filled once by the static constructor; ValidateConfigName maps each of these characters
        /// to '_'.
        /// </summary>
        private static readonly char[] IllegalConfigNameCharacters;
        /// <summary>
        /// Keys are the two-letter prefixes ValidSerialNumber accepts; only the keys are used, and
        /// lookups are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> ValidCountryCodes = new Dictionary<string, string>()
        {
            { "AR", "Argentina"},
            { "AU", "Australia"},
            { "BR", "Brazil"},
            { "CA", "Canada"},
            { "CN", "People's Republic of China"},
            { "DE", "Germany"},
            { "DK", "Denmark"},
            { "ES", "Spain"},
            { "FR", "France"},
            { "GB", "United Kingdom of Great Britain and Northern Ireland"},
            { "HU", "Hungary"},
            { "ID", "Indonesia"},
            { "IE", "Ireland"},
            { "IN", "India"},
            { "IT", "Italy"},
            { "JP", "Japan"},
            { "KR", "Korea"},
            { "MX", "Mexico"},
            { "MY", "Malaysia"},
            { "NL", "Netherlands"},
            { "PH", "Philippines"},
            { "PL", "Poland"},
            { "RU", "Russia"},
            { "SG", "Singapore"},
            { "TH", "Thailand"},
            { "TW", "Taiwan"},
            { "US", "United States of America (including Puerto Rico)"}
        };
    
        /// <summary>
        /// XML node and attribute names of the system section; renaming any of them stops existing
        /// files from being read.
        /// </summary>
        private const string Node_XsaConfiguration = "xSAConfiguration";
        private const string Attr_allowMultipleInstance = "MultiInst";
        private const string Attr_physicsImpl = "PhysImpl";
        private const string Attr_useRuntimeHidSN = "UseHIDSerNum";
        private const string Attr_usesSerialNumber = "UsesSerNum";
        private const string Attr_defaultConfigName = "DefaultConfig";
        private const string Attr_productFamily = "ProductFamily";
        private const string Attr_modSerNumSrc = "ModSerNumSrc";
    
        /// <summary>
        /// Set by CreateInstance and cleared by Reset. Static validators such as ValidPort read it,
        /// and with no instance they accept values unchecked.
        /// </summary>
        private static XsaConfiguration _theInstance = null;
        /// <summary>
        /// Static and shared by every member that locks, including static ones; Monitor re-entrancy
        /// lets locked members call one another.
        /// </summary>
        private static object _stateLock = new object();
        private static bool _isServiceScpi = false;
        private string _instrumentFilename = XsaConfigConstants.DefaultInstrumentFilename;
        private ConfigSettings _settings = new ConfigSettings();
        /// <summary>
        /// Identity read from secure storage; _modelSerNum is the identity reported to callers,
        /// which may differ in standalone or Config-sourced modes.
        /// </summary>
        private XsaHostId _ssHostId = new XsaHostId(true, "", "", "");
        private XsaHostId _modelSerNum = new XsaHostId(true, "", "", "");
        private XsaHostId _defaultModularModSerNum = new XsaHostId(true, "M9290A", XsaConfigConstants.NotApplicableSerialNumber, "CXA-m");
        private xSAModelSerNumSource _modelSerialNumSource = xSAModelSerNumSource.Host;
        private bool _usesSerialNumber = true;
        /// <summary>
        /// Starts true so a new instance counts as unsaved; ReadConfigFile clears it after loading.
        /// </summary>
        private bool _isDirty = true;
        private bool _initializedSecureStorage;
        private bool _allowMultipleInstance;
        /// <summary>
        /// Values that ResetConfigurationInfo restores. InitializeResetValues replaces them only
        /// when storage is initialized and the stored model number is valid.
        /// </summary>
        private string _modelNumberResetValue = "N9010A";
        private string _modelNameResetValue = "EXA";
        private string _serialNumberResetValue = "0";
        private bool _isLoaded;
        private PhysicsImplementationEnum _physicsImplementation;
        /// <summary>
        /// Holds a real configuration name, the single-instance name, the not-applicable marker or
        /// the not-available marker; many getters branch on which.
        /// </summary>
        private string _currentProcess;
        private ProductFamilyEnum _currentFamily;
        private string _defaultConfigName;
        private ProductFamilyEnum _defaultFamilyName;
        private bool _standaloneApp;
        private SortedDictionary<string, ProcessConfiguration> _configs = new SortedDictionary<string, ProcessConfiguration>();
        private SortedDictionary<ProductFamilyEnum, FamilyConfiguration> _familyConfigs = new SortedDictionary<ProductFamilyEnum, FamilyConfiguration>();
        /// <summary>
        /// Set only by SetupCurrentFamilyProcessConfig in the mutable case and cleared by
        /// ResetConfigurationInfo; Initialize skips its own selection when it is set.
        /// </summary>
        private bool _familyProcessConfigInitialized = false;
        private bool _simulationCheckDone = false;
        private bool _simulatedPhysics;
        private FileMap _fileMap;
        /// <summary>
        /// _portsTable caches Ports per chassis/slot key; _portTableKeys is a sorted set of keys
        /// whose positions provide the indices.
        /// </summary>
        private SortedDictionary<int, IPorts> _portsTable = new SortedDictionary<int, IPorts>();
        private SortedList<int, int> _portTableKeys = new SortedList<int, int>();
        /// <summary>
        /// Both flags come from substrings of the instrument file name in the constructor and steer
        /// defaults throughout loading.
        /// </summary>
        private bool _isM90XA = false;
        private bool _isHandheld = false;
        private bool _mimoFlagInitialized = false;
        private bool _useSlotBasedPorts;
        #endregion

        #region Constructor
        
        static XsaConfiguration()
        {
            // Registering Reset lets InstConfigStaticResetter drop the singleton and the service
            // SCPI flag for a fresh start.
            InstConfigStaticResetter.Register(typeof(XsaConfiguration), Reset);

            // Some platforms' Path.GetInvalidFileNameChars does not consider whitespace or any of
            // the following chars in the file name to be illegal, even though they really are
            // illegal in Windows. So we add these into the mix (only if not already there).
            var illegalCharsNeededInFilename = new Dictionary<char, char>();
            char[] illegalCharsNotCovered = new char[] { ' ', '\t', '\n', '\r', '\\', '/', ',', ';', '-', '=', ':', '@' };
            foreach(char c in illegalCharsNotCovered)
            {
                if(!illegalCharsNeededInFilename.ContainsKey(c))
                {
                    illegalCharsNeededInFilename.Add(c, c);
                }
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                if (!illegalCharsNeededInFilename.ContainsKey(c))
                {
                    illegalCharsNeededInFilename.Add(c, c);
                }
            }
            foreach (char c in Path.GetInvalidPathChars())
            {
                if (!illegalCharsNeededInFilename.ContainsKey(c))
                {
                    illegalCharsNeededInFilename.Add(c, c);
                }
            }
            // The set is a union: explicit characters first, then the platform's invalid file-name
            // and path characters. Order does not matter to ValidateConfigName, since every
            // character maps to '_'.
            IllegalConfigNameCharacters = illegalCharsNeededInFilename.Keys.ToArray();
        }
        
        /// <summary>
        /// The file name is normalised through the InstrumentFilename setter before the substring
        /// tests. Standalone mode comes from the 'Standalone' app setting parsed as a Boolean, and
        /// handheld units are always standalone. If Convert.ToBoolean throws on non-Boolean text,
        /// the catch resets the flag to false before the handheld check runs, even on handheld.
        /// </summary>
        private XsaConfiguration(string configFilename = null)
        {
            // _fileMap is still null here, so the setter only stores the name and builds no
            // FileMap.
            this.InstrumentFilename = configFilename;
            _isM90XA = this.InstrumentFilename.Contains("M90XA");
            _isHandheld = this.InstrumentFilename.Contains("H90XA");
            try
            {
                var standaloneRegValue = System.Configuration.ConfigurationManager.AppSettings["Standalone"];
                if(!string.IsNullOrEmpty(standaloneRegValue) && Convert.ToBoolean(standaloneRegValue))
                {
                    _standaloneApp = true;
                }

                if (_isHandheld)
                {
                    _standaloneApp = true;
                }
            }
            catch
            {
                _standaloneApp = false;
            }
            ProductNames.IsStandaloneApp = _standaloneApp;
        }
        
        /// <summary>
        /// If ReadConfigFile did not complete the family/process selection, this picks the current
        /// process from the argument, the not-applicable marker or the default name. It then picks
        /// the current family from the host model when identity is pinned, from the default family
        /// when the process is invalid, or from the process's own family. It copies model and
        /// serial according to the source and sets _isLoaded last.
        /// </summary>
        private void Initialize(string currentConfig)
        {
            this.ReadSecureStorage();
            ReadConfigFile(currentConfig);

            if (!_familyProcessConfigInitialized)
            {
                if (!string.IsNullOrEmpty(currentConfig) && _configs.ContainsKey(currentConfig))
                {
                    _currentProcess = currentConfig;
                }
                else if (currentConfig == XsaConfigConstants.NotApplicableConfig)
                {
                    _currentProcess = XsaConfigConstants.NotApplicableConfig;
                }
                else
                {
                    _currentProcess = _defaultConfigName;
                }
                if (!this.IsMutableModelSerialNumber)
                {
                    _currentFamily = ProductNames.GetProductFamilyFromModelNumber(_ssHostId.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
                }
                else if(!CurrentProcessValid)
                {
                    // For controller or external process which doesn't have config file,
                    // let's use the Family of _defaultConfigName which is set in ReadConfigFile()
                    _currentFamily = _defaultFamilyName;
                }
                else
                {
                    _currentFamily = _configs[_currentProcess].ProductFamily;
                }
            }
            // ModelSerialNumberSource reads through CurrentFamilyConfig, which throws if the
            // current family has no entry.
            switch(ModelSerialNumberSource)
            {
                case xSAModelSerNumSource.Host:
                    _modelSerNum.ModelNumber = _ssHostId.ModelNumber;
                    _modelSerNum.SerialNumber = _ssHostId.SerialNumber;
                    break;
                    
                case xSAModelSerNumSource.Config:
                    if (this.CurrentProcessValid)
                    {
                        _modelSerNum.ModelNumber = CurrentProcessConfig.HostIdModel;
                        _modelSerNum.SerialNumber = CurrentProcessConfig.HostIdSerialNumber;
                    }
                    else
                    {
                        // No matching config, so clear out these values
                        _modelSerNum.ModelNumber = string.Empty;
                        _modelSerNum.SerialNumber = string.Empty;
                    }
                    break;

                // The enum's default value is a third source distinct from Host and Config; it
                // leaves model and serial as file parsing set them.
                case default(xSAModelSerNumSource):
                    break;
                    
                // Unknown values only produce a warning; the reported identity is left untouched.
                default:
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".Initialize()", false, string.Format("Unknown enum value {0}, please update code!", ModelSerialNumberSource));
                    break;
            }

            _isLoaded = true;
        }

        /// <summary>
        /// Create an instance of the singleton, as long as it doesn't already exist.
        /// </summary>
        internal static XsaConfiguration CreateInstance(string currentConfig, string configFile = null)
        {
            // A second call returns the existing instance and ignores both arguments, posting a
            // warning that includes the caller's stack trace.
            lock (_stateLock)
            {
                if (_theInstance != null)
                {
                    StackTrace stackTrace = new StackTrace(true);
                    RegAndConfigHelper.PostDebugWarning("xSAConfiguration.CreateInstance()", false, "Singleton xSAConfiguration has already been created" + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + stackTrace.ToString());
                    return _theInstance;
                }

                // Initialize runs while the lock is held, so threads reading Instance or IsLoaded
                // block until loading finishes.
                _theInstance = new XsaConfiguration(configFile);

                _theInstance.Initialize(currentConfig);
                return _theInstance;
            }
        }

        /// <summary>
        /// Accessor to the singleton instance. Returns null if there
        /// has been no call to CreateInstance.
        /// </summary>
        internal static XsaConfiguration Instance
        {
            // Returns null, with a warning, before CreateInstance has run or after Reset, so
            // callers must handle null.
            get
            {
                lock (_stateLock)
                {
                    if (_theInstance == null)
                    {
                        RegAndConfigHelper.PostDebugWarning("xSAConfiguration.Instance", false, "Singleton xSAConfiguration has not yet been created");
                    }

                    return _theInstance;
                }
            }
        }

        internal static bool IsLoaded
        {
            get
            {
                lock (_stateLock)
                {
                    return (_theInstance != null) && _theInstance._isLoaded;
                }
            }
        }
        
        #endregion
        
        #region Methods
        
        private static void Reset()
        {
            // Disposes the instance only if it implements IDisposable; afterwards, CreateInstance
            // builds a fresh singleton.
            lock (_stateLock)
            {
                _isServiceScpi = false;
                if (_theInstance is IDisposable)
                {
                    ((IDisposable)_theInstance).Dispose();
                }
                _theInstance = null;
            }
        }

        #region Secure Storage (host) info

        internal void ReadSecureStorage()
        {
            try
            {
                // Secure storage is refreshed before reading, so values reflect its present state
                // rather than a cached copy.
                SecureStorage.Refresh();

                // 1. Model Number
                _ssHostId.ModelNumber = SecureStorage.ModelNumber;
                // Nulling the model before throwing routes control through the catch into the
                // fallback below, where an empty model selects N9010A.
                if (_ssHostId.ModelNumber.Equals("NEXTGEN", StringComparison.InvariantCultureIgnoreCase))
                {
                    _ssHostId.ModelNumber = null;
                    throw new InvalidDataException("SecureStorage model number 'NEXTGEN' indicates prior failure to initialize SecureStorage correctly");
                }

                // We now know that SecureStorage has been initialized, since the model number is non-null
                _initializedSecureStorage = SecureStorage.IsModelNumberValid && SecureStorage.IsSerialNumberValid;
            }
            catch (Exception ex)
            {
                RegAndConfigHelper.PostDebugException(GetType().Name, false, "Reading model number from SecureStorage", ex, false);
            }

            // A null, empty or '0' model falls back to N9010A with an empty serial and marks
            // storage uninitialized. The serial is read only for a real model; if that read fails,
            // the previous serial is kept.
            if (string.IsNullOrEmpty(_ssHostId.ModelNumber) || _ssHostId.ModelNumber == "0")
            {
                _initializedSecureStorage = false;
                _ssHostId.ModelNumber = "N9010A";
                _ssHostId.SerialNumber = string.Empty;
            }
            else
            {
                try
                {
                    // 2. Serial Number
                    _ssHostId.SerialNumber = SecureStorage.SerialNumber;
                }
                catch (Exception ex)
                {
                    RegAndConfigHelper.PostDebugException(GetType().Name, false, "Reading serial number from SecureStorage", ex, false);
                }
            }

            // Runs after the identity is known, because reset values derive from the stored model
            // number.
            this.InitializeResetValues();
        }

        private void InitializeResetValues()
        {
            // Don't support resetting values when we don't know the model number in 
            //  secure storage, since we don't know what to reset them to.

            if (_initializedSecureStorage && ProductNames.IsValidModelNumber(_ssHostId.ModelNumber))
            {
                // Handheld overrides standalone: a handheld unit gets H90XA even though it is also
                // standalone. Otherwise standalone gives M9XXXA and an instrument gets its stored
                // model.
                _modelNumberResetValue = _standaloneApp ? "M9XXXA" : _ssHostId.ModelNumber;
                _modelNumberResetValue = _isHandheld ? "H90XA" : _modelNumberResetValue;
                _modelNameResetValue = ProductNames.GetModelNameFromModelNumber(_modelNumberResetValue, RegAndConfigHelper.OnProductNameValueAccessError);
                // In mutable cases the serial resets to '0'; otherwise it resets to the currently
                // reported serial.
                _serialNumberResetValue = IsMutableModelSerialNumber ? "0" : _modelSerNum.SerialNumber;
            }
        }

        #endregion
        #region Read Config File

        /// <summary>
        /// Rebuilds all configuration from the files of a fresh FileMap. State is reset first so a
        /// re-read does not merge with old entries. Files are read in FileMap order, and reading
        /// stops at the first one that fails to parse. After selection and default validation, any
        /// failure discards everything and builds defaults. Every process's family then gets an
        /// entry, and for pinned identity the host values override the files.
        /// </summary>
        internal void ReadConfigFile(string currentConfig = "")
        {
            // Construct the name of the config file
            _fileMap = new FileMap(this.GetConfigFilename(false));

            lock (_stateLock)
            {
                // Re-initialise in case of re-read
                ResetConfigurationInfo();

                // Initial value from the model alone; ParseSystemConfigAttributes may later lower
                // it, or set it from the full constraint.
                _allowMultipleInstance = ProductNames.AllowsMultipleInstances(_modelSerNum.ModelNumber);

                // Stays false when no file passes its status check, so an instrument with no files
                // ends up with generated defaults.
                bool success = false;

                // First read the host's file.
                // Then read the other files, which may refer to host-specific product families
                foreach(FileMapEntry entry in _fileMap.PotentialFiles)
                {
                    // Files failing the status check are skipped without affecting success; only a
                    // parse failure stops the loop.
                    if (entry.CheckFileStatus())
                    {
                        success = ReadConfigFile(entry);
                        if (!success)
                        {
                            break;
                        }
                    }
                }

                // Selection runs even after a failure; ResetConfigurationInfo below clears its
                // flag again if defaults are rebuilt.
                this.SetupCurrentFamilyProcessConfig(currentConfig);

                if (success)
                {
                    success = ValidateDefaultConfig();
                }

                // On M90XA the default configuration is validated but not force-enabled.
                if (success && !_isM90XA)
                {
                    CheckDefaultConfigEnabled();
                }
                else if (!success)
                {
                    // Something wasn't valid, so create everything
                    ResetConfigurationInfo();
                    // Rebuilds identity, a family entry and a process entry from scratch, so the
                    // instance is always usable after loading.
                    CreateDefaultConfig();
                }

                // Ensures every process configuration has a family entry, so later indexing of
                // _familyConfigs by a process's family does not throw.
                foreach(var config in _configs.Values.ToArray())
                {
                    if (!_familyConfigs.ContainsKey(config.ProductFamily))
                    {
                        this.CreateDefaultFamilyConfig(config.ProductFamily);
                    }
                }

                // When model and serial cannot change, host values override anything from the
                // files: the reported identity, the Host source, the current family derived from
                // the host model, and that family's entry.
                if (!this.IsMutableModelSerialNumber)
                {
                    _modelSerNum.ModelNumber = _ssHostId.ModelNumber;
                    _modelSerNum.SerialNumber = _ssHostId.SerialNumber;

                    _modelSerialNumSource = xSAModelSerNumSource.Host;
                    var hostFamName = ProductNames.GetProductFamilyFromModelNumber(_ssHostId.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
                    if (_currentFamily != hostFamName)
                    {
                        _currentFamily = hostFamName;
                    }
                    if (!_familyConfigs.ContainsKey(_currentFamily))
                    {
                        FamilyConfiguration file = new FamilyConfiguration(_currentFamily, _standaloneApp);
                        file.ModelNumber = _ssHostId.ModelNumber;
                        file.SerialNumber = _ssHostId.SerialNumber;
                        file.ModelSerialNumberSource = xSAModelSerNumSource.Host;
                        _familyConfigs.Add(_currentFamily, file);
                    }
                    else
                    {
                        _familyConfigs[_currentFamily].ModelNumber = _ssHostId.ModelNumber;
                        _familyConfigs[_currentFamily].SerialNumber = _ssHostId.SerialNumber;
                        _familyConfigs[_currentFamily].ModelSerialNumberSource = xSAModelSerNumSource.Host;
                    }

                    //This is necessary for the controller process still on the second process launch
                    if (!_configs.ContainsKey(_currentProcess))
                    {
                        // The name is built as model_serial; for example, model M and serial S
                        // give 'M_S'. AddConfig registers it and marks the configuration dirty,
                        // which the next step clears.
                        _currentProcess = string.Format("{0}_{1}", _ssHostId.ModelNumber, _ssHostId.SerialNumber);
                        AddConfig(_currentProcess);
                    }
                }

                // Freshly read state counts as clean even when defaults were generated, so loading
                // alone never triggers a write.
                _isDirty = false;
                if (RegAndConfigHelper.DebugSwitch.TraceInfo)
                {
                    FileMapEntry entry = _fileMap.FindSystemFile();
                    string msg = entry.FileExists ? string.Format("Read {0}: {1}", success ? "succeeded" : "failed", _fileMap.ToString()) : string.Format("File '{0}' does not exist, created default configuration", entry.FullFilename);
                    RegAndConfigHelper.ReportDebugStatus(GetType().Name + ".ReadConfigFile()", msg);
                }
            }
            // The company name is set outside the lock. It uses the reported model when the
            // current process is valid, else the host model; failures are only logged.
            try
            {
                if (this.CurrentProcessValid)
                {
                    ProductNames.SetCompanyNameForModelNumber(this.ModelNumber);
                }
                else
                {
                    ProductNames.SetCompanyNameForModelNumber(_ssHostId.ModelNumber);
                }
            }
            catch (Exception ex)
            {
                RegAndConfigHelper.PostDebugException(GetType().Name + ".ReadConfigFile()", false, "Failed to set CompanyName for this model", ex);
            }
        }
        
        // Check validity/consistency of DefaultConfig. Returns false if invalid
        private bool ValidateDefaultConfig()
        {
            // Returns false only when no usable default and family can be established, which makes
            // ReadConfigFile rebuild defaults.
            bool result = true;

            if ((string.IsNullOrEmpty(_defaultConfigName)) || (!_configs.ContainsKey(_defaultConfigName)))
            {
                // The single-instance name is preferred as the fallback default; this path leaves
                // _defaultFamilyName as the files set it.
                if (_configs.ContainsKey(XsaConfigConstants.SingleInstanceConfigName))
                {
                    RegAndConfigHelper.PostDebugWarning(this.GetType().Name + ".ReadConfigFile()", false, string.Format("Could not find process configuration '{0}', using '{1}' as default instead", _defaultConfigName, XsaConfigConstants.SingleInstanceConfigName));
                    _defaultConfigName = XsaConfigConstants.SingleInstanceConfigName;
                }
                else if (_configs.Count >= 1)
                {
                    // Just use the first entry we have (but try to find an installed and enabled config)
                    string fallbackConfig = _configs.Values.ToArray()[0].ConfigurationName;
                    
                    // Prefers the first installed and enabled config in name order, falling back
                    // to the first name overall. The chosen config's family must exist, or
                    // validation fails.
                    foreach (ProcessConfiguration config in _configs.Values)
                    {
                        if ((config.HWStatus != HWStatusEnum.NotInstalled) && config.Enabled)
                        {
                            fallbackConfig = config.ConfigurationName;
                            break;
                        }
                    }
                    
                    RegAndConfigHelper.PostDebugWarning(this.GetType().Name + ".ReadConfigFile()", false, string.Format("Could not find process configuration '{0}', using '{1}' as default instead", _defaultConfigName, fallbackConfig));
                    
                    _defaultConfigName = fallbackConfig;
                    ProductFamilyEnum tempFamily = _configs[_defaultConfigName].ProductFamily;
                    if (!_familyConfigs.ContainsKey(tempFamily))
                    {
                        RegAndConfigHelper.PostDebugWarning(this.GetType().Name + ".ReadConfigFile()", false, string.Format("Could not find family configuration '{0}'", tempFamily));
                        result = false;
                    }
                    else
                    {
                        _defaultFamilyName = tempFamily;
                    }
                }
                else if (XsaConfigConstants.NotAvailableConfig == _defaultConfigName)
                {
                    // The not-available marker is valid only for families with the
                    // SingleInstanceUsage attribute; for others it means the file is unusable.
                    if (!ProductNames.ProductFamilyHasAttribute(this.CurrentFamilyConfig.ProductFamily, XFamilyUsage.SingleInstanceUsage))
                    {
                        RegAndConfigHelper.PostDebugError(this.GetType().Name + ".ReadConfigFile()", false, string.Format("Process configuration '{0}' is not valid for {1} physics in file: {2}", _defaultConfigName, _physicsImplementation, _fileMap.ToString()));
                        result = false;
                    }
                }
                else
                {
                    RegAndConfigHelper.PostDebugError(this.GetType().Name + ".ReadConfigFile()", false, string.Format("Could not find process configuration '{0}' in file: {1}", _defaultConfigName, _fileMap.ToString()));
                    result = false;
                }
            }
            else if (_configs.ContainsKey(_defaultConfigName))
            {
                ProductFamilyEnum tempFamily = _configs[_defaultConfigName].ProductFamily;
                // A known default whose hardware is not installed moves to the first installed,
                // enabled config in name order; if none exists, the default stays as it was.
                if (_configs[_defaultConfigName].HWStatus == HWStatusEnum.NotInstalled)
                {
                    foreach (ProcessConfiguration config in _configs.Values)
                    {
                        if ((config.HWStatus != HWStatusEnum.NotInstalled) && config.Enabled)
                        {
                            _defaultConfigName = config.ConfigurationName;
                            tempFamily = config.ProductFamily;
                            break;
                        }
                    }
                }
                if (!_familyConfigs.ContainsKey(tempFamily))
                {
                    RegAndConfigHelper.PostDebugWarning(this.GetType().Name + ".ReadConfigFile()", false, string.Format("Could not find family configuration '{0}'", tempFamily));
                    result = false;
                }
                else
                {
                    _defaultFamilyName = tempFamily;
                }
            }

            return result;
        }

        private bool ReadConfigFile(FileMapEntry configFile)
        {
            // Returns false while secure storage is uninitialized, so the first mapped file fails
            // and ReadConfigFile builds defaults instead.
            if (!_initializedSecureStorage)
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name + ".ReadConfigFile()", false, "SecureStorage is not yet initialized, using default configuration");
                return false;
            }
            
            XmlDocument configDoc = new XmlDocument();

            try
            {
                // On a load failure, a fresh document is created before trying the backup, so a
                // partially loaded main file cannot leak into it.
                configDoc.Load(configFile.FullFilename);
            }
            catch (Exception ex)
            {
                // There is a failure to load the xml file. We then try to load the backup file
                // to avoid corruption from data loss during file write. 
                configDoc = new XmlDocument();
                bool success = TryLoadFromBackup(configFile, configDoc);
                if (!success)
                {
                    RegAndConfigHelper.PostDebugException(GetType().Name + ".ReadConfigFile()", false, string.Format("Could not load file: {0}", configFile.FullFilename), ex);
                    return false;
                }
            }

            bool result = true;
            string debugContext = string.Format("XmlNode '{0}' in file: {1}", Node_XsaConfiguration, configFile.Filename);
            
            // Read the version first, and store in the file info
            configFile.ParseFileAttributes(configDoc, debugContext);

            // Only read the system configurations from the host configuration file
            if (configFile.SectionList.ContainsKey(FileSectionKey.SystemKey))
            {
                // Only files that own the system section must contain the system node; its absence
                // rejects the whole file.
                XmlNode systemElement = configDoc.DocumentElement.SelectSingleNode(Node_XsaConfiguration);
                if (systemElement == null)
                {
                    RegAndConfigHelper.PostDebugError(GetType().Name + ".ReadConfigFile()", false, "Could not find required " + debugContext);
                    return false;
                }
                result = ParseSystemConfigAttributes(systemElement, configFile, debugContext);
            }
            
            if (!result)
            {
                return result;
            }
            
            // Families are parsed before processes because ParseProcessConfigurations derives each
            // process's HostIdEnabled from its family's entry and creates a default family when
            // one is missing.
            result = ParseFamilyConfigurations(configDoc, configFile, configFile.Filename);
            if (!result)
            {
                return result;
            }

            result = ParseProcessConfigurations(configDoc, configFile, configFile.Filename);

            return result;
        }
        
        /// <summary>
        /// Acts only when a backup exists: it loads the backup into the caller's document, then
        /// restores the main file by delete and copy. A restore failure is only a warning, since
        /// the document is already loaded, so success stays true. With no backup it returns false.
        /// </summary>
        private bool TryLoadFromBackup(FileMapEntry configFile, XmlDocument configDoc)
        {
            bool success = false;

            if (configFile.BackupFileExists)
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name + ".TryLoadFromBackup()", false, "Load failed for: " + configFile.Filename + System.Environment.NewLine + "Attempting to load from backup file: " + configFile.BackupFilename);
                try
                {
                    configDoc.Load(configFile.FullBackupFilename);
                    success = true;
                }
                catch (Exception ex2)
                {
                    RegAndConfigHelper.PostDebugException(GetType().Name + ".TryLoadFromBackup()", false, string.Format("Could not load file: {0}", configFile.FullBackupFilename), ex2);
                    return false;
                }
                try
                {
                    File.Delete(configFile.FullFilename);
                    File.Copy(configFile.FullBackupFilename, configFile.FullFilename);
                    RegAndConfigHelper.ReportDebugStatus(GetType().Name + ".TryLoadFromBackup()", string.Format("Restored {0} from {1}", configFile.Filename, configFile.BackupFilename));
                }
                catch (Exception ex3)
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".TryLoadFromBackup()", false, string.Format("{0} restoring {1}", ex3.GetType().Name, configFile.FullFilename) + System.Environment.NewLine + "from backup file: " + configFile.FullBackupFilename + System.Environment.NewLine + "Message: " + ex3.Message);
                }
            }
            
            return success;
        }

        private bool ParseSystemConfigAttributes(XmlNode systemElement, FileMapEntry configFile, string debugContext)
        {
            // Used to control attribute processing for the deprecated attribute
            // that allows responding to IDNQ with the model number and serial
            // number stored in the XSA physics server. It will reassign
            // to the appropriate source enumeration value if found.
            bool sawFamilyAttributes = false;
            bool useRuntimeHIDSerNum = false;
            // Mutable identity may come from the file. Standalone forces the Host source;
            // otherwise the source starts at the enum default. The ModSerNumSrc attribute may then
            // set it, and the deprecated UseHIDSerNum attribute is consulted only when
            // ModSerNumSrc fails to parse.
            if (IsMutableModelSerialNumber)
            {
                _modelSerialNumSource = (_standaloneApp ? xSAModelSerNumSource.Host : default(xSAModelSerNumSource));
                if (!_standaloneApp)
                {
                    XmlAttribute modSerNumSrcAttr = systemElement.Attributes[Attr_modSerNumSrc];
                    if (modSerNumSrcAttr != null && !string.IsNullOrEmpty(modSerNumSrcAttr.Value))
                    {
                        if (!XmlParseUtil.TryGetEnumValue<xSAModelSerNumSource>(modSerNumSrcAttr, out _modelSerialNumSource, default(xSAModelSerNumSource)))
                        {
                            XmlAttribute useRuntimeHidSNAttr = systemElement.Attributes[Attr_useRuntimeHidSN];
                            if (useRuntimeHidSNAttr != null && !string.IsNullOrEmpty(useRuntimeHidSNAttr.Value))
                            {
                                useRuntimeHIDSerNum = useRuntimeHidSNAttr.Value.Equals(true.ToString(), StringComparison.InvariantCultureIgnoreCase);
                                _modelSerialNumSource = useRuntimeHIDSerNum ? xSAModelSerNumSource.Host : default(xSAModelSerNumSource);
                            }
                        }
                        // Any non-empty ModSerNumSrc marks family attributes as seen, even when
                        // its value could not be parsed.
                        sawFamilyAttributes = true;
                    }
                }
                // With a non-Config source and family attributes present, the model number is read
                // straight into the reported identity. Otherwise the file's model and serial, if a
                // model is present, become the modular default, which the reported identity then
                // copies.
                if ((_modelSerialNumSource != xSAModelSerNumSource.Config) && sawFamilyAttributes)
                {
                    if (!_modelSerNum.ParseModelNum(systemElement, debugContext))
                    {
                        return false;
                    }
                }
                else
                {
                    XsaHostId hostId = new XsaHostId(true, "", "", "");
                    if (hostId.ParseModelNum(systemElement, debugContext))
                    {
                        if (!string.IsNullOrEmpty(hostId.ModelNumber))
                        {
                            hostId.ParseSerNum(systemElement, debugContext);
                            _defaultModularModSerNum.Copy(hostId);
                        }
                        _modelSerNum.Copy(_defaultModularModSerNum);
                    }
                }
                if (_modelSerNum.ModelNumber == "M90XA" && _modelSerialNumSource == xSAModelSerNumSource.Host)
                {
                    // M90XA does not have valid host info
                    _modelSerialNumSource = default(xSAModelSerNumSource);
                }
                // A serial number that fails to parse rejects the whole file, like a failed model
                // parse above.
                if (!_modelSerNum.ParseSerNum(systemElement, debugContext))
                {
                    return false;
                }
                _usesSerialNumber = true;
                XmlAttribute usesSerialNumberAttr = systemElement.Attributes[Attr_usesSerialNumber];
                if (usesSerialNumberAttr != null && !string.IsNullOrEmpty(usesSerialNumberAttr.Value))
                {
                    // Only the text 'True' (any case) enables serial use; any other non-empty
                    // value disables it.
                    _usesSerialNumber = usesSerialNumberAttr.Value.Equals(true.ToString(), StringComparison.InvariantCultureIgnoreCase);
                    sawFamilyAttributes = true;
                }
            }
            else
            {
                // With pinned identity, the file's model must equal the stored model or the whole
                // file is rejected. A missing model attribute is also fatal, and the reported
                // identity is forced to the host values.
                XsaHostId hostId = new XsaHostId(true, "", "", "");
                if (hostId.ParseModelNum(systemElement, debugContext))
                {
                    if (_ssHostId.ModelNumber != hostId.ModelNumber)
                    {
                        string msg = string.Format("Model {0} cannot be changed to {1} as requested in {2}.", _ssHostId.ModelNumber, hostId.ModelNumber, debugContext) + Environment.NewLine + "Ignoring this config file and using default configuration instead.";
                        RegAndConfigHelper.PostDebugWarning(GetType().Name + ".ParseSystemConfigAttributes()", false, msg);
                        return false;
                    }
                }
                else
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".ParseSystemConfigAttributes()", false, string.Format("Required attribute {0} missing in {1}", "ModelNum", debugContext));
                    return false;
                }
                _modelSerNum.ModelNumber = _ssHostId.ModelNumber;
                _modelSerNum.SerialNumber = _ssHostId.SerialNumber;
                _modelSerialNumSource = xSAModelSerNumSource.Host;
                _usesSerialNumber = true;
            }
            // The file can only turn multi-instance use off: 'False' (any case) clears it, and any
            // other value keeps the constraint's result. When the constraint is false, the
            // attribute is ignored.
            _allowMultipleInstance = this.GetMultiInstanceAllowedConstraint();
            if (_allowMultipleInstance)
            {
                XmlAttribute multiInstanceAttr = systemElement.Attributes[Attr_allowMultipleInstance];
                if (multiInstanceAttr != null && !string.IsNullOrEmpty(multiInstanceAttr.Value))
                {
                    if (multiInstanceAttr.Value.Equals(false.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        _allowMultipleInstance = false;
                    }
                }
            }
            XmlAttribute physicsImplAttr = systemElement.Attributes[Attr_physicsImpl];
            // Unknown physics names are swallowed and leave Undefined; only a recognised value
            // marks family attributes as seen.
            _physicsImplementation = PhysicsImplementationEnum.Undefined;
            if (physicsImplAttr != null && !string.IsNullOrEmpty(physicsImplAttr.Value))
            {
                try
                {
                    _physicsImplementation = (PhysicsImplementationEnum)Enum.Parse(typeof(PhysicsImplementationEnum), physicsImplAttr.Value, ignoreCase: true);
                    sawFamilyAttributes = true;
                }
                catch
                {
                }
            }
            XmlAttribute defaultConfigAttr = systemElement.Attributes[Attr_defaultConfigName];
            // DefaultConfig is required; a file without it is rejected.
            if (defaultConfigAttr != null && !string.IsNullOrEmpty(defaultConfigAttr.Value))
            {
                _defaultConfigName = defaultConfigAttr.Value;
            }
            else
            {
                RegAndConfigHelper.PostDebugError(GetType().Name + ".ParseSystemConfigAttributes()", false, string.Format("Required attribute {0} missing in {1}", Attr_defaultConfigName, debugContext));
                return false;
            }
            
            // Create the family config for this host with these System-level settings
            if (sawFamilyAttributes)
            {
                // The host family is built from the reported identity. The FileMap records this
                // file as the family's file only when no file already owns that family, so
                // WriteConfigFile writes it back here.
                var hostFamilyConfig = new FamilyConfiguration(_modelSerNum, useRuntimeHIDSerNum, _usesSerialNumber, _physicsImplementation, _modelSerialNumSource, _standaloneApp, "");
                _familyConfigs.Add(hostFamilyConfig.ProductFamily, hostFamilyConfig);
                if (_fileMap.FindFamilyFile(hostFamilyConfig.ProductFamily, false) == null)
                {
                    _fileMap.Add(hostFamilyConfig.ProductFamily, configFile);
                }
            }

            return true;
        }
        
        /// <summary>
        /// Later definitions of the same family replace earlier ones, even across files. A node
        /// that CreateConfig cannot parse aborts the file.
        /// </summary>
        private bool ParseFamilyConfigurations(XmlDocument configDoc, FileMapEntry configFile, string debugContext)
        {
            XmlNodeList familyConfigNodeList = configDoc.DocumentElement.SelectNodes("xSAFamilyConfiguration");
            if ((familyConfigNodeList == null) || (familyConfigNodeList.Count == 0))
            {
                return true;
            }
            foreach (XmlElement node in familyConfigNodeList)
            {
                FamilyConfiguration newFamilyConfig = FamilyConfiguration.CreateConfig(node, configFile.Version, _standaloneApp, debugContext);
                if (newFamilyConfig == null)
                {
                    return false;
                }
                if (_familyConfigs.ContainsKey(newFamilyConfig.ProductFamily))
                {
                    _familyConfigs.Remove(newFamilyConfig.ProductFamily);
                }
                _familyConfigs.Add(newFamilyConfig.ProductFamily, newFamilyConfig);
                _fileMap.Add(newFamilyConfig.ProductFamily, configFile);
            }
            return true;
        }
        
        private bool ParseProcessConfigurations(XmlDocument configDoc, FileMapEntry configFile, string debugContext)
        {
            XmlNodeList processConfigNodeList = configDoc.DocumentElement.SelectNodes("xSAProcessConfiguration");
            if ((processConfigNodeList == null) || (processConfigNodeList.Count == 0))
            {
                return true;
            }
            
            // Process entries are forbidden while the default is the not-available marker. That
            // default may come from an earlier file's system section.
            if (XsaConfigConstants.NotAvailableConfig == _defaultConfigName)
            {
                RegAndConfigHelper.PostDebugError(GetType().Name + ".ParseProcessConfigurations()", false, string.Format("Default configuration {0} is not valid when process configurations are defined in {1}", XsaConfigConstants.NotAvailableConfig, debugContext));
                return false;
            }
            
            foreach (XmlElement node in processConfigNodeList)
            {
                ProcessConfiguration newConfig = ProcessConfiguration.CreateConfig(node, configFile.Version, _standaloneApp, debugContext, _modelSerialNumSource);
                if (newConfig == null)
                {
                    return false;
                }
                var configFamily = newConfig.ProductFamily;
                if (!_familyConfigs.ContainsKey(configFamily))
                {
                    CreateDefaultFamilyConfig(configFamily);
                }
                // HostIdEnabled is derived, not read: it is true exactly when the family takes its
                // identity from Config.
                newConfig.HostIdEnabled = _familyConfigs[configFamily].ModelSerialNumberSource == xSAModelSerNumSource.Config;

                // Across files the first definition of a name wins; later duplicates are ignored
                // with a warning.
                if (_configs.ContainsKey(newConfig.ConfigurationName))
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name + ".ParseProcessConfigurations()", false, string.Format("Process configuration {0} already defined, ignoring 2nd instance in {1}", newConfig.ConfigurationName, debugContext));
                }
                else
                {
                    _configs.Add(newConfig.ConfigurationName, newConfig);

                    if (newConfig.HWStatus != HWStatusEnum.NotInstalled)
                    {
                        int key = this.GetPortsTableKey(newConfig.ChassisNumber, newConfig.SlotNumber);
                        if (!_portTableKeys.Keys.Contains(key))
                        {
                            _portTableKeys.Add(key, key);
                        }
                    }
                }
            }
            return true;
        }
        
        #endregion
        #region Default Configuration
        
        private void CreateDefaultConfig()
        {
            // Builds defaults in order: the standalone name registration, then the reported
            // identity, its model name, a family entry and finally a process entry, since the
            // process step needs the family.
            if (RegAndConfigHelper.DebugSwitch.TraceInfo)
            {
                RegAndConfigHelper.ReportDebugStatus(GetType().Name, string.Format("Creating default {0} configuration", _standaloneApp ? "standalone application" : "instrument"));
            }
            RegisterStandaloneAppName();
            // Mutable units other than M90XA take the modular default identity, with handheld
            // overriding both fields. All others use the secure-storage identity.
            if (IsMutableModelSerialNumber && !_isM90XA)
            {
                _modelSerNum.ModelNumber = _defaultModularModSerNum.ModelNumber;
                _modelSerNum.SerialNumber = _defaultModularModSerNum.SerialNumber;
                if (_isHandheld)
                {
                    _modelSerNum.ModelNumber = "H90XA";
                    _modelSerNum.SerialNumber = XsaConfigConstants.NotApplicableSerialNumber;
                }
            }
            else
            {
                _modelSerNum.ModelNumber = _ssHostId.ModelNumber;
                _modelSerNum.SerialNumber = _ssHostId.SerialNumber;
            }
            
            _modelSerNum.ModelName = ProductNames.GetModelNameFromModelNumber(_modelSerNum.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);

            CreateDefaultFamilyConfig();
            CreateDefaultProcessConfig();
        }
        
        /// <summary>
        /// Acts only in standalone mode. The 'ModelName' app setting overrides the registry name
        /// when non-empty, and the description registered is the entry assembly's description.
        /// Handheld registers H90XA under the Handheld family; otherwise M9XXXA is registered under
        /// XApp, with the reported model name set from the app setting.
        /// </summary>
        private void RegisterStandaloneAppName()
        {
            if (IsStandaloneApp)
            {
                var modName = GetSystemKeyValue("ModelName");
                var modDesc = GetSystemKeyValue("ModelDescription");
                var appModelName = string.Empty;
                try
                {
                    appModelName = System.Configuration.ConfigurationManager.AppSettings["ModelName"];
                }
                catch
                {
                    appModelName = _modelSerNum.ModelName;
                }

                if (!string.IsNullOrEmpty(appModelName))
                {
                    modName = appModelName;
                }
                modDesc = GetAssemblyDescription(Assembly.GetEntryAssembly());
                
                if (_isHandheld)
                {
                    _modelSerNum.ModelNumber = "H90XA";
                    modName = _modelSerNum.ModelName;
                    ProductNames.AddEntry(_modelSerNum.ModelNumber, modName, modDesc, ProductFamilyEnum.Handheld.ToString());
                    return;
                }

                _modelSerNum.ModelNumber = "M9XXXA";
                _modelSerNum.ModelName = appModelName;
                ProductNames.AddEntry(_modelSerNum.ModelNumber, modName, modDesc, ProductFamilyEnum.XApp.ToString());
            }
        }

        /// <summary>
        /// Derives the family from the reported model number, so _modelSerNum must be set before
        /// this runs.
        /// </summary>
        private void CreateDefaultFamilyConfig()
        {
            ProductFamilyEnum currentFamily = ProductNames.GetProductFamilyFromModelNumber(_modelSerNum.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
            CreateDefaultFamilyConfig(currentFamily);
        }

        /// <summary>
        /// Existing entries are never replaced. A reported model containing 'E6607' gets Undefined
        /// physics and the Host source on the new entry.
        /// </summary>
        internal void CreateDefaultFamilyConfig(ProductFamilyEnum prodFamily)
        {
            var fam = new FamilyConfiguration(prodFamily, this._standaloneApp);
            if (_modelSerNum.ModelNumber.Contains("E6607"))
            {
                fam.PhysicsImplementation = PhysicsImplementationEnum.Undefined;
                fam.ModelSerialNumberSource = xSAModelSerNumSource.Host;
            }
            if (!_familyConfigs.ContainsKey(prodFamily))
            {
                _familyConfigs.Add(prodFamily, fam);
            }
        }
        
        /// <summary>
        /// Mutable units with families use the first family in enum order; otherwise the family
        /// comes from the model and gets an entry. Families with the SingleInstanceUsage attribute
        /// get no process entry and the not-available marker; others get a single-instance
        /// configuration made current and default.
        /// </summary>
        private void CreateDefaultProcessConfig()
        {
            ProductFamilyEnum currentFamily = default(ProductFamilyEnum);
            xSAModelSerNumSource currentModelSerNumSource = xSAModelSerNumSource.Host;
            if (IsMutableModelSerialNumber && _familyConfigs.Count > 0)
            {
                currentFamily = _familyConfigs.Keys.ToArray()[0];
            }
            else
            {
                currentFamily = ProductNames.GetProductFamilyFromModelNumber(_modelSerNum.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
                CreateDefaultFamilyConfig(currentFamily);
            }
            if (currentFamily != _defaultFamilyName)
            {
                _defaultFamilyName = currentFamily;
            }
            currentModelSerNumSource = _familyConfigs[currentFamily].ModelSerialNumberSource;
            if (!ProductNames.ProductFamilyHasAttribute(currentFamily, XFamilyUsage.SingleInstanceUsage))
            {
                _configs.Add(XsaConfigConstants.SingleInstanceConfigName, new ProcessConfiguration(XsaConfigConstants.SingleInstanceConfigName, string.Empty, _standaloneApp, currentFamily));
                _currentProcess = XsaConfigConstants.SingleInstanceConfigName;
                _defaultConfigName = XsaConfigConstants.SingleInstanceConfigName;
            }
            else
            {
                _currentProcess = XsaConfigConstants.NotAvailableConfig;
                _defaultConfigName = XsaConfigConstants.NotAvailableConfig;
            }
            CheckDefaultConfigEnabled();
        }

        #endregion
        #region Utilities
        
        private static string GetAssemblyDescription(Assembly asm)
        {
            // GetEntryAssembly can return null when the process was not started from a managed
            // executable; an empty description is used then.
            if (asm == null)
            {
                return "";
            }
            object[] attributes = asm.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyDescriptionAttribute)attributes[0]).Description;
        }

        /// <summary>
        /// Reads a value under the root registry key and returns what TryGetKeyValue produced.
        /// </summary>
        private static string GetSystemKeyValue(string key)
        {
            var result = string.Empty;
            RegHelper.TryGetKeyValue(RegistryKeys.xRoot, key, out result);
            return result;
        }

        #region Config File Helpers

        /// <summary>
        /// In standalone mode the file is named after the 'ModelName' app setting plus the XML
        /// extension. An empty setting, the default standalone name or 'X-App' selects the default
        /// application file, and handheld units use the instrument file name instead. With isRead,
        /// a missing file and backup also fall back to the default application file. Other modes
        /// use the instrument file name.
        /// </summary>
        private string GetConfigFilename(bool isRead = false)
        {
            string folder = this.GetConfigFileFolder();
            string filepath;
            if (_standaloneApp)
            {
                string argName = null;
                try
                {
                    argName = System.Configuration.ConfigurationManager.AppSettings["ModelName"];
                }
                catch
                {
                    argName = _modelSerNum.ModelName;
                }
                if (string.IsNullOrEmpty(argName) || argName.Equals(XsaConfigConstants.DefaultStandaloneAppName) || argName.Equals("X-App"))
                {
                    argName = XsaConfigConstants.DefaultAppFilename;
                }
                else
                {
                    argName += XsaConfigConstants.XmlExt;
                }
                filepath = System.IO.Path.Combine(folder, _isHandheld ? _instrumentFilename : argName);
                if (isRead)
                {
                    string backupFile = GetBackupFilename(filepath);
                    if (!System.IO.File.Exists(filepath) && !System.IO.File.Exists(backupFile))
                    {
                        filepath = System.IO.Path.Combine(folder, XsaConfigConstants.DefaultAppFilename);
                    }
                }
            }
            else
            {
                filepath = System.IO.Path.Combine(folder, _instrumentFilename);
            }
            if (RegAndConfigHelper.DebugSwitch.TraceInfo)
            {
                RegAndConfigHelper.ReportDebugStatus(this.GetType().Name + ".GetConfigFilename()", string.Format("Config File: {0}", filepath));
            }
            return filepath;
        }

        /// <summary>
        /// Collects every file in the folder whose path contains the chosen name, so prefixed
        /// variants such as 'X_' plus the name are included. In standalone read mode, the default
        /// application file is listed when nothing matches.
        /// </summary>
        private List<string> GetConfigFilenames(bool isRead = false)
        {
            List<string> filenames = new List<string>();
            string folder = this.GetConfigFileFolder();
            if (_standaloneApp)
            {
                string argName = null;
                try
                {
                    argName = System.Configuration.ConfigurationManager.AppSettings["ModelName"];
                }
                catch
                {
                    argName = _modelSerNum.ModelName;
                }
                if (string.IsNullOrEmpty(argName) || argName.Equals(XsaConfigConstants.DefaultStandaloneAppName) || argName.Equals("X-App"))
                {
                    argName = XsaConfigConstants.DefaultAppFilename;
                }
                else
                {
                    argName += XsaConfigConstants.XmlExt;
                }
                foreach (string file in System.IO.Directory.GetFiles(folder))
                {
                    if (file.IndexOf(argName) > -1)
                    {
                        filenames.Add(file);
                    }
                }
                if (isRead)
                {
                    List<string> backupfiles = GetBackupFilenames(filenames);
                    if ((filenames.Count == 0) && (backupfiles.Count == 0))
                    {
                        filenames.Add(System.IO.Path.Combine(folder, XsaConfigConstants.DefaultAppFilename));
                    }
                }
            }
            else
            {
                foreach (string file in System.IO.Directory.GetFiles(folder))
                {
                    if (file.IndexOf(_instrumentFilename) > -1)
                    {
                        filenames.Add(file);
                    }
                }
            }
            if (RegAndConfigHelper.DebugSwitch.TraceInfo)
            {
                var names = string.Empty;
                foreach (string argFilename in filenames)
                {
                    if (string.IsNullOrEmpty(names))
                    {
                        names = Path.GetFileNameWithoutExtension(argFilename);
                    }
                    else
                    {
                        names = names + "," + Path.GetFileNameWithoutExtension(argFilename);
                    }
                }
                RegAndConfigHelper.ReportDebugStatus(this.GetType().Name + ".GetConfigFilenames()", string.Format("Config File: {0}", names));
            }
            return filenames;
        }

        /// <summary>
        /// Prefixes only the file name; for example, 'dir/a.xml' with prefix 'p' gives
        /// 'dir/p_a.xml'.
        /// </summary>
        private static string GetFileNameWithPrefix(string prefix, string configFilename)
        {
            string result = System.IO.Path.Combine(Path.GetDirectoryName(configFilename), prefix + "_" + Path.GetFileName(configFilename));
            return result;
        }
        
        /// <summary>
        /// Replaces the extension with '.bak'; for example, 'dir/Foo.xml' gives 'dir/Foo.bak'.
        /// GetPriorFilename does the same with '.prior'.
        /// </summary>
        private static string GetBackupFilename(string configFilename)
        {
            string backupFilename = System.IO.Path.Combine(Path.GetDirectoryName(configFilename), System.IO.Path.GetFileNameWithoutExtension(configFilename) + ".bak");
            return backupFilename;
        }
        
        private static List<string> GetBackupFilenames(List<string> configFileNames)
        {
            List<string> backupFileNames = new List<string>();
            foreach (string argFilename in configFileNames)
            {
                string configFilename = GetBackupFilename(argFilename);
                if (File.Exists(configFilename))
                {
                    backupFileNames.Add(configFilename);
                }
            }
            return backupFileNames;
        }
        
        private static string GetPriorFilename(string configFilename)
        {
            string priorFilename = System.IO.Path.Combine(Path.GetDirectoryName(configFilename), System.IO.Path.GetFileNameWithoutExtension(configFilename) + ".prior");
            return priorFilename;
        }
        
        public string GetConfigFileFolder()
        {
            // Chooses a pair of candidate folders: standalone uses paths under common application
            // data, an instrument with E:\AlignDataStorage uses folders on E:, and other
            // instruments use common-application-data instrument paths. It prefers the first
            // candidate, then the second, backward-compatible one, and creates the first when
            // neither exists.
            string folder;
            
            string standaloneWindowsFolderKeysight = string.Empty;
            string standaloneWindowsFolderAgilent = string.Empty;

            if (_standaloneApp)
            {
                standaloneWindowsFolderKeysight = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), XsaConfigConstants.KeysightXSeriesAppRelativePath);
                standaloneWindowsFolderAgilent = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), XsaConfigConstants.AgilentXSeriesAppRelativePath);
            }
            else if(Directory.Exists(@"E:\AlignDataStorage"))
            {
                standaloneWindowsFolderKeysight = Path.GetFullPath(Path.Combine(@"E:\", ReadWriteConfig.Keysight_Instrument));
                standaloneWindowsFolderAgilent = Path.GetFullPath(Path.Combine(@"E:\", ReadWriteConfig.Agilent_Instrument));
            }
            else
            {
                standaloneWindowsFolderKeysight = Path.GetFullPath(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), XsaConfigConstants.KeysightXSeriesInstRelativePath));
                standaloneWindowsFolderAgilent = Path.GetFullPath(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), XsaConfigConstants.AgilentXSeriesInstRelativePath));
            }
            
            if (Directory.Exists(standaloneWindowsFolderKeysight))
            {
                folder = standaloneWindowsFolderKeysight;
            }
            else if (Directory.Exists(standaloneWindowsFolderAgilent))
            {
                // use the folder containing agilent for backward compatibility
                folder = standaloneWindowsFolderAgilent;
            }
            else
            {
                // Both folders does not exist, use keysight folder
                folder = standaloneWindowsFolderKeysight;
            }

            if (!Directory.Exists(folder))
            {
                try
                {
                    // A newly created folder has its read-only attribute cleared and gets an
                    // inheritable full-control rule for 'everyone', so every account can read and
                    // write the files. Creation errors are logged, and the path is returned
                    // anyway.
                    Directory.CreateDirectory(folder);
                    
                    DirectoryInfo dInfo = new DirectoryInfo(folder);
                    dInfo.Attributes &= ~FileAttributes.ReadOnly;

                    DirectorySecurity dirSecurity = dInfo.GetAccessControl();
                    dirSecurity.AddAccessRule(new FileSystemAccessRule("everyone", FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                    dInfo.SetAccessControl(dirSecurity);
                }
                catch (Exception ex)
                {
                    RegAndConfigHelper.PostDebugException(GetType().Name + ".GetConfigFilename()", false, string.Format("Creating folder '{0}'", folder), ex);
                }
            }
            return folder;
        }

        #endregion

        #endregion

        private void ResetConfigurationInfo()
        {
            // Restores the reported identity from reset values and clears both tables. The current
            // family becomes FSx for M90XA, Handheld for handheld (handheld wins) and the enum
            // default otherwise. Multi-instance use is on only for M90XA or handheld. The default
            // names and the port tables are left unchanged.
            lock (_stateLock)
            {
                _modelSerNum.ModelNumber = _modelNumberResetValue;
                _modelSerNum.ModelName = _modelNameResetValue;
                _modelSerNum.SerialNumber = _serialNumberResetValue;
                _configs.Clear();
                _familyConfigs.Clear();
                _currentFamily = _isM90XA ? ProductFamilyEnum.FSx : default(ProductFamilyEnum);
                _currentFamily = _isHandheld ? ProductFamilyEnum.Handheld : _currentFamily;
                _currentProcess = XsaConfigConstants.SingleInstanceConfigName;
                
                _allowMultipleInstance = _isM90XA || _isHandheld;
                _physicsImplementation = _isHandheld ? PhysicsImplementationEnum.Tuali : PhysicsImplementationEnum.Undefined;
                // Clearing this flag lets the next SetupCurrentFamilyProcessConfig call redo the
                // selection for the rebuilt tables.
                _familyProcessConfigInitialized = false;
            }
        }

        private void SetupCurrentFamilyProcessConfig(string currentConfig = "")
        {
            // Acts only before initialization, and sets the flag only in the mutable case. For
            // pinned identity it re-selects _currentProcess on each call and leaves the family to
            // ReadConfigFile.
            if (!_familyProcessConfigInitialized)
            {
                if (!string.IsNullOrEmpty(currentConfig) && _configs.ContainsKey(currentConfig))
                {
                    _currentProcess = currentConfig;
                }
                else if(currentConfig == XsaConfigConstants.NotApplicableConfig)
                {
                    _currentProcess = XsaConfigConstants.NotApplicableConfig;
                }
                else
                {
                    _currentProcess = _defaultConfigName;
                }

                if (this.IsMutableModelSerialNumber)
                {
                    // An invalid current process falls back to the first name in sorted order and
                    // that config's family. With no configs at all it falls back to the first
                    // family, creating a default one if needed, and then follows the same
                    // single-instance or not-available rule as CreateDefaultProcessConfig.
                    if (!this.CurrentProcessValid)
                    {
                        // For controller or external process which doesn't have config file,
                        // let's use the first config, or create a default one if none is found.
                        if (_configs.Count > 0)
                        {
                            // Config file found, use the first process configuration's Product Family instead of default App software
                            _currentProcess = _configs.Keys.ToArray()[0];
                            _currentFamily = _configs[_currentProcess].ProductFamily;
                            if (!_familyConfigs.ContainsKey(_currentFamily))
                            {
                                // AddFamilyConfig may itself make the family default and current,
                                // and it marks the configuration dirty.
                                AddFamilyConfig(_currentFamily);
                            }
                        }
                        else
                        {
                            // No config file in Standalone mode, use the App software's Product Family
                            if (_familyConfigs.Count > 0)
                            {
                                _currentFamily = _familyConfigs.Keys.ToArray()[0];
                            }
                            else
                            {
                                CreateDefaultFamilyConfig();
                                _currentFamily = _familyConfigs.Keys.ToArray()[0];
                            }
                            if (!ProductNames.ProductFamilyHasAttribute(_currentFamily, XFamilyUsage.SingleInstanceUsage))
                            {
                                // _configs is empty in this branch, so the single-instance name
                                // cannot already exist.
                                _configs.Add(XsaConfigConstants.SingleInstanceConfigName, new ProcessConfiguration(XsaConfigConstants.SingleInstanceConfigName, string.Empty, _standaloneApp, _currentFamily));
                                _currentProcess = XsaConfigConstants.SingleInstanceConfigName;
                                _defaultConfigName = XsaConfigConstants.SingleInstanceConfigName;
                            }
                            else
                            {
                                _currentProcess = XsaConfigConstants.NotAvailableConfig;
                                _defaultConfigName = XsaConfigConstants.NotAvailableConfig;
                                _defaultFamilyName = _currentFamily;
                            }
                        }
                    }
                    else
                    {
                        _currentFamily = _configs[_currentProcess].ProductFamily;
                        if (!_familyConfigs.ContainsKey(_currentFamily))
                        {
                            AddFamilyConfig(_currentFamily);
                        }
                    }
                    
                    // Physics and source are cached from the selected family, so later code
                    // reading the fields matches that family.
                    _physicsImplementation = _familyConfigs[_currentFamily].PhysicsImplementation;
                    _modelSerialNumSource = _familyConfigs[_currentFamily].ModelSerialNumberSource;
                    _familyProcessConfigInitialized = true;
                }
            }
        }
        
        /// <summary>
        /// Resets the configuration to default values.
        /// </summary>
        internal void ResetToDefault()
        {
            // The current family follows the default family that CreateDefaultProcessConfig chose.
            // The dirty flag is set so the rebuilt defaults get written.
            lock (_stateLock)
            {
                ResetConfigurationInfo();
                CreateDefaultConfig();
                _currentFamily = _defaultFamilyName;
                _isDirty = true;
            }
        }

        internal void WriteConfigFile()
        {
            // Writing without a prior read still needs a map, which holds only the host file.
            if (_fileMap == null)
            {
                // Empty/unbound config, will only contain defaults (host information)
                _fileMap = new FileMap(this.GetConfigFilename(false));
            }

            lock (_stateLock)
            {
                // Each family is looked up with the create flag, and versions are validated before
                // LoadedFiles is walked.
                foreach(ProductFamilyEnum family in _familyConfigs.Keys)
                {
                    _fileMap.FindFamilyFile(family, true);
                }
                _fileMap.ValidateVersions();

                foreach(FileMapEntry file in _fileMap.LoadedFiles)
                {
                    // Each existing main file is moved to the prior name, replacing an older prior
                    // copy, before the new XML is saved. If the move fails, the save overwrites
                    // the main file in place.
                    if (file.FileExists)
                    {
                        string priorFilename = file.FullPriorFilename;
                        try
                        {
                            this.MakeFileWriteable(priorFilename);
                            if (File.Exists(priorFilename))
                            {
                                File.Delete(priorFilename);
                            }
                            File.Move(file.FullFilename, priorFilename);
                        }
                        catch (Exception ex)
                        {
                            RegAndConfigHelper.PostDebugException(this.GetType().Name + ".WriteConfigFile()", false, "Could not create prior copy of config file: " + priorFilename, ex, true, this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.MediaProtectedError));
                        }
                    }
                    
                    XmlDocument configDoc = WriteToXmlDoc(file);

                    string outputFilename = file.FullFilename;
                    string backupFilename = file.FullBackupFilename;

                    bool writeSucceeded = false;
                    try
                    {
                        this.MakeFileWriteable(outputFilename);
                        configDoc.Save(outputFilename);
                        writeSucceeded = true;
                    }
                    catch (Exception ex)
                    {
                        RegAndConfigHelper.PostDebugException(this.GetType().Name + ".WriteConfigFile()", false, "Could not write config file: " + file.FullFilename, ex, true, this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.MediaProtectedError));
                    }

                    // The backup is copied only from a successfully written main file, so
                    // TryLoadFromBackup restores the last complete write. Each failure is logged
                    // with a media-protected error in service mode and does not stop the other
                    // files.
                    if (writeSucceeded)
                    {
                        // If write of config file succeeded, write the backup file using the same data.
                        try
                        {
                            this.MakeFileWriteable(backupFilename);
                            if (File.Exists(backupFilename))
                            {
                                File.Delete(backupFilename);
                            }
                            File.Copy(file.FullFilename, backupFilename);
                        }
                        catch (Exception ex)
                        {
                            RegAndConfigHelper.PostDebugException(this.GetType().Name + ".WriteConfigFile()", false, "Could not write backup file: " + backupFilename, ex, true, this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.MediaProtectedError));
                        }

                        // Any successful file clears this object's flag; process configurations
                        // keep their own flags until ClearDirty runs.
                        _isDirty = false;
                    }
                }
            }
        }

        private XmlDocument WriteToXmlDoc(FileMapEntry file)
        {
            // The document root is an item element with a name child. The file header is appended
            // only for versions above single-file, and sections follow SectionList's value order.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<item><name>XSeriesConfiguration</name></item>");
            if(file.Version > XsaConfigConstants.Ver_SingleFile)
            {
                doc.DocumentElement.AppendChild(file.WriteToXmlDoc(doc));
            }
            foreach (FileSectionKey key in file.SectionList.Values)
            {
                if (key.IsSystem)
                {
                    doc.DocumentElement.AppendChild(this.WriteSystemSection(doc, file.Version));
                }
                else
                {
                    // For each family section, the family entry (versions from by-family upward)
                    // is written first, followed by every process configuration of that family.
                    if (file.Version >= XsaConfigConstants.Ver_ByFamily)
                    {
                        foreach (FamilyConfiguration familyConfig in _familyConfigs.Values)
                        {
                            if (familyConfig.ProductFamily == key.ProductFamily)
                            {
                                doc.DocumentElement.AppendChild(familyConfig.WriteToXmlDoc(doc, file.Version));
                            }
                        }
                    }
                    foreach (ProcessConfiguration procConfig in _configs.Values)
                    {
                        if (procConfig.ProductFamily == key.ProductFamily)
                        {
                            doc.DocumentElement.AppendChild(procConfig.WriteToXmlDoc(doc, file.Version));
                        }
                    }
                }
            }
            return doc;
        }

        private XmlElement WriteSystemSection(XmlDocument configFile, int version)
        {
            XmlElement result = configFile.CreateElement(Node_XsaConfiguration);
            
            // The single-file version stores the identity on this node. It uses the first valid
            // host ID among the default process config, the default family config and the reported
            // identity, then the secure-storage identity unless its model is 'PCSERNO'.
            if (version == XsaConfigConstants.Ver_SingleFile)
            {
                var defaultFamilyConfig = this.GetFamilyConfiguration(this.DefaultFamilyConfiguration) as FamilyConfiguration;
                var defaultConfig = this.GetConfiguration(this.DefaultConfiguration) as ProcessConfiguration;
                XsaHostId xsaFileHostId = null;
                if ((defaultConfig != null) && (defaultConfig.HostIdObject != null) && defaultConfig.HostIdObject.IsValid)
                {
                    xsaFileHostId = defaultConfig.HostIdObject;
                }
                else if ((defaultFamilyConfig != null) && (defaultFamilyConfig.HostIdObject != null) && defaultFamilyConfig.HostIdObject.IsValid)
                {
                    xsaFileHostId = defaultFamilyConfig.HostIdObject;
                }
                else if ((_modelSerNum != null) && _modelSerNum.IsValid)
                {
                    xsaFileHostId = _modelSerNum;
                }
                else if ((_ssHostId != null) && (_ssHostId.IsValid) && (_ssHostId.ModelNumber != "PCSERNO"))
                {
                    xsaFileHostId = _ssHostId;
                }

                // Versions prior to the family config versions contain the host info, etc. in the xSAConfiguration node at the top of the doc
                if (xsaFileHostId != null)
                {
                    xsaFileHostId.WriteXML(result, true);
                }
                // The source, serial-use and physics attributes come from the default family when
                // one exists; ParseSystemConfigAttributes reads them back.
                if (defaultFamilyConfig != null)
                {
                    result.SetAttribute(Attr_modSerNumSrc, defaultFamilyConfig.ModelSerialNumberSource.ToString());
                    result.SetAttribute(Attr_usesSerialNumber, defaultFamilyConfig.UsesSerialNumber.ToString());
                }
                result.SetAttribute(Attr_allowMultipleInstance, _allowMultipleInstance.ToString());
                result.SetAttribute(Attr_defaultConfigName, _defaultConfigName);
                if (defaultFamilyConfig != null)
                {
                    result.SetAttribute(Attr_physicsImpl, defaultFamilyConfig.PhysicsImplementation.ToString());
                }
            }
            else
            {
                // System node only includes configuration-specific info, such as default config
                result.SetAttribute(Attr_allowMultipleInstance, _allowMultipleInstance.ToString());
                // Later versions keep only multi-instance use and the default name here; the
                // per-family data lives in the family nodes.
                result.SetAttribute(Attr_defaultConfigName, _defaultConfigName);
            }
            return result;
        }

        public void MakeFileWriteable(string fullFilename)
        {
            try
            {
                // A missing file needs no change.
                if (!File.Exists(fullFilename))
                {
                    return;
                }

                FileAttributes attributes = File.GetAttributes(fullFilename);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    RegAndConfigHelper.ReportDebugStatus(GetType().Name + ".MakeFileWriteable()", "Making file writable: " + fullFilename);
                    // XOR clears ReadOnly here because the flag is known to be set; the other
                    // attributes are kept.
                    attributes = attributes ^ FileAttributes.ReadOnly;
                    File.SetAttributes(fullFilename, attributes);
                }
            }
            catch (Exception ex)
            {
                RegAndConfigHelper.PostDebugException(GetType().Name + ".MakeFileWriteable()", false, "Could not make file writeable: " + fullFilename, ex, true, this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.MediaProtectedError));
            }
        }

        #endregion
    }
}

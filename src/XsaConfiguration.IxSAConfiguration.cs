/*
 * Implements the query and mutation surface of the configuration singleton over two sorted tables:
 * process configurations keyed by name, and family configurations keyed by product family. Most
 * reads and writes take the shared static _stateLock. The current process name and current family
 * select the entries that the model, serial number, source and physics properties report. Adding
 * or removing entries repoints the current and default selections at keys that still exist and
 * sets the dirty flag, which persistence later clears. Static validators pick non-colliding
 * socket, telnet, physics-server and HiSLIP values across every configuration and the host's
 * listening ports.
 */
namespace Xsa.InstConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Keysight.SA.InstConfInterfaces;
    
    internal partial class XsaConfiguration : IxSAConfiguration, IxSAHostID
    {
        #region IxSAConfiguration properties
        
        /// <summary>
        /// Reads through to the current family configuration, so the value follows whichever family
        /// is current. The setter writes only when that family object is the concrete
        /// FamilyConfiguration type; otherwise it posts a warning and discards the value.
        /// ModelName, ModelNumber, SerialNumber and UsesSerialNumber below follow the same
        /// read-through and guarded-write pattern.
        /// </summary>
        public xSAModelSerNumSource ModelSerialNumberSource
        {
            get
            {
                return this.CurrentFamilyConfig.ModelSerialNumberSource;
            }
            
            internal set
            {
                // The cast yields null when the current family entry is some other
                // IxSAFamilyConfiguration implementation, which is the case guarded below.
                var pFamilyConfiguration = Instance.CurrentFamilyConfig as FamilyConfiguration;
                if (pFamilyConfiguration == null)
                {
                    RegAndConfigHelper.PostDebugWarning("xSAConfiguration.Instance.ModelSerialNumberSource", false, "xSAConfiguration.Instance.ModelSerialNumberSource is set when xSAConfiguration.Instance.CurrentFamilyConfig is null.");
                    return;
                }
                pFamilyConfiguration.ModelSerialNumberSource = value;
            }
        }
        
        /// <summary>
        /// Comes from the identity read out of secure storage, not from the current family, so it
        /// stays fixed while families or processes are switched.
        /// </summary>
        public string HostIdModelName
        {
            get
            {
                return _ssHostId.ModelName;
            }
        }
        
        /// <summary>
        /// Computed once and cached. If any loaded family is DDPP or XSeriesShared the answer is
        /// false without reading any file; otherwise GetMimoFlag reads the MIMO XML file. Once
        /// _mimoFlagInitialized is set, later reads just return _useSlotBasedPorts.
        /// </summary>
        public bool UseSlotBasedPorts
        {
            get
            {
                if (!_mimoFlagInitialized)
                {
                    // Every family key is scanned, not only the current family, so the presence of
                    // either family anywhere in the table forces the non-slot-based answer.
                    foreach(ProductFamilyEnum pFamily in _familyConfigs.Keys)
                    {
                        if (ProductFamilyEnum.DDPP == pFamily || ProductFamilyEnum.XSeriesShared == pFamily)
                        {
                            lock (_stateLock)
                            {
                                _useSlotBasedPorts = false;
                                _mimoFlagInitialized = true;
                            }
                            return _useSlotBasedPorts;
                        }
                    }
                    // GetMimoFlag sets _mimoFlagInitialized in its finally block, so a failed or
                    // absent file read is not retried on later calls.
                    lock(_stateLock)
                    {
                        _useSlotBasedPorts = GetMimoFlag();
                    }
                }
                return _useSlotBasedPorts;
            }
        }
        
        /// <summary>
        /// The getter reads the field without the lock; the setter checks the constraint, compares
        /// and writes under the lock, so a value is only ever committed after validation.
        /// </summary>
        public bool AllowMultiInstance
        {
            get
            {
                return _allowMultipleInstance;
            }
    
            internal set
            {
                lock(_stateLock)
                {
                    // Default setting takes precedence
                    if (!GetMultiInstanceAllowedConstraint())
                    {
                        // When the model number does not permit multiple instances and physics is
                        // not simulated, a request to enable is rejected with a warning. The
                        // instrument error code is attached only in service SCPI mode (see
                        // GetInstErr). A request to disable still falls through and is stored.
                        if (value)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, _modelSerNum.ModelNumber + " never allows multiple instances", this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.SettingsConflict));
                            return;
                        }
                    }
                    // Unchanged values return early, so the dirty flag marks only real changes and
                    // an unchanged assignment does not force a rewrite of the file.
                    if (_allowMultipleInstance == value)
                    {
                        return;
                    }
                    _allowMultipleInstance = value;
                    this._isDirty = true;
                    
                }
            }
        }
        
        /// <summary>
        /// Host ID accessors delegate straight to the secure-storage identity object. The setters
        /// neither take the lock nor mark the configuration dirty.
        /// </summary>
        public string HostId
        {
            get
            {
                return _ssHostId.HostId;
            }
            
            internal set
            {
                _ssHostId.HostId = value;
            }
        }
        
        public bool HostIdEnabled
        {
            get
            {
                return _ssHostId.Enabled;
            }
            
            internal set
            {
                _ssHostId.Enabled = value;
            }
        }
        
        public string HostIdModel
        {
            get
            {
                return _ssHostId.ModelNumber;
            }
        }
        
        public string HostIdSerialNumber
        {
            get
            {
                return _ssHostId.SerialNumber;
            }
        }
        
        /// <summary>
        /// Evaluates the name currently held in _currentProcess. A null value or a marker name that
        /// is not in _configs gives false through the string overload.
        /// </summary>
        public bool IsCurrentProcessConfigDisplayable
        {
            get
            {
                return IsProcessConfigDisplayable(_currentProcess);
            }
        }
        
        
        
        /// <summary>
        /// The null check comes first because SortedDictionary.ContainsKey throws on a null key.
        /// Known names then go through the object overload, which applies the multi-instance and
        /// display-name rules.
        /// </summary>
        public bool IsProcessConfigDisplayable(string configName)
        {
            if ((configName == null) || !_configs.ContainsKey(configName))
            {
                return false;
            }
            return IsProcessConfigDisplayable(_configs[configName]);
        }
        
        /// <summary>
        /// Returns a Ports object for a chassis/slot pair. Its index is the key's position among
        /// the sorted keys in _portTableKeys. Example: chassis 1 slot 3 gives key 103; if keys 102
        /// and 103 are registered, the index is 1. An unregistered key gets IndexOfKey's -1, so its
        /// Ports carry index -1. A cached entry is reused only while its stored index still
        /// matches, because registering new keys can shift positions.
        /// </summary>
        public IPorts GetPortsFromTable(int chassisNumber, int slotNumber)
        {
            var key = GetPortsTableKey(chassisNumber, slotNumber);
            var index = _portTableKeys.IndexOfKey(key);
            // A cached entry whose index is stale is replaced by a new object, not updated in
            // place. A caller holding the old IPorts therefore keeps the old values.
            if (_portsTable.Keys.Contains(key) && _portsTable[key].Index == index)
            {
                return _portsTable[key];
            }
            var entry = new Ports(index);
            if (_portsTable.Keys.Contains(key))
            {
                _portsTable[key] = entry;
            }
            else
            {
                _portsTable.Add(key, entry);
            }
            return entry;
        }
        
        /// <summary>
        /// Mirrors _initializedSecureStorage, which ReadSecureStorage sets only when secure storage
        /// reports both the model and the serial number as valid.
        /// </summary>
        public bool IsControllerSecureStorageInitialized
        {
            get
            {
                return _initializedSecureStorage;
            }
        }
        
        /// <summary>
        /// The controller's storage must be initialized first. Beyond that, only a current process
        /// configuration that exists, is non-null and has HostIdEnabled adds its own module storage
        /// check. Every other state (empty name, the not-applicable marker, or an unknown name)
        /// counts as initialized.
        /// </summary>
        public bool IsSecureStorageInitialized
        {
            get
            {
                lock(_stateLock)
                {
                    if (!IsControllerSecureStorageInitialized)
                    {
                        return false;
                    }
                    
                    if (string.IsNullOrEmpty(_currentProcess))
                    {
                        return true;
                    }
                    
                    if (_currentProcess == XsaConfigConstants.NotApplicableConfig)
                    {
                        return true;
                    }
                    
                    if (!_configs.ContainsKey(_currentProcess))
                    {
                        return true;
                    }
                    ProcessConfiguration c = _configs[_currentProcess];
                    if (c == null)
                    {
                        return true;
                    }
                    if (!c.HostIdEnabled)
                    {
                        return true;
                    }
                    return c.IsModuleSecureStorageInitialized;
                }
            }
        }
        
        /// <summary>
        /// Reads the physics registry value once under the lock and caches it; non-zero means
        /// simulated. If the value is absent, TryGetKeyValue returns false and _simulatedPhysics
        /// keeps its default of false. An exception also yields false. Either way the check is
        /// marked done, so the registry is not consulted again for the life of the instance.
        /// </summary>
        public bool IsSimulatedPhysics
        {
            get
            {
                lock(_stateLock)
                {
                    if (!_simulationCheckDone)
                    {
                        try
                        {
                            int simulation = 0;
                            if (RegHelper.TryGetKeyValue(RegistryKeys.Physics, "SimulatedHardware", out simulation, 0))
                            {
                                _simulatedPhysics = (simulation != 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            RegAndConfigHelper.PostDebugException(this.GetType().Name, false, "Failed to get Physics Simulation status, assuming not simulated", ex);
                            _simulatedPhysics = false;
                        }
                        _simulationCheckDone = true;
                    }
                    return _simulatedPhysics;
                }
            }
        }
        
        /// <summary>
        /// Switching to standalone forces the M9XXXA / X-App identity, registers the application's
        /// product name entry and takes the serial number from secure storage. Switching back
        /// restores model, name and serial from whichever source ModelSerialNumberSource selects.
        /// Reset values are recomputed at the end so that a later ResetConfigurationInfo matches
        /// the new mode.
        /// </summary>
        public bool IsStandaloneApp
        {
            get
            {
                return _standaloneApp;
            }
            
            internal set
            {
                lock (_stateLock)
                {
                    if (_standaloneApp == value)
                    {
                        return;
                    }
                    _standaloneApp = value;
                    _isDirty = true;
                    // ProductNames keeps its own copy of the standalone flag, so it is updated
                    // together with the field.
                    ProductNames.IsStandaloneApp = _standaloneApp;
                    if (_standaloneApp)
                    {
                        if (_modelSerNum.ModelNumber != "M9XXXA")
                        {
                            _modelSerNum.ModelNumber = "M9XXXA";
                            _modelSerNum.ModelName = "X-App";
                            RegisterStandaloneAppName();
                        }
    
                        // The standalone identity keeps the host's serial number from secure
                        // storage even though its model number is replaced.
                        if (_modelSerNum.SerialNumber != _ssHostId.SerialNumber)
                        {
                            _modelSerNum.SerialNumber = _ssHostId.SerialNumber;
                        }
                    }
                    else
                    {
                        // Only Host and Config are handled. For any other source value,
                        // _modelSerNum keeps whatever it held before the switch.
                        switch (ModelSerialNumberSource)
                        {
                            case xSAModelSerNumSource.Host:
                                if (_modelSerNum.ModelNumber != _ssHostId.ModelNumber)
                                {
                                    _modelSerNum.ModelNumber = _ssHostId.ModelNumber;
                                    _modelSerNum.ModelName = ProductNames.GetModelNameFromModelNumber(_modelSerNum.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
                                }
                                if (_modelSerNum.SerialNumber != _ssHostId.SerialNumber)
                                {
                                    _modelSerNum.SerialNumber = _ssHostId.SerialNumber;
                                }
                                break;
                            case xSAModelSerNumSource.Config:
                                // Config as the source requires a current process name that
                                // resolves to an entry in _configs (see CurrentProcessValid).
                                // Otherwise the reported identity is blanked.
                                if (CurrentProcessValid)
                                {
                                    if (_modelSerNum.ModelNumber != CurrentProcessConfig.HostIdModel)
                                    {
                                        _modelSerNum.ModelNumber = CurrentProcessConfig.HostIdModel;
                                        _modelSerNum.ModelName = ProductNames.GetModelNameFromModelNumber(_modelSerNum.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
                                    }
                                    if (_modelSerNum.SerialNumber != CurrentProcessConfig.HostIdSerialNumber)
                                    {
                                        _modelSerNum.SerialNumber = CurrentProcessConfig.HostIdSerialNumber;
                                    }
                                }
                                else
                                {
                                    // No matching config, so clear out these values
                                    _modelSerNum.ModelNumber = string.Empty;
                                    _modelSerNum.SerialNumber = string.Empty;
                                    _modelSerNum.ModelName = string.Empty;
                                }
                                break;
                        }
                    }
                    
                    // Must run after _modelSerNum and _standaloneApp are updated, because
                    // InitializeResetValues reads both to choose the model and serial reset
                    // values.
                    InitializeResetValues();
                }
            }
        }
        
        public string ModelName
        {
            get
            {
                return this.CurrentFamilyConfig.ModelName;
            }
            
            internal set
            {
                var pFamilyConfiguration = Instance.CurrentFamilyConfig as FamilyConfiguration;
                if (pFamilyConfiguration == null)
                {
                    RegAndConfigHelper.PostDebugWarning("xSAConfiguration.Instance.ModelName", false, "xSAConfiguration.Instance.ModelName is set when xSAConfiguration.Instance.CurrentFamilyConfig is null.");
                    return;
                }
                pFamilyConfiguration.ModelName = value;
            }
        }
        
        public string ModelNumber
        {
            get
            {
                return this.CurrentFamilyConfig.ModelNumber;
            }
            
            internal set
            {
                var pFamilyConfiguration = Instance.CurrentFamilyConfig as FamilyConfiguration;
                if (pFamilyConfiguration == null)
                {
                    RegAndConfigHelper.PostDebugWarning("xSAConfiguration.Instance.ModelNumber", false, "xSAConfiguration.Instance.ModelNumber is set when xSAConfiguration.Instance.CurrentFamilyConfig is null.");
                    return;
                }
                pFamilyConfiguration.ModelNumber = value;
            }
        }
        
        /// <summary>
        /// The getter also refreshes the cached _physicsImplementation field, which other members
        /// such as ValidateDefaultConfig's error message read directly. Reading this property
        /// therefore keeps that cache in step with the current family.
        /// </summary>
        public PhysicsImplementationEnum PhysicsImplementation
        {
            get
            {
                _physicsImplementation = this.CurrentFamilyConfig.PhysicsImplementation;
                return _physicsImplementation;
            }
            
            internal set
            {
                var pFamilyConfiguration = CurrentFamilyConfig as FamilyConfiguration;
                if (pFamilyConfiguration == null)
                {
                    RegAndConfigHelper.PostDebugWarning("xSAConfiguration.Instance.PhysicsImplementation", false, "xSAConfiguration.Instance.PhysicsImplementation is set when xSAConfiguration.Instance.CurrentFamilyConfig is null.");
                    return;
                }
                pFamilyConfiguration.PhysicsImplementation = value;
                // Reads the value back from the family object so the cache holds what the family
                // setter actually stored, not the raw input.
                _physicsImplementation = pFamilyConfiguration.PhysicsImplementation;
            }
        }
        
        public string SerialNumber
        {
            get
            {
                return this.CurrentFamilyConfig.SerialNumber;
            }
            
            internal set
            {
                var pFamilyConfiguration = Instance.CurrentFamilyConfig as FamilyConfiguration;
                if (pFamilyConfiguration == null)
                {
                    RegAndConfigHelper.PostDebugWarning("xSAConfiguration.Instance.SerialNumber", false, "xSAConfiguration.Instance.SerialNumber is set when xSAConfiguration.Instance.CurrentFamilyConfig is null.");
                    return;
                }
                pFamilyConfiguration.SerialNumber = value;
            }
        }
        
        public bool UsesSerialNumber
        {
            get
            {
                return this.CurrentFamilyConfig.UsesSerialNumber;
            }
            
            internal set
            {
                var pFamilyConfiguration = Instance.CurrentFamilyConfig as FamilyConfiguration;
                if (pFamilyConfiguration == null)
                {
                    RegAndConfigHelper.PostDebugWarning("xSAConfiguration.Instance.UsesSerialNumber", false, "xSAConfiguration.Instance.UsesSerialNumber is set when xSAConfiguration.Instance.CurrentFamilyConfig is null.");
                    return;
                }
                pFamilyConfiguration.UsesSerialNumber = value;
            }
        }
        
        public string DefaultConfigName
        {
            get
            {
                return _defaultConfigName;
            }
        }
        
        /// <summary>
        /// Indexes _familyConfigs with CurrentFamilyConfigName, whose getter may first run
        /// SetupCurrentFamilyProcessConfig. If the resulting family has no entry, the
        /// SortedDictionary indexer throws KeyNotFoundException. Locking again inside that getter
        /// is allowed because Monitor locks are re-entrant on the same thread.
        /// </summary>
        public IxSAFamilyConfiguration CurrentFamilyConfig
        {
            get
            {
                lock(_stateLock)
                {
                    return _familyConfigs[this.CurrentFamilyConfigName];
                }
            }
        }
        
        /// <summary>
        /// Reading this property can complete the lazy family/process selection.
        /// SetupCurrentFamilyProcessConfig is a no-op once _familyProcessConfigInitialized is set,
        /// and it sets that flag only in the mutable model/serial case. Until then, each read
        /// re-runs the selection with an empty name, which reassigns _currentProcess from
        /// _defaultConfigName.
        /// </summary>
        public ProductFamilyEnum CurrentFamilyConfigName
        {
            get
            {
                lock (_stateLock)
                {
                    this.SetupCurrentFamilyProcessConfig();
                    return _currentFamily;
                }
            }
            // Families without an entry are ignored. Otherwise the current process becomes the
            // first process name, in sorted key order, whose family matches, or the not-available
            // marker if none matches. Unlike SetCurrentFamilyConfig, this does not mark the
            // configuration dirty.
            set
            {
                if (_familyConfigs.ContainsKey(value))
                {
                    _currentFamily = value;
                    _currentProcess = XsaConfigConstants.NotAvailableConfig;
                    foreach (string key in _configs.Keys)
                    {
                        if (_configs[key].ProductFamily == value)
                        {
                            _currentProcess = key;
                            return;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns null rather than throwing for a family with no entry;
        /// GetPhysicsImplViaConfigName relies on that.
        /// </summary>
        public IxSAFamilyConfiguration GetFamilyConfiguration(ProductFamilyEnum familyName)
        {
            lock(_stateLock)
            {
                if (!_familyConfigs.ContainsKey(familyName))
                {
                    return null;
                }
                return _familyConfigs[familyName];
            }
        }
        
        /// <summary>
        /// Returns a snapshot array in the dictionary's sorted enum order, so callers can iterate
        /// without holding the lock.
        /// </summary>
        public ProductFamilyEnum[] GetFamilyConfigurationNames()
        {
            lock(_stateLock)
            {
                return _familyConfigs.Keys.ToArray();
            }
        }
        
        /// <summary>
        /// Falls back in stages. With no configs loaded, it returns a temporary single-instance
        /// configuration, or null when the default is the not-available marker. For the
        /// not-applicable marker, it returns the first config in sorted name order. For an empty or
        /// unknown name, it indexes the single-instance name, which throws KeyNotFoundException if
        /// that entry does not exist.
        /// </summary>
        public IxSAProcessConfiguration CurrentProcessConfig
        {
            get
            {
                lock(_stateLock)
                {
                    if (_configs.Count == 0)
                    {
                        RegAndConfigHelper.PostDebugWarning("xSAConfiguration.CurrentProcessConfig", false, "This method invoked before process configs loaded, using a temporary default one.");
                        if (_defaultConfigName != XsaConfigConstants.NotAvailableConfig)
                        {
                            // The temporary object is not added to _configs, so changes made to it
                            // are not kept or written.
                            return new ProcessConfiguration(XsaConfigConstants.SingleInstanceConfigName, string.Empty, _standaloneApp, this.ModelSerialNumberSource);
                        }
                        return null;
                    }
                    if (_currentProcess == XsaConfigConstants.NotApplicableConfig)
                    {
                        RegAndConfigHelper.PostDebugWarning("xSAConfiguration.CurrentProcessConfig", false, "This method should not be used when current config is N/A");
                        return _configs.Values.ToArray()[0];
                    }
                    if (string.IsNullOrEmpty(_currentProcess) || (!_configs.ContainsKey(_currentProcess)))
                    {
                        return _configs[XsaConfigConstants.SingleInstanceConfigName];
                    }
    
                    return _configs[_currentProcess];
                }
            }
        }
        
        public string CurrentProcessConfigName
        {
            get
            {
                lock(_stateLock)
                {
                    return _currentProcess;
                }
            }
            
            // Unknown names are ignored silently. Unlike SetCurrentProcessConfig, this neither
            // updates _currentFamily nor marks the configuration dirty.
            internal set
            {
                if (_configs.ContainsKey(value))
                {
                    _currentProcess = value;
                }
            }
        }
        
        /// <summary>
        /// Returns null for names not in the table; the lookup and the read happen under one lock
        /// hold.
        /// </summary>
        public IxSAProcessConfiguration GetConfiguration(string configName)
        {
            lock(_stateLock)
            {
                if (!_configs.ContainsKey(configName))
                {
                    return null;
                }
                return _configs[configName];
            }
        }
        
        /// <summary>
        /// Returns a snapshot of the names in sorted order.
        /// </summary>
        public string[] GetConfigurationNames()
        {
            lock(_stateLock)
            {
                return _configs.Keys.ToArray();
            }
        }
        
        public string[] GetEnabledConfigurationNames()
        {
            return GetEnabledConfigurationNames(null);
        }
        
        /// <summary>
        /// A configuration qualifies when it is enabled and its hardware status is anything but
        /// NotInstalled. When physicsImpl is given, its family must also exist and report that
        /// physics. Names come out in sorted name order. Example: with A enabled, installed and in
        /// a family using physics P, and B disabled, passing P gives [A], and passing any other
        /// value gives an empty array.
        /// </summary>
        public string[] GetEnabledConfigurationNames(PhysicsImplementationEnum? physicsImpl)
        {
            var enabledConfigs = new List<string>();
            lock(_stateLock)
            {
                foreach(ProcessConfiguration c in _configs.Values)
                {
                    if (c.Enabled)
                    {
                        if (c.HWStatus != HWStatusEnum.NotInstalled)
                        {
                            if (physicsImpl != null)
                            {
                                if (_familyConfigs.ContainsKey(c.ProductFamily) && (_familyConfigs[c.ProductFamily].PhysicsImplementation == physicsImpl))
                                {
                                    enabledConfigs.Add(c.ConfigurationName);
                                }
                            }
                            else
                            {
                                enabledConfigs.Add(c.ConfigurationName);
                            }
                        }
                    }
                }
            }
            return enabledConfigs.ToArray();
        }
        
        /// <summary>
        /// Non-displayable names give an empty string. That includes every name while
        /// multi-instance use is off, since the displayability check requires
        /// _allowMultipleInstance.
        /// </summary>
        public string GetProcessConfigDisplayName(string configName)
        {
            lock(_stateLock)
            {
                if (!this.IsProcessConfigDisplayable(configName))
                {
                    return string.Empty;
                }
                return _configs[configName].DisplayName;
            }
        }
        
        /// <summary>
        /// Returns null for unknown names instead of throwing, hence the nullable return type.
        /// </summary>
        public ProductFamilyEnum? GetProcessConfigFamilyName(string configName)
        {
            lock(_stateLock)
            {
                if (!_configs.ContainsKey(configName))
                {
                    return null;
                }
                return _configs[configName].ProductFamily;
            }
        }
        
        public IxSAConfigSettings Settings
        {
            get
            {
                return _settings;
            }
        }
        
        /// <summary>
        /// Requires at least one process configuration and a default name other than the
        /// not-available marker. A family that uses the marker therefore never reports a valid
        /// configuration.
        /// </summary>
        public bool ValidConfigurationExists 
        {
            get
            {
                return _configs.Count > 0 && _defaultConfigName != XsaConfigConstants.NotAvailableConfig;
            }
        }
        
        /// <summary>
        /// Resolves in two steps, config name to family and family to physics; either missing link
        /// gives null.
        /// </summary>
        public PhysicsImplementationEnum? GetPhysicsImplViaConfigName(string configName)
        {
            IxSAProcessConfiguration procConfig = this.GetConfiguration(configName);
            if (procConfig == null)
            {
                return null;
            }
            IxSAFamilyConfiguration familyConfig = this.GetFamilyConfiguration(procConfig.ProductFamily);
            if (familyConfig == null)
            {
                return null;
            }
            return familyConfig.PhysicsImplementation;
        }
        
        #endregion
        
        #region IxSAConfiguration methods
        
        /// <summary>
        /// The name is sanitised by ValidateConfigName before the duplicate check, so 'my config'
        /// and 'my_config' collide. The family defaults to the current family. Failures from the
        /// core overload are logged and reported as false rather than thrown.
        /// </summary>
        internal bool AddConfig(string configName, ProductFamilyEnum? prodFamily = null)
        {
            if (string.IsNullOrEmpty(configName))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, false, "Cannot add a configuration with a null or empty Configuration Name");
                return false;
            }
            configName = ValidateConfigName(configName);
            if (_configs.ContainsKey(configName))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, false, string.Format("Process configuration {0} already exists, ignoring add", configName));
                return false;
            }

            if (prodFamily == null)
            {
                prodFamily = _currentFamily;
            }
            
            // The display name passed is the sanitised name itself, so IsProcessConfigDisplayable
            // accepts it when other conditions hold.
            var proc = new ProcessConfiguration(configName, configName, _standaloneApp, _modelSerialNumSource, prodFamily);
            try
            {
                AddConfig(proc);
            }
            catch (Exception e)
            {
                RegAndConfigHelper.PostDebugException(GetType().Name, false, "Failed to add new configuration " + configName, e);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Validates the model number against ProductNames and the serial number with warnings
        /// enabled. It then rejects a model/serial pair that any existing configuration already
        /// uses, and builds a configuration from an enabled host ID whose model name is looked up
        /// from the model number.
        /// </summary>
        internal bool AddConfig(string modelNumber, string serialNumber)
        {
            if (!ProductNames.IsValidModelNumber(modelNumber))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, false, "Cannot add a configuration with an invalid model number");
                return false;
            }
            if (!this.ValidSerialNumber(serialNumber, false))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, false, "Cannot add a configuration with an invalid serial number");
                return false;
            }
            
            foreach(ProcessConfiguration c in _configs.Values)
            {
                if ((c.HostIdModel == modelNumber) && (c.HostIdSerialNumber == serialNumber))
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name, false, string.Format("Process configuration Model Number {0} -- Serial Number {1} already exists, ignoring add", modelNumber, serialNumber));
                    return false;
                }
            }
            
            var hostId = new XsaHostId(true, modelNumber, serialNumber, ProductNames.GetModelNameFromModelNumber(modelNumber, RegAndConfigHelper.OnProductNameValueAccessError));
            var proc = new ProcessConfiguration(hostId, _standaloneApp, _modelSerialNumSource);
            try
            {
                AddConfig(proc);
            }
            catch (Exception e)
            {
                RegAndConfigHelper.PostDebugException(GetType().Name, false, string.Format("Failed to add new configuration: Model Number {0} -- Serial Number {1}", modelNumber, serialNumber), e);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Throws on a null config or a duplicate name; these checks run before the lock is taken.
        /// It registers the config and ensures its family has at least a default entry. For
        /// installed hardware it records the chassis/slot key so GetPortsFromTable indices include
        /// it. When no real default exists yet, it makes this config both default and current.
        /// </summary>
        internal void AddConfig(ProcessConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            if (_configs.ContainsKey(config.ConfigurationName))
            {
                throw new ArgumentException(string.Format("A configuration with the name '{0}' already exists", config.ConfigurationName));
            }
            lock(_stateLock)
            {
                _configs.Add(config.ConfigurationName, config);
                if (!_familyConfigs.ContainsKey(config.ProductFamily))
                {
                    this.CreateDefaultFamilyConfig(config.ProductFamily);
                }
                if (config.HWStatus != HWStatusEnum.NotInstalled)
                {
                    // The key is chassis * 100 + slot; for example, chassis 2 slot 5 gives 205.
                    int key = this.GetPortsTableKey(config.ChassisNumber, config.SlotNumber);
                    if (!_portTableKeys.Keys.Contains(key))
                    {
                        _portTableKeys.Add(key, key);
                    }
                }
                _isDirty = true;
                RegAndConfigHelper.ReportDebugStatus(GetType().Name, string.Format("Added process configuration {0}: '{1}'", config.ConfigurationName, config.DisplayName));
                // Going through the DefaultConfiguration setter, rather than the field, also
                // enables the config via CheckDefaultConfigEnabled.
                if (string.IsNullOrEmpty(_defaultConfigName) || (XsaConfigConstants.NotAvailableConfig == _defaultConfigName))
                {
                    this.DefaultConfiguration = config.ConfigurationName;
                    _currentProcess = config.ConfigurationName;
                }
            }
        }
        
        /// <summary>
        /// After a removal, the current and default names are repointed to the first remaining name
        /// in sorted order, or to the not-available marker when none remain. The chassis/slot key
        /// registered by AddConfig is kept, so port-table indices of other slots do not shift.
        /// </summary>
        internal bool RemoveConfig(string configName)
        {
            if (string.IsNullOrEmpty(configName))
            {
                return false;
            }
            lock(_stateLock)
            {
                if (_configs.ContainsKey(configName))
                {
                    string displayName = _configs[configName].DisplayName;
                    bool result = _configs.Remove(configName);
                    if (result)
                    {
                        _isDirty = true;
                        if (_currentProcess == configName)
                        {
                            if (_configs.Count == 0)
                            {
                                _currentProcess = XsaConfigConstants.NotAvailableConfig;
                            }
                            else
                            {
                                _currentProcess = _configs.Values.ToArray()[0].ConfigurationName;
                            }
                        }
                        if (_defaultConfigName == configName)
                        {
                            if (_configs.Count == 0)
                            {
                                _defaultConfigName = XsaConfigConstants.NotAvailableConfig;
                            }
                            else
                            {
                                _defaultConfigName = _configs.Values.ToArray()[0].ConfigurationName;
                            }
                        }
                        RegAndConfigHelper.ReportDebugStatus(GetType().Name, string.Format("Removed process configuration {0}: '{1}'", configName, displayName));
                    }
                    return result;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Switching process also switches the current family to that config's family, creates a
        /// default family entry if one is missing, and refreshes the cached physics value, keeping
        /// the three consistent. Unknown names leave everything unchanged and post a warning.
        /// </summary>
        internal void SetCurrentProcessConfig(string configName)
        {
            lock(_stateLock)
            {
                if (_configs.ContainsKey(configName))
                {
                    if (_currentProcess != configName)
                    {
                        _isDirty = true;
                    }
                    _currentProcess = configName;
                    _currentFamily = _configs[_currentProcess].ProductFamily;
                    if (!_familyConfigs.ContainsKey(_currentFamily))
                    {
                        this.CreateDefaultFamilyConfig(_currentFamily);
                    }
                    _physicsImplementation = _familyConfigs[_currentFamily].PhysicsImplementation;
                    return;
                }
                RegAndConfigHelper.PostDebugWarning(GetType().Name + ".SetCurrentProcessConfig()", false, string.Format("Could not find configuration '{0}', leaving current process as '{1}'", configName, _currentProcess));
            }
        }
        
        /// <summary>
        /// True for handheld units, or when secure storage is initialized and holds model 'PCSERNO'
        /// (case-insensitive). Many branches use this to decide whether model and serial may come
        /// from configuration files or are pinned to secure storage.
        /// </summary>
        internal bool IsMutableModelSerialNumber
        {
            get
            {
                return _isHandheld || (_initializedSecureStorage && _ssHostId.ModelNumber.Equals("PCSERNO", StringComparison.InvariantCultureIgnoreCase));
            }
        }
        
        /// <summary>
        /// Each check guards the next: with no configs, a marker name or an empty name, the
        /// dictionary lookup is not attempted.
        /// </summary>
        internal bool CurrentProcessValid
        {
            get
            {
                if (_configs.Count == 0)
                {
                    return false;
                }
                if (_currentProcess == XsaConfigConstants.NotApplicableConfig)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(_currentProcess))
                {
                    return false;
                }
                if (!_configs.ContainsKey(_currentProcess))
                {
                    return false;
                }
                return true;
            }
        }
        
        /// <summary>
        /// Only existing names are accepted, and accepting one also enables that config. The
        /// not-available marker is accepted only while no configs exist. Any other value is ignored
        /// without a warning.
        /// </summary>
        internal string DefaultConfiguration
        {
            get
            {
                return _defaultConfigName;
            }
            
            set
            {
                if ((!string.IsNullOrEmpty(value)) && _configs.ContainsKey(value))
                {
                    if (_defaultConfigName != value)
                    {
                        _isDirty = true;
                    }
                    _defaultConfigName = value;
                    this.CheckDefaultConfigEnabled();
                }
                if ((XsaConfigConstants.NotAvailableConfig == value) && (_configs.Count == 0))
                {
                    _defaultConfigName = value;
                }
            }
        }
        
        /// <summary>
        /// Keeps the rule that the default configuration is enabled. If the Enabled setter throws,
        /// the failure is logged and the default stays disabled.
        /// </summary>
        private void CheckDefaultConfigEnabled()
        {
            if ((!string.IsNullOrEmpty(_defaultConfigName)) && _configs.ContainsKey(_defaultConfigName))
            {
                ProcessConfiguration c = _configs[_defaultConfigName];
                if (!c.Enabled)
                {
                    try
                    {
                        c.Enabled = true;
                        RegAndConfigHelper.ReportDebugStatus(this.GetType().Name + "DefaultConfiguration", string.Format("Setting '{0}' as the default configuration also enables it", _defaultConfigName));
                    }
                    catch (Exception e)
                    {
                        RegAndConfigHelper.PostDebugException(this.GetType().Name + "DefaultConfiguration", false, string.Format("Setting '{0}' as the default configuration also enables it", _defaultConfigName), e, false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Mirrors the name-based AddConfig: a duplicate family gives false with a warning, and
        /// construction or add failures are logged and reported as false.
        /// </summary>
        internal bool AddFamilyConfig(ProductFamilyEnum familyName)
        {
            if (_familyConfigs.ContainsKey(familyName))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, false, string.Format("Family configuration {0} already exists, ignoring add", familyName.ToString()));
                return false;
            }
            
            var fam = new FamilyConfiguration(familyName, _standaloneApp);
            try
            {
                AddFamilyConfig(fam);
            }
            catch (Exception e)
            {
                RegAndConfigHelper.PostDebugException(GetType().Name, false, "Failed to add new configuration " + familyName, e);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Throws on null or duplicate families. After adding, it scans the process configs. If
        /// every one's host-ID model maps to this family, or there are none, the new family becomes
        /// both default and current. Any config whose model maps to a different family leaves both
        /// unchanged. Example: adding a family to an empty table makes it default and current.
        /// </summary>
        internal void AddFamilyConfig(FamilyConfiguration familyConfig)
        {
            if (familyConfig == null)
            {
                throw new ArgumentNullException("config");
            }
            if (_familyConfigs.ContainsKey(familyConfig.ProductFamily))
            {
                throw new ArgumentException(string.Format("A configuration with the name '{0}' already exists", familyConfig.ProductFamily.ToString()));
            }
            lock(_stateLock)
            {
                _familyConfigs.Add(familyConfig.ProductFamily, familyConfig);
                _isDirty = true;
                RegAndConfigHelper.ReportDebugStatus(GetType().Name, string.Format("Added family configuration: '{0}'", familyConfig.ProductFamily.ToString()));
                bool foundExisting = false;
                foreach (ProcessConfiguration c in _configs.Values)
                {
                    if (familyConfig.ProductFamily != ProductNames.GetProductFamilyFromModelNumber(c.HostIdModel, RegAndConfigHelper.OnProductNameValueAccessError))
                    {
                        foundExisting = true;
                        break;
                    }
                }
                if (!foundExisting)
                {
                    this.DefaultFamilyConfiguration = familyConfig.ProductFamily;
                    _currentFamily = familyConfig.ProductFamily;
                }
            }
        }
        
        /// <summary>
        /// Refuses to remove a family while any process configuration still uses it. After a
        /// removal, the current and default families move to the first remaining key in enum order,
        /// or to Undefined when the table is empty.
        /// </summary>
        internal bool RemoveFamilyConfig(ProductFamilyEnum familyName)
        {
            lock(_stateLock)
            {
                if (_familyConfigs.ContainsKey(familyName))
                {
                    // If a process configuration has been defined with this product family, refuse
                    // to remove this configuration - the process config must be removed first.
                    foreach (ProcessConfiguration c in _configs.Values)
                    {
                        if (c.ProductFamily == familyName)
                        {
                            RegAndConfigHelper.ReportDebugStatus(GetType().Name, string.Format("This family configuration '{0}' is still been used by process configuration '{1}'. You need delete the process configuration firstly. ", familyName, c.ConfigurationName));
                            return false;
                        }
                    }
                    var result = _familyConfigs.Remove(familyName);
                    if (result)
                    {
                        _isDirty = true;
                        if (_currentFamily == familyName)
                        {
                            if (_familyConfigs.Count == 0)
                            {
                                _currentFamily =ProductFamilyEnum.Undefined;
                            }
                            else
                            {
                                _currentFamily = _familyConfigs.Values.ToArray()[0].ProductFamily;
                            }
                        }
                        if (_defaultFamilyName == familyName)
                        {
                            if (_familyConfigs.Count == 0)
                            {
                                _defaultFamilyName = ProductFamilyEnum.Undefined;
                            }
                            else
                            {
                                _defaultFamilyName = _familyConfigs.Values.ToArray()[0].ProductFamily;
                            }
                        }
                        RegAndConfigHelper.ReportDebugStatus(GetType().Name, string.Format("Removed family configuration: '{0}'", familyName));
                    }
                    return result;
                }
                RegAndConfigHelper.ReportDebugStatus(GetType().Name, string.Format("This family configuration doesn't exist: '{0}'", familyName));
            }
            
            return false;
        }
        
        /// <summary>
        /// Changes only the current family; _currentProcess may still name a config of another
        /// family. An unknown family posts a warning and leaves the state unchanged.
        /// </summary>
        internal void SetCurrentFamilyConfig(ProductFamilyEnum familyName)
        {
            lock(_stateLock)
            {
                if (_familyConfigs.ContainsKey(familyName))
                {
                    if (_currentFamily != familyName)
                    {
                        _isDirty = true;
                    }
                    _currentFamily = familyName;
                    return;
                }
                RegAndConfigHelper.PostDebugWarning(GetType().Name + ".SetCurrentFamilyConfig()", false, string.Format("Could not find configuration '{0}', leaving current family as '{1}'", familyName, _currentFamily));
            }
        }
        
        /// <summary>
        /// True only when at least one family exists and the current family is among them.
        /// </summary>
        private bool CurrentFamilyValid
        {
            get
            {
                if (_familyConfigs.Count == 0)
                {
                    return false;
                }
                if (!_familyConfigs.ContainsKey(_currentFamily))
                {
                    return false;
                }
                return true;
            }
        }
        
        /// <summary>
        /// Existing families are accepted with dirty tracking. While the family table is empty, any
        /// value is stored unchecked and without marking dirty. A missing family with a non-empty
        /// table is ignored.
        /// </summary>
        internal ProductFamilyEnum DefaultFamilyConfiguration
        {
            get
            {
                return _defaultFamilyName;
            }
            
            set
            {
                if (_familyConfigs.ContainsKey(value))
                {
                    if (_defaultFamilyName != value)
                    {
                        _isDirty = true;
                    }
                    _defaultFamilyName = value;
                }
                if (_familyConfigs.Count == 0)
                {
                    _defaultFamilyName = value;
                }
            }
        }
        
        /// <summary>
        /// Normalises the name. Null becomes the default instrument file name. A name lacking the
        /// instrument extension has a trailing XML extension stripped before the instrument
        /// extension is appended: with instrument extension E and XML extension X, 'FooX' and 'Foo'
        /// both become 'FooE'. A name equal to the current one, ignoring case, is a no-op.
        /// </summary>
        internal string InstrumentFilename
        {
            get
            {
                return _instrumentFilename;
            }
            
            set
            {
                if(value==null) 
                {
                    value = XsaConfigConstants.DefaultInstrumentFilename;
                }
                else if (!value.EndsWith(XsaConfigConstants.InstrumentFileExt, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (value.EndsWith(XsaConfigConstants.XmlExt, StringComparison.InvariantCultureIgnoreCase))
                    {
                        value = value.Substring(0, value.Length - XsaConfigConstants.XmlExt.Length);
                    }
                    value += XsaConfigConstants.InstrumentFileExt;
                }
                if(value.Equals(_instrumentFilename, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }

                _instrumentFilename = value;
                // An existing FileMap is rebuilt for the new path; while the map is still null it
                // stays lazy, and FileMapping builds it on first use.
                if (_fileMap != null)
                {
                    _fileMap = new FileMap(GetConfigFilename(false));
                }
            }
        }
        
        /// <summary>
        /// Built on first access from the non-read config file name; ReadConfigFile and
        /// WriteConfigFile also assign the field directly.
        /// </summary>
        internal FileMap FileMapping
        {
            get
            {
                if (_fileMap == null)
                {
                    _fileMap = new FileMap(GetConfigFilename(false));
                }
                return _fileMap;
            }
        }
    
        /// <summary>
        /// Socket and telnet replacements step upward in increments of 100, physics-server ones in
        /// increments of 1. The overloads without collisionInfo discard it.
        /// </summary>
        internal static int ValidSocketPort(int value, ProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            return ValidPort(ProcessConfiguration.PortNumberEnum.Socket, value, curConfig, silent, 100, out collisionInfo);
        }
        
        internal static int ValidSocketPort(int value, ProcessConfiguration curConfig, bool silent = false)
        {
            CollisionInfo collisionInfo;
            return ValidPort(ProcessConfiguration.PortNumberEnum.Socket, value, curConfig, silent, 100, out collisionInfo);
        }
        
        internal static int ValidTelnetPort(int value, ProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            return ValidPort(ProcessConfiguration.PortNumberEnum.Telnet, value, curConfig, silent, 100, out collisionInfo);
        }
        
        internal static int ValidTelnetPort(int value, ProcessConfiguration curConfig, bool silent = false)
        {
            CollisionInfo collisionInfo;
            return ValidPort(ProcessConfiguration.PortNumberEnum.Telnet, value, curConfig, silent, 100, out collisionInfo);
        }
        
        internal static int ValidPhysicsServerPort(int value, ProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            return ValidPort(ProcessConfiguration.PortNumberEnum.PhysicsServer, value, curConfig, silent, 1, out collisionInfo);
        }
        
        internal static int ValidPhysicsServerPort(int value, ProcessConfiguration curConfig, bool silent = false)
        {
            CollisionInfo collisionInfo;
            return ValidPort(ProcessConfiguration.PortNumberEnum.PhysicsServer, value, curConfig, silent, 1, out collisionInfo);
        }
        
        /// <summary>
        /// Replaces each illegal character with '_' and then collapses runs of underscores.
        /// Example: 'a b/c' gives 'a_b_c', and 'x - y' gives 'x___y' and then 'x_y'.
        /// </summary>
        internal static string ValidateConfigName(string proposedName)
        {
            var validName = proposedName;
            foreach(var c in IllegalConfigNameCharacters) 
            {
                validName = validName.Replace(c, '_');
            }

            // A loop is needed because one Replace pass leaves a pair behind from odd-length runs:
            // '___' becomes '__' after the first pass.
            while(validName.Contains("__"))
            {
                validName = validName.Replace("__", "_");
            }
            return validName;
        }
    
        /// <summary>
        /// Returns the value if free, otherwise a replacement. -1 passes through unchanged, and
        /// with no singleton any value is accepted. It builds a map from port to first claimant,
        /// using the explicit telnet, socket and physics ports of every configuration that counts,
        /// then adds the host's active ports as external entries. A value counts as free when
        /// unclaimed, or when curConfig itself claims it for the same use.
        /// </summary>
        private static int ValidPort(ProcessConfiguration.PortNumberEnum port, int value, ProcessConfiguration curConfig, bool silent, int increment, out CollisionInfo collisionInfo)
        {
            collisionInfo = new CollisionInfo();
            if (value == -1)
            {
                return -1;
            }
            if (_theInstance == null)
            {
                return value;
            }
            bool valueCollides = false;
            int highestAllocation = 0;
            var allocations = new Dictionary<int, PortAllocationEntry>();
            foreach (ProcessConfiguration config in _theInstance._configs.Values)
            {
                ProductFamilyEnum family = config.ProductFamily;
                // A configuration counts unless its family takes identity from Config and it is
                // disabled; configs of such families are invisible until enabled.
                if ((!_theInstance.FamilyConfigs.ContainsKey(family)) || (_theInstance.FamilyConfigs[family].ModelSerialNumberSource != xSAModelSerNumSource.Config) || config.Enabled)
                {
                    // highestAllocation tracks only the largest value GetPort reports for the
                    // requested kind among counted configs, so the search below starts above that
                    // kind's current range.
                    if (config.GetPort(port) > highestAllocation)
                    {
                        highestAllocation = config.GetPort(port);
                    }
                    // AddPortAllocation keeps the first claimant, so when two configs share a
                    // port, the one earlier in sorted name order is the recorded owner.
                    AddPortAllocation(allocations, config.ConfigurationName, config.ExplicitTelnetPort, ProcessConfiguration.PortNumberEnum.Telnet);
                    AddPortAllocation(allocations, config.ConfigurationName, config.ExplicitSocketPort, ProcessConfiguration.PortNumberEnum.Socket);
                    AddPortAllocation(allocations, config.ConfigurationName, config.ExplicitPhysicsServerPort, ProcessConfiguration.PortNumberEnum.PhysicsServer);
                }
            }
            // External ports are added only where no configuration already claims them, so a
            // config's own listening port stays attributed to that config.
            foreach (int occupiedPort in XsaConfiguration.GetExternalOccupiedPorts())
            {
                if (!allocations.ContainsKey(occupiedPort))
                {
                    allocations.Add(occupiedPort, new PortAllocationEntry(occupiedPort));
                }
            }
            if (allocations.ContainsKey(value))
            {
                PortAllocationEntry entry = allocations[value];
                // A match on curConfig's own name and use means the value is its current one;
                // changing a config to its own port is not a collision.
                if (entry.IsXsaPort && (entry.ProcConfigName == curConfig.ConfigurationName) && (entry.PortUse == port))
                {
                    valueCollides = false;
                }
                else
                {
                    valueCollides = true;
                    collisionInfo = new CollisionInfo(entry.ProcConfigName, ProcessConfiguration.PortNumberEnumToString(entry.PortUse));
                    if ((!silent) && RegAndConfigHelper.DebugSwitch.TraceWarning)
                    {
                        RegAndConfigHelper.PostDebugWarning(typeof(XsaConfiguration).Name, false, string.Format("Cannot set port={0}; it collides with {1}.", value, entry.ToString()));
                    }
                }
            }

            if (!valueCollides)
            {
                return value;
            }
            // The config is treated as hidden when its family takes identity from Config and it is
            // disabled, so it was excluded from the map above.
            bool hiddenProprietaryConfigSN = false;
            ProductFamilyEnum proprietaryConfigFamily = curConfig.ProductFamily;
            if ((_theInstance.FamilyConfigs.ContainsKey(proprietaryConfigFamily)) && (_theInstance.FamilyConfigs[proprietaryConfigFamily].ModelSerialNumberSource == xSAModelSerNumSource.Config) && (!curConfig.Enabled))
            {
                hiddenProprietaryConfigSN = true;
            }
            if ((curConfig == null) || (!_theInstance._configs.ContainsKey(curConfig.ConfigurationName)))
            {
                // Either we're called from a plugin (silently when adding a new config) or
                //  from force shutdown; in either case, the curConfig is not yet added to the instrument,
                //  and thus will not be identified as a collision in the above foreach loop.
                hiddenProprietaryConfigSN = true;
            }

            /* If we have hidden proprietary configuration serial number, just
             * use no values of the port number and the highest instrument number
             * can be assigned.
             */
            if (hiddenProprietaryConfigSN && (highestAllocation == 0))
            {
                if (curConfig == null)
                {
                    // This should never happen, since curConfig.ProductFamily referenced above would
                    // have NPE'd if curConfig were null
                    return -1;
                }
                else
                {
                    return curConfig.GetPort(port);
                }
            }
            // Searches upward from the highest counted value in steps of increment until a free
            // number is found. Example: highest 2000, increment 100, with 2100 already taken and
            // 2200 free: 2100 is skipped and 2200 is returned.
            if (hiddenProprietaryConfigSN)
            {
                while (allocations.ContainsKey(highestAllocation + increment))
                {
                    highestAllocation += increment;
                }
                return highestAllocation + increment;
            }
            else
            {
                // A visible, registered config's collision is not resolved automatically: its
                // current port is returned, so the caller sees a value other than the one
                // proposed.
                return curConfig.GetPort(port);
            }
        }
        
        private static void AddPortAllocation(Dictionary<int, PortAllocationEntry> portAllocations, string configName, int port, ProcessConfiguration.PortNumberEnum portUsage)
        {
            if (!portAllocations.ContainsKey(port))
            {
                portAllocations.Add(port, new PortAllocationEntry(port, configName, portUsage));
            }
        }
        
        /// <summary>
        /// Collects the local ports of TCP listeners, UDP listeners and active TCP connections into
        /// a sorted set, which merges duplicates. Any failure is logged and the ports gathered so
        /// far are returned, possibly none.
        /// </summary>
        public static int[] GetExternalOccupiedPorts()
        {
            var occupiedPorts = new SortedSet<int>();
            try
            {
                var globalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] tcpStack = globalProperties.GetActiveTcpListeners();
                IPEndPoint[] udpStack = globalProperties.GetActiveUdpListeners();
                var tcpConnections = globalProperties.GetActiveTcpConnections();
                foreach (IPEndPoint endPoint in tcpStack)
                {
                    occupiedPorts.Add(endPoint.Port);
                }
                foreach (IPEndPoint endPoint in udpStack)
                {
                    occupiedPorts.Add(endPoint.Port);
                }
                foreach (var connectionInfo in tcpConnections)
                {
                    occupiedPorts.Add(connectionInfo.LocalEndPoint.Port);
                }
            }
            catch(Exception e)
            {
                RegAndConfigHelper.PostDebugWarning("GetExternalOccupiedPorts", true, string.Format(e.ToString()));
            }
            return occupiedPorts.ToArray();
        }
        
        internal static int ValidHiSlipDev(int value, ProcessConfiguration curConfig, bool silent = false)
        {
            CollisionInfo collisionInfo;
            return ValidHiSlipDev(value, curConfig, out collisionInfo, silent);
        }
        
        /// <summary>
        /// Works like ValidPort for HiSLIP device numbers, without the external-port step.
        /// curConfig is skipped by reference identity, and among counted configs the last match in
        /// name order is reported as the collision. A free value passes. On collision a hidden or
        /// unregistered config gets the highest counted number plus one; a registered visible
        /// config keeps its current number. Example: counted numbers 0, 1 and 3, proposed 1 for a
        /// hidden config, gives 4.
        /// </summary>
        internal static int ValidHiSlipDev(int value, ProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            collisionInfo = new CollisionInfo();
            if (_theInstance == null)
            {
                return value;
            }
            bool hiddenProprietaryConfigSN = false;
            ProductFamilyEnum proprietaryConfigFamily = curConfig.ProductFamily;
            if ((_theInstance.FamilyConfigs.ContainsKey(proprietaryConfigFamily)) && (_theInstance.FamilyConfigs[proprietaryConfigFamily].ModelSerialNumberSource == xSAModelSerNumSource.Config) && (!curConfig.Enabled))
            {
                hiddenProprietaryConfigSN = true;
            }
            if ((curConfig == null) || (!_theInstance._configs.ContainsKey(curConfig.ConfigurationName)))
            {
                // Either we're called from a plugin (silently when adding a new config) or
                //  from force shutdown; in either case, the curConfig is not yet added to the instrument,
                //  and thus will not be identified as a collision in the foreach loop below.
                hiddenProprietaryConfigSN = true;
            }
            ProcessConfiguration collidingConfig = null;
            int highestAllocation = -1;
            foreach (ProcessConfiguration config in _theInstance._configs.Values)
            {
                // Comparison is by reference, so a distinct object carrying the same name as a
                // stored config is not skipped.
                if (config == curConfig)
                {
                    continue;
                }
                if ((!_theInstance.FamilyConfigs.ContainsKey(config.ProductFamily)) || (_theInstance.FamilyConfigs[config.ProductFamily].ModelSerialNumberSource != xSAModelSerNumSource.Config) || config.Enabled)
                {
                    if (config.ExplicitHiSLIPDeviceNumber == value)
                    {
                        collidingConfig = config;
                    }
                    if (config.ExplicitHiSLIPDeviceNumber > highestAllocation)
                    {
                        highestAllocation = config.ExplicitHiSLIPDeviceNumber;
                    }
                }
            }

            if (collidingConfig == null)
            {
                return value;
            }
            collisionInfo = new CollisionInfo(collidingConfig.ConfigurationName, "HiSLIP device number");
            if ((!silent) && RegAndConfigHelper.DebugSwitch.TraceWarning)
            {
                RegAndConfigHelper.PostDebugWarning(typeof(XsaConfiguration).Name, false, string.Format("Cannot set {0}={1}; it collides with {2}'s value.", "HiSLIP device number", value, collidingConfig.ConfigurationName));
            }
            if (!hiddenProprietaryConfigSN)
            {
                return curConfig.ExplicitHiSLIPDeviceNumber;
            }
            return highestAllocation + 1;
        }
    
        /// <summary>
        /// Two literal serial numbers are treated as virtual instruments; a null value reaches the
        /// default case and gives false.
        /// </summary>
        internal bool IsVirtualInstrumentSerialNumber(string value)
        {
            switch(value)
            {
                case "0":
                    return true;
            
                case "AA00000000":
                    return true;
    
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Checks in order: virtual serials pass, then the length must be exactly 10, then the
        /// not-applicable serial passes, then 'MFG' (any case) must be followed by seven digits,
        /// else a two-letter code from ValidCountryCodes followed by eight digits. Example:
        /// 'US12345678' passes, 'us12345678' fails because the dictionary compares
        /// case-sensitively, and 'XX12345678' fails on the code.
        /// </summary>
        internal bool ValidSerialNumber(string value, bool silent = false)
        {
            if (IsVirtualInstrumentSerialNumber(value))
            {
                return true;
            }
            // The empty check comes after the virtual check, which already returned false for
            // null, so null values are reported here as empty.
            if (string.IsNullOrEmpty(value))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, silent, "Serial Number cannot be empty", this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.InvalidFormat));
                return false;
            }
            if (value.Length != 10)
            {
                string msg = string.Format("Serial Number must be 10 characters (not {0})", value.Length);
                RegAndConfigHelper.PostDebugWarning(GetType().Name, silent, msg, this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.InvalidFormat));
                return false;
            }
            if (value == XsaConfigConstants.NotApplicableSerialNumber)
            {
                return true;
            }
            if (value.StartsWith("MFG", StringComparison.InvariantCultureIgnoreCase))
            {
                return CheckForAllDigits(value.Substring(3), silent);
            }

            string countryCode = value.Substring(0, 2);
            string serialNumber = value.Substring(2);
            
            if (!(ValidCountryCodes.ContainsKey(countryCode)))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, silent, string.Format("Serial Number has unknown country code {0}", countryCode), this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.InvalidFormat));
                return false;
            }

            return CheckForAllDigits(serialNumber, silent);
        }
        
        /// <summary>
        /// Instrument error codes reach the error queue only in service SCPI mode; otherwise
        /// warnings carry NoError.
        /// </summary>
        internal RegAndConfigHelper.PostInstErrorEnum GetInstErr(RegAndConfigHelper.PostInstErrorEnum value)
        {
            if (!_isServiceScpi)
            {
                return RegAndConfigHelper.PostInstErrorEnum.NoError;
            }
            return value;
        }
        
        /// <summary>
        /// An empty remainder passes. Char.IsDigit accepts any Unicode decimal digit, not only
        /// ASCII 0-9.
        /// </summary>
        private bool CheckForAllDigits(string remainder, bool silent)
        {
            for (int index = 0; index < remainder.Length; ++index)
            {
                if (!Char.IsDigit(remainder[index]))
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name, silent, "Serial Number must end in all digits", this.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.InvalidFormat));
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// True when the model number permits multiple instances or physics is simulated. The
        /// AllowMultiInstance setter and ParseSystemConfigAttributes treat false as a cap that
        /// configuration cannot lift.
        /// </summary>
        private bool GetMultiInstanceAllowedConstraint()
        {
            bool isConstrained = ProductNames.AllowsMultipleInstances(_modelSerNum.ModelNumber);
            return isConstrained || this.IsSimulatedPhysics;
        }
        
        /// <summary>
        /// Static, so it outlives any one instance; the registered Reset sets it back to false.
        /// </summary>
        internal static bool IsServiceScpi 
        {
            get
            {
                return _isServiceScpi; 
            }
            
            set
            {
                _isServiceScpi = value; 
            }
        }
        
        /// <summary>
        /// Writing this flag does not recompute reset values; InitializeResetValues reads it only
        /// when called.
        /// </summary>
        internal bool InitializedSecureStorage
        {
            get
            {
                return _initializedSecureStorage; 
            }
            
            set
            {
                _initializedSecureStorage = value; 
            }
        }
        
        /// <summary>
        /// Aggregates this object's flag with each process configuration's own flag; family
        /// configurations are not consulted.
        /// </summary>
        internal bool IsDirty 
        {
            get
            {
                if (_isDirty)
                {
                    return true;
                }
                foreach(ProcessConfiguration c in _configs.Values)
                {
                    if (c.IsDirty)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        
        /// <summary>
        /// Clears both levels so IsDirty reports false until the next change.
        /// </summary>
        internal void ClearDirty()
        {
            _isDirty = false;
            foreach(ProcessConfiguration c in _configs.Values)
            {
                c.ClearDirty();
            }
        }
        
        public override string ToString()
        {
            return this.ToString(false, false);
        }
        
        /// <summary>
        /// Produces 'Name: Model, Serial'. A HostID suffix is added when secure storage is not
        /// initialized, or when the reported identity differs from the stored one. Verbose adds
        /// mode flags and current selections, and includeProcessConfigs appends one indented line
        /// per configuration.
        /// </summary>
        public string ToString(bool verbose, bool includeProcessConfigs)
        {
            var result = new StringBuilder();
            result.AppendFormat("{0}: {1}, {2}", _modelSerNum.ModelName, _modelSerNum.ModelNumber, _modelSerNum.SerialNumber);
            if (!_initializedSecureStorage)
            {
                result.Append(",HostID=<not initialized>");
            }
            else if ((_modelSerNum.ModelNumber != _ssHostId.ModelNumber) || (_modelSerNum.SerialNumber != _ssHostId.SerialNumber))
            {
                result.AppendFormat(", HostID='{0},{1}'", _ssHostId.ModelNumber, _ssHostId.SerialNumber);
            }
            if (verbose)
            {
                result.AppendFormat(", standalone={0}", (_standaloneApp ? "Y" : "N"));
                result.AppendFormat(", multi={0}", (_allowMultipleInstance ? "Y" : "N"));
                result.AppendFormat(", currentFamily={0}", _currentFamily);
                result.AppendFormat(", currentProcess={0}", _currentProcess);
            }
            if (includeProcessConfigs)
            {
                foreach (var config in _configs.Values)
                {
                    result.AppendLine();
                    result.Append("    ");
                    result.Append(config.ToString(verbose, true));
                }
            }
            return result.ToString();
        }
        
        /// <summary>
        /// Hides every config while multi-instance use is off. Beyond that, it hides the
        /// not-applicable marker and the single-instance name, and any config with an empty name or
        /// empty display name.
        /// </summary>
        public bool IsProcessConfigDisplayable(IxSAProcessConfiguration config)
        {
            if (config == null)
            {
                return false;
            }
            if (!_allowMultipleInstance)
            {
                return false;
            }
            if (string.IsNullOrEmpty(config.ConfigurationName))
            {
                return false;
            }
            if (config.ConfigurationName == XsaConfigConstants.NotApplicableConfig)
            {
                return false;
            }
            if (config.ConfigurationName == XsaConfigConstants.SingleInstanceConfigName)
            {
                return false;
            }
            if (string.IsNullOrEmpty(config.DisplayName))
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Reads MimoConfig.xml from the config folder with comments ignored. It returns true only
        /// when the first MIMOModeFlag element's text is 'true' in any case. A missing file returns
        /// false, and a document without that element ends in the catch block and also returns
        /// false. The finally block marks the flag initialized on every path, including the early
        /// return.
        /// </summary>
        private bool GetMimoFlag()
        {
            var mimoParam = "MIMOModeFlag";

            try
            {
                string mimoFile = "MimoConfig.xml";
                string filepath = System.IO.Path.Combine(GetConfigFileFolder(), mimoFile);
                if (!System.IO.File.Exists(filepath))
                {
                    return false;
                }

                System.Xml.XmlDocument mimoDoc = new System.Xml.XmlDocument();
                System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
                settings.IgnoreComments = true;
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(filepath, settings))
                {
                    mimoDoc.Load(reader);
                }

                var nodeList = mimoDoc.GetElementsByTagName(mimoParam);
                if (nodeList != null && nodeList[0].InnerText.ToLower() == "true")
                {
                    _mimoFlagInitialized = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                RegAndConfigHelper.PostDebugException(GetType().Name, false, "Failed to get MIMO Flag!", ex, false);
            }
            finally
            {
                _mimoFlagInitialized = true;
            }
            return false;
        }
        
        /// <summary>
        /// Slots must stay below 100 for keys to be unique; for example, chassis 1 slot 2 gives
        /// 102, and keys sort by chassis first.
        /// </summary>
        private int GetPortsTableKey(int chassisNumber, int slotNumber)
        {
            return chassisNumber * 100 + slotNumber;
        }

        #endregion

        #region Helper properties

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers that change it bypass the lock and
        /// dirty tracking.
        /// </summary>
        public SortedDictionary<string, ProcessConfiguration> Configs
        {
            get
            {
                return _configs;
            }
        }

        public SortedDictionary<ProductFamilyEnum, FamilyConfiguration> FamilyConfigs
        {
            get
            {
                return _familyConfigs;
            }
        }

        /// <summary>
        /// Fallback identity for mutable model/serial cases. CreateDefaultConfig copies it, and
        /// ParseSystemConfigAttributes may overwrite it from the file.
        /// </summary>
        internal XsaHostId DefaultModularModSerNum
        {
            get { return _defaultModularModSerNum; }
        }

        #endregion
        
        #region Helper classes
        
        /// <summary>
        /// Records who claims a port. An entry built without a configuration name marks an external
        /// process, so IsXsaPort is false and PortUse stays Unknown.
        /// </summary>
        private class PortAllocationEntry
        {
            
            public bool IsXsaPort {
                private set;
                get;
            }
            
            
            public string ProcConfigName {
                private set;
                get;
            }
            
            
            public ProcessConfiguration.PortNumberEnum PortUse {
                private set;
                get;
            }
            
            
            public int PortNumber {
                private set;
                get;
            }
            
            public PortAllocationEntry(int portNumber, string procConfigName = null, ProcessConfiguration.PortNumberEnum portUse = ProcessConfiguration.PortNumberEnum.Unknown)
            {
                this.IsXsaPort = !string.IsNullOrEmpty(procConfigName);
                this.PortNumber = portNumber;
                this.PortUse = portUse;
                this.ProcConfigName = procConfigName;
            }
        
            /// <summary>
            /// Used in ValidPort's collision warning; external entries print the port with a
            /// generic label.
            /// </summary>
            public override  string ToString()
            {
                if (this.IsXsaPort)
                {
                    return string.Format("{0}: {1}[{2}]", PortNumber, ProcConfigName, ProcessConfiguration.PortNumberEnumToString(PortUse));
                }
                else
                {
                    return string.Format("{0}: unknow external process", PortNumber);
                }
            }
        }
    
        /// <summary>
        /// Derives default numbers from a slot index: the HiSLIP number equals the index, the
        /// physics-server port is 3574 plus the index, and the socket and telnet ports are their
        /// defaults plus index * 100. Example: index 2 gives HiSLIP 2, physics port 3576, and the
        /// socket default plus 200.
        /// </summary>
        private class Ports: IPorts
        {
            private int _index = -1;
            
            public int HiSLIPDeviceNumber { get; private set; }
            public int SocketPort { get; private set; }
            public int TelnetPort { get; private set; }
            public int PhysicsServerPort { get; private set; }
            public int Index 
            {
                get
                {
                    return _index;
                }
                
                set
                {
                    // Values are recomputed only when the index actually changes, matching what
                    // the constructor sets for the same index.
                    if(value != _index)
                    {
                        _index = value;
                        HiSLIPDeviceNumber = _index;
                        PhysicsServerPort = 3574 + _index;
                        SocketPort = XsaConfigConstants.DefaultSocketPort + _index * 100;
                        TelnetPort = XsaConfigConstants.DefaultTelnetPort + _index * 100;
                    }
                }
            }

            public Ports(int index)
            {
                this.HiSLIPDeviceNumber = index;
                this.PhysicsServerPort = 3574 + index;
                this.SocketPort = XsaConfigConstants.DefaultSocketPort + index * 100;
                this.TelnetPort = XsaConfigConstants.DefaultTelnetPort + index * 100;
                this._index = index;
            }
        }
        #endregion
    }
}

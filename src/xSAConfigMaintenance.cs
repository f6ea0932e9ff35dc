/*
 * Restricts a writable wrapper around the shared XsaConfiguration singleton to callers whose
 * assembly carries one specific public key and who present a valid authorization code. The static
 * constructor registers an auth key under "xSAInstConfig-inst". InitializeValidator adds a
 * validator under the same name before any code is generated or checked. GetChallengeCode and
 * GetMaintenanceInterface each check the calling assembly, and the second also validates the
 * caller's code before building a wrapper. Every wrapper captures the same singleton in Instance,
 * so changes made through any wrapper are seen everywhere. Helpers map process-configuration
 * interfaces back to ProcessConfiguration and write instrument ids to secure storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Keysight.SA.Ccl.ConfigFile;
using Keysight.SA.InstConfInterfaces;
using Keysight.SA.Ccl;

namespace Xsa.InstConfiguration
{
	/// <summary>
	/// Maintenance implementation of xSAConfigFile
	/// </summary>
	public class xSAConfigMaintenance : IxSAConfigMaintenance
	{

        #region Constants, Startup, and constructors

        
        /// <summary>
        /// Set once in the constructor to the process-wide singleton. The delegate members below
        /// read and write through it, so several wrappers never hold separate copies of the
        /// configuration.
        /// </summary>
        internal XsaConfiguration Instance { get; private set; }
      
        //StartUp mechanism to validate that we have a valid reference
        static xSAConfigMaintenance()
        {
            // If the challenge-code setup flag is already set when this type initializes, only a
            // debug status reports the wrong order. Key registration still goes ahead.
            if (MaintenanceSetup.ChallengeCodeInstSetupDone)
                RegAndConfigHelper.ReportDebugStatus(@"Interface Setup", @"Setup is out of order");

            // The name "xSAInstConfig-inst" here is the same string that InitializeValidator
            // registers a validator for and that GetMaintenanceInterface validates codes against.
            MaintenanceSetup.SetupAuthKey(@"xSAInstConfig-inst", MangledKeyConstants.Key9_IF, MangledKeyConstants.Key9_BR);

            // Records in MaintenanceSetup that this type's key setup has run, after the key is
            // registered.
            MaintenanceSetup.SetAuthInstDone();
        }

        /// <summary>
        /// Internal, so outside assemblies can get an instance only through
        /// GetMaintenanceInterface, after the key and code checks pass.
        /// </summary>
        internal xSAConfigMaintenance()
        {
            // grab the singleton instance which should be externally inaccessible
            Instance = XsaConfiguration.Instance;
        }

        /// <summary>
        /// Query to get the challenge code. The instrument believes that this assembly has 
        /// access to the internal interface, so it is supplying a code that is associated with that interface
        /// </summary>
        /// <returns>
        /// 0 if unable to provde it, meaning that we don't trust the caller
        /// else it is authentication code pegged to this interface and this assemlby
        /// </returns>
        [CLSCompliant(false)]
        [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand,
                          PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        public static UInt32 GetChallengeCode()
        {
            // Runs first so the "xSAInstConfig-inst" validator exists before a code is generated
            // for the caller.
            InitializeValidator();
            Assembly asm = null;
            try
            {
                // Returns the assembly containing the method that called GetChallengeCode. Its
                // public key decides whether any code is handed out.
                asm = Assembly.GetCallingAssembly();
                // IsAuthorizedAssembly catches its own exceptions, posts the reason and returns
                // false, so a rejected caller receives 0 here.
                if (!IsAuthorizedAssembly(asm))
                    return 0;
            }
            catch (Exception e)
            {
                // asm is still null only when GetCallingAssembly itself threw, and that selects
                // the first message.
                string additionalInfo = asm == null
                    ? "Could not get calling assembly, so failed to get challenge code" 
                    : string.Format("{0} does not have the required public key", asm.FullName);
                RegAndConfigHelper.PostDebugException(@"Failed to authenicate caller", false, 
                    additionalInfo, e, true, RegAndConfigHelper.PostInstErrorEnum.NoError);
                return 0;
            }

            // The code is generated from the caller's full assembly name. The authorization code
            // later passed to GetMaintenanceInterface is checked against that same name.
            return AuthenticationService.Instance.GenerateChallengeCode(
                asm.FullName);
        }


        /// <summary>
        /// Providse an access to the instrument configuration interface for callers 
        /// that know the authorization code. Not that the authorization code is based upon
        /// the calling assembly, so a valid testing code will NOT be valid in the maintenance 
        /// assembly for example.
        /// </summary>
        /// <param name="authCode"></param>
        /// <returns>if the authCode is invalid returns null, else a "full-power" interface</returns>
        [CLSCompliant(false)]
        [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand,
                          PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        public static IxSAConfigMaintenance GetMaintenanceInterface(UInt32 authCode)
        {

            // Makes sure the validator exists even when this is called before GetChallengeCode.
            InitializeValidator();

            Assembly asm = null;
            try
            {
                // Uses the same caller check as GetChallengeCode, so an assembly without the
                // required public key gets null before its code is looked at.
                asm = Assembly.GetCallingAssembly();
                if (!IsAuthorizedAssembly(asm))
                    return null;
            }
            catch (Exception e)
            {
                string additionalInfo = asm == null
                    ? "Could not get calling assembly, so authenication failed"
                    : string.Format("{0} does not have the required public key", asm.FullName);
                RegAndConfigHelper.PostDebugException(@"Failed to authenicate caller", false, additionalInfo, e, true, RegAndConfigHelper.PostInstErrorEnum.NoError);

                return null;
            }

            // Checks the code against the caller's full name under "xSAInstConfig-inst". A code
            // produced for another assembly name or another interface name is rejected here with a
            // debug error, and null is returned.
            if (!AuthenticationService.Instance.ValidateAuthorizationCode(asm.FullName, authCode, @"xSAInstConfig-inst"))
            {
                // Bad authorization code
                RegAndConfigHelper.PostDebugError(@"ConfigFileMaintenace failed to authenicate assembly", false, 
                    string.Format("{0} is an invalid authorization code", authCode), 
                    RegAndConfigHelper.PostInstErrorEnum.NoError);

                return null;
            }

            // Each successful call returns a new wrapper, but all wrappers share the singleton
            // captured in the constructor.
            return new xSAConfigMaintenance();
        }

        /// <summary>
        /// Idempotent. The validator is added only when none exists under the name, so calls from
        /// both entry points register it once. An out-of-order setup is reported, not enforced.
        /// </summary>
        private static void InitializeValidator()
        {
            if (!MaintenanceSetup.AuthKeyInstSetupDone)
                RegAndConfigHelper.ReportDebugStatus(@"Interface Setup", @"Setup is out of order");

            if (!AuthenticationService.Instance.HasValidator(@"xSAInstConfig-inst"))
            {
                AuthenticationService.Instance.AddValidator(@"xSAInstConfig-inst",
                        MangledKeyConstants.Key9_IR);
            }
        }

        #endregion


        #region IxSAConfigMaintenance methods used during testing


        //LIMITATION: 
        //  During testing, someone else (typically the config setup for targeted test) needs to do a "Clean"
        //  of the files AND also the secure storage. That code (having gained access to the maintenance assembly)
        //  does that by making some kind of call to make the file writeable. Until we are mature enough
        //  to regularly re-acquire the file preemptively instead of doing much of the checking in the Get* and Set* 
        //  routines then that call (made through the maintenance assembly) needs to invalidate what we have read, 
        //  otherwise we will save the obsolete data. So it is "testing" that ensures that we will not be reconfigured. 
        public static IxSAConfiguration CreateInstance(string currentConfig, string configFilename = null)
        {
            // Static pass-through to XsaConfiguration.CreateInstance with the current config name
            // and an optional file name. It needs no authorization code.
            return XsaConfiguration.CreateInstance(currentConfig, configFilename);
        }

        public static IxSAConfiguration GetReadOnlyInterface()
        {
            // Returns the same singleton that wrappers use, typed as the read-only interface.
            return XsaConfiguration.Instance;
        }

        public static bool IsLoaded
        {
            get { return XsaConfiguration.IsLoaded; }
        }

        /// <summary>
        /// Accepts an assembly only if its full public key, written as uppercase hex with two
        /// digits per byte, equals the key string named in the StrongNameIdentityPermission
        /// attributes above. Any exception gives false.
        /// </summary>
        protected static bool IsAuthorizedAssembly(Assembly assembly)
        {
            try
            {
                // GetPublicKey returns the full public key, not the short token, so it is compared
                // against the full hex string.
                byte[] pkToken = assembly.GetName().GetPublicKey();
                // Convert the byte[] to a readable token
                StringBuilder sb = new StringBuilder();

                // Each byte becomes two uppercase hex digits, for example 0x0A becomes "0A" and
                // 0x24 becomes "24", matching the form of the stored key string.
                foreach (byte by in pkToken)
                    sb.Append(by.ToString("X2"));

                if (sb.ToString() != "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")
                {
                    RegAndConfigHelper.PostDebugError(@"ConfigFileMaintenace failed to authenicate assembly", false,
                       string.Format("{0} does not have the required public key", assembly.FullName),
                       RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // A null assembly throws on GetName and ends up here, which selects the "null
                // assembly" message.
                string additionalInfo = assembly == null
                    ? "Cannot authenticate a null assembly"
                    : string.Format("{0} does not have the required public key", assembly.FullName);
                RegAndConfigHelper.PostDebugException(@"ConfigFileMaintenace failed to authenicate assembly", false, additionalInfo, e, true,
                    RegAndConfigHelper.PostInstErrorEnum.NoError);
                return false;
            }
        }

        #endregion

        #region IxSAConfigFile implementation delegates

        /// <summary>
        /// Each member in this region forwards unchanged to the singleton. Setters therefore write
        /// straight into shared state seen by every wrapper.
        /// </summary>
        public bool AllowMultiInstance
        {
            get { return Instance.AllowMultiInstance; }
        }

        public IxSAFamilyConfiguration CurrentFamilyConfig
        {
            get { return Instance.CurrentFamilyConfig; }
        }

        public ProductFamilyEnum CurrentFamilyConfigName
        {
            get { return Instance.CurrentFamilyConfigName; }
            // Changing the current family here changes it on the singleton for every holder, not
            // just this wrapper.
            set { Instance.CurrentFamilyConfigName = value; }
        }

        public IxSAFamilyConfiguration GetFamilyConfiguration(ProductFamilyEnum familyName)
        {
            return Instance.GetFamilyConfiguration(familyName); 
        }

        public ProductFamilyEnum[] GetFamilyConfigurationNames()
        {
            return Instance.GetFamilyConfigurationNames();
        }

        public IxSAProcessConfiguration CurrentProcessConfig
        {
            get { return Instance.CurrentProcessConfig; }
        }

        public string CurrentProcessConfigName
        {
            get { return Instance.CurrentProcessConfigName; }
        }

        public IxSAProcessConfiguration GetConfiguration(string configName)
        {
            return Instance.GetConfiguration(configName);
        }

        public string[] GetConfigurationNames()
        {
            return Instance.GetConfigurationNames();
        }

        public string[] GetEnabledConfigurationNames()
        {
            return Instance.GetEnabledConfigurationNames();
        }

        public string[] GetEnabledConfigurationNames(PhysicsImplementationEnum? physicsImpl)
        {
            return Instance.GetEnabledConfigurationNames(physicsImpl);
        }

        public string GetProcessConfigDisplayName(string configName)
        {
            return Instance.GetProcessConfigDisplayName(configName);
        }

        public ProductFamilyEnum? GetProcessConfigFamilyName(string configName)
        {
            return Instance.GetProcessConfigFamilyName(configName);

        }

        public string GetConfigFileFolder()
        {
            return Instance.GetConfigFileFolder();
        }

        public bool HostIdEnabled
        {
            get { return Instance.HostIdEnabled; }
        }

        public string HostIdModel
        {
            get { return Instance.HostIdModel; }
        }

        public string HostIdSerialNumber
        {
            get { return Instance.HostIdSerialNumber; }
        }

        public bool IsCurrentProcessConfigDisplayable
        {
            get { return Instance.IsCurrentProcessConfigDisplayable; }
        }

        public bool IsProcessConfigDisplayable(string configName)
        {
            return Instance.IsProcessConfigDisplayable(configName);
        }

        public bool IsProcessConfigDisplayable(IxSAProcessConfiguration config)
        {
            return Instance.IsProcessConfigDisplayable(config);
        }

        public IPorts GetPortsFromTable(int chassisNumber, int slotNumber)
        {
            return Instance.GetPortsFromTable(chassisNumber, slotNumber);
        }

        public bool IsControllerSecureStorageInitialized
        {
            get { return Instance.IsControllerSecureStorageInitialized; }
        }

        public bool IsSecureStorageInitialized
        {
            get { return Instance.IsSecureStorageInitialized; }
        }

        public bool IsSimulatedPhysics
        {
            get { return Instance.IsSimulatedPhysics; }
        }

        public bool IsStandaloneApp
        {
            get { return Instance.IsStandaloneApp; }
        }

        public string ModelName
        {
            get { return Instance.ModelName; }
            // Writes the model name into the singleton directly, with no secure-storage write.
            // SetInstrumentId is the path that also updates secure storage.
            set { Instance.ModelName = value; }
        }

        public string ModelNumber
        {
            get { return Instance.ModelNumber; }
            set { Instance.ModelNumber = value; }
        }

        public PhysicsImplementationEnum PhysicsImplementation
        {
            get { return Instance.PhysicsImplementation; }
            set { Instance.PhysicsImplementation = value; }
        }

        public string DefaultConfigName
        {
            get { return Instance.DefaultConfigName; }
        }

        public string SerialNumber
        {
            get { return Instance.SerialNumber; }
            set { Instance.SerialNumber = value; }
        }

        public bool UsesSerialNumber
        {
            get { return Instance.UsesSerialNumber; }
            set { Instance.UsesSerialNumber = value; }
        }

        public IxSAConfigSettings Settings
        {
            get { return Instance.Settings; }
        }
        
        public bool ValidConfigurationExists
        {
            get { return Instance.ValidConfigurationExists; }
        }

        public bool UseSlotBasedPorts
        {
            get { return Instance.UseSlotBasedPorts; }
        }

        public string ToString(bool verbose, bool includeProcessConfigs)
        {
            return Instance.ToString(verbose, includeProcessConfigs);
        }
        #endregion IxSAConfigFile

        #region IxSAConfigMaintenance implementation
        /// <summary>
        /// Unwraps the argument to the concrete ProcessConfiguration first. A foreign
        /// implementation is resolved by name, and null is passed on as null.
        /// </summary>
        public void AddConfig(IxSAProcessConfiguration config)
        {
            Instance.AddConfig(GetProcessConfiguration(config));
        }

        /// <summary>
        /// If the configName already exists, we don't bother setting up the FileMap, but we don't
        /// try to change the existing process configuration. If the configName does not exist then
        /// we'll add it with its info from the FileMap
        /// </summary>
        /// <param name="configName">The name to give the new process configuration</param>
        public bool AddConfig(string configName)
        {
            // The cast selects the overload taking a nullable family and passes no family.
            return Instance.AddConfig(configName, (ProductFamilyEnum?)null);
        }

        public SortedDictionary<string, IProcessConfigMaintenance> Configs
        {
            get
            {
                // Builds a fresh sorted dictionary on every get, with a new wrapper per entry.
                // Adding or removing keys in the result does not change Instance.Configs.
                SortedDictionary<string, IProcessConfigMaintenance> configs = new SortedDictionary<string, IProcessConfigMaintenance>();
                foreach (KeyValuePair<string, ProcessConfiguration> kvp in Instance.Configs)
                    configs.Add(kvp.Key, new ProcessConfigMaintenance(kvp.Value));
                return configs;
            }

        }
 
        public void ClearDirty()
        {
            Instance.ClearDirty();
        }

        public void CreateDefaultFamilyConfig(ProductFamilyEnum prodFamily)
        {
            Instance.CreateDefaultFamilyConfig(prodFamily);
        }

        public IProcessConfigMaintenance CreateProcessConfiguration(string configName, string displayName, bool isStandalone, xSAModelSerNumSource modSerNumSrc)
        {
            // The new configuration is only created and wrapped here. It joins the singleton's
            // configurations only if passed to AddConfig.
            return new ProcessConfigMaintenance(new ProcessConfiguration(configName, 
                displayName, isStandalone, modSerNumSrc));
        }

        public IProcessConfigMaintenance CreateProcessConfiguration(string configName, string displayName, IxSAProcessConfiguration cloneFrom)
        {
            // The clone source is unwrapped through GetProcessConfiguration. A null source reaches
            // the ProcessConfiguration constructor as null.
            return new ProcessConfigMaintenance(new ProcessConfiguration(configName,
                displayName, GetProcessConfiguration(cloneFrom)));
        }

        public string DefaultConfiguration
        {
            get { return Instance.DefaultConfiguration; }
            set { Instance.DefaultConfiguration = value; }
        }

        public IFamilyConfigMaintenance GetMaintenanceInterface(IxSAFamilyConfiguration familyConfig)
        {
            // Null gives null, an object that already implements the maintenance interface is
            // returned as is, and anything else is wrapped.
            if (familyConfig == null)
                return null;
            if (familyConfig is IFamilyConfigMaintenance)
                return familyConfig as IFamilyConfigMaintenance;
            return new FamilyConfigMaintenance(familyConfig);
        }

        public IProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration procConfig)
        {
            // Same three cases as the family overload: null, already a maintenance interface, or
            // wrapped.
            if (procConfig == null)
                return null;
            if (procConfig is IProcessConfigMaintenance)
                return procConfig as IProcessConfigMaintenance;
            return new ProcessConfigMaintenance(procConfig);
        }

        public PhysicsImplementationEnum? GetPhysicsImplViaConfigName(string configName)
        {
            return Instance.GetPhysicsImplViaConfigName(configName);
        }

        public SortedDictionary<ProductFamilyEnum, IFamilyConfigMaintenance> FamilyConfigs
        {
            get
            {
                // Like Configs, this returns a new dictionary and new wrappers on each get,
                // detached from Instance.FamilyConfigs.
                SortedDictionary<ProductFamilyEnum, IFamilyConfigMaintenance> configs = new SortedDictionary<ProductFamilyEnum, IFamilyConfigMaintenance>();

                foreach (KeyValuePair<ProductFamilyEnum, FamilyConfiguration> kvp in Instance.FamilyConfigs)
                    configs.Add(kvp.Key, new FamilyConfigMaintenance(kvp.Value));

                return configs;
            }
        }

        public string HostId
        {
            get { return Instance.HostId; }
            set 
            { 
                Instance.HostId = value; 
            }
        }

        public bool IsDirty
        {
            get { return Instance.IsDirty; }
        }

        public bool IsMutableModelSerialNumber
        {
            get { return Instance.IsMutableModelSerialNumber; }
        }

        public bool IsServiceScpi
        {
            // Static on XsaConfiguration, so it is shared by all instances. WriteInstrumentIdToSS
            // reads it to decide whether to skip the change check.
            get { return XsaConfiguration.IsServiceScpi; }
            set { XsaConfiguration.IsServiceScpi = value; }
        }

        public bool IsVirtualInstrumentSerialNumber(string value)
        {
            return Instance.IsVirtualInstrumentSerialNumber(value);
        }

        public xSAModelSerNumSource ModelSerialNumberSource
        {
            get { return Instance.ModelSerialNumberSource; }
            set { Instance.ModelSerialNumberSource = value; }
        }

        public void ReadConfigFile(string currentConfig = "")
        {
            Instance.ReadConfigFile(currentConfig);
        }

        public void ReadSecureStorage()
        {
            Instance.ReadSecureStorage();
        }

        public bool RemoveConfig(string configName)
        {
            return Instance.RemoveConfig(configName);
        }

        public void SetCurrentProcessConfig(string configName)
        {
            Instance.SetCurrentProcessConfig(configName);
        }

        public bool SetInstrumentId(string modelNumber, string serialNumber, string mfgModelId)
        {
            // Validates the ids, checks whether they may change, writes changed fields to secure
            // storage, and on success mirrors model and serial into the singleton when Host ID is
            // enabled.
            return WriteInstrumentIdToSS(modelNumber, serialNumber, mfgModelId);
        }

        public int ValidHiSlipDev(int value, IxSAProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            // The port validators are static on XsaConfiguration. Each receives the current
            // configuration unwrapped to ProcessConfiguration and returns the int result
            // unchanged.
            return XsaConfiguration.ValidHiSlipDev(value, GetProcessConfiguration(curConfig), out collisionInfo, silent);
        }

        public int ValidSocketPort(int value, IxSAProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            return XsaConfiguration.ValidSocketPort(value, GetProcessConfiguration(curConfig), out collisionInfo, silent);    
        }

        public int ValidSocketPort(int value, IxSAProcessConfiguration curConfig, bool silent = false)
        {
            return XsaConfiguration.ValidSocketPort(value, GetProcessConfiguration(curConfig), silent);
        }

        public int ValidTelnetPort(int value, IxSAProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            return XsaConfiguration.ValidTelnetPort(value, GetProcessConfiguration(curConfig), out collisionInfo, silent);    
        }

        public int ValidTelnetPort(int value, IxSAProcessConfiguration curConfig, bool silent = false)
        {
            return XsaConfiguration.ValidTelnetPort(value, GetProcessConfiguration(curConfig), silent);
        }

        public int ValidPhysicsServerPort(int value, IxSAProcessConfiguration curConfig, out CollisionInfo collisionInfo, bool silent = false)
        {
            return XsaConfiguration.ValidPhysicsServerPort(value, GetProcessConfiguration(curConfig), out collisionInfo, silent);    
        }

        public int ValidPhysicsServerPort(int value, IxSAProcessConfiguration curConfig, bool silent = false)
        {
            return XsaConfiguration.ValidPhysicsServerPort(value, GetProcessConfiguration(curConfig), silent);
        }

        public string ValidateConfigName(string proposedName)
        {
            return XsaConfiguration.ValidateConfigName(proposedName);
        }

        public void WriteConfigFile()
        {
            Instance.WriteConfigFile();
        }

        #endregion

        #region Private Helpers
        // ------------------------------------------------------
        // Helpers
        // ------------------------------------------------------
        private ProcessConfiguration GetProcessConfiguration(IxSAProcessConfiguration procConfig)
        {
            // Resolves in order: a ProcessConfiguration is used directly, a
            // ProcessConfigMaintenance gives its ProcConfig, and anything else is looked up by
            // ConfigurationName. A lookup result that is not a ProcessConfiguration becomes null
            // through the as-cast.
            if (procConfig == null)
                return null;
            ProcessConfiguration procC;
            if (procConfig is ProcessConfiguration)
                procC = procConfig as ProcessConfiguration;
            else if (procConfig is ProcessConfigMaintenance)
                procC =  (procConfig as ProcessConfigMaintenance).ProcConfig;
            else
                procC = Instance.GetConfiguration(procConfig.ConfigurationName) as ProcessConfiguration;

            return procC;
        }


        private bool WriteInstrumentIdToSS(string modelNumber, string serialNumber, string mfgModelId)
        {
            bool retValue = false;

            // The model number is checked first. An invalid one posts an InvalidFormat warning and
            // returns before anything else is read.
            if(!ProductNames.IsValidModelNumber(modelNumber))
            {
                RegAndConfigHelper.PostDebugWarning(GetType().Name, false,
                    @"Invalid model number", RegAndConfigHelper.PostInstErrorEnum.InvalidFormat);
                return false;
            }
             
            // Passes silent as false, and returns false without posting a warning here.
            if(!Instance.ValidSerialNumber(serialNumber, false))
            {
                return false;
            }

            // The change check runs only when model and serial are not mutable and service SCPI
            // mode is off. Otherwise the code goes straight to writing.
            if(!Instance.IsMutableModelSerialNumber && !XsaConfiguration.IsServiceScpi)
            {
                // --------------------------------------
                // Check to ensure that we can write to
                // secure storage -- only if hostId is 
                // enabled.
                // --------------------------------------

                StringBuilder sbError = new StringBuilder();

                // The existing model comes from secure storage when valid, otherwise from the Host
                // ID model when Host ID is enabled. The value "PCSERNO" counts as no model, so it
                // never blocks a change.
                string fromModel = Keysight.SA.Ccl.Pal.SecureStorage.IsModelNumberValid ?  
                    Keysight.SA.Ccl.Pal.SecureStorage.ModelNumber : null;
                if(string.IsNullOrEmpty(fromModel) && Instance.HostIdEnabled)
                    fromModel = Instance.HostIdModel;
                if(fromModel == @"PCSERNO")
                    fromModel = null;

                // Example: existing model "A" and new model "B" add "model number from 'A' to 'B'"
                // to the error text. An equal or empty existing model adds nothing.
                if(!string.IsNullOrEmpty(fromModel) && fromModel != modelNumber)
                    sbError.AppendFormat(@"model number from '{0}' to '{1}'", fromModel, modelNumber);

                string fromSerial = Keysight.SA.Ccl.Pal.SecureStorage.IsSerialNumberValid ?  
                    Keysight.SA.Ccl.Pal.SecureStorage.SerialNumber : null;
                if(string.IsNullOrEmpty(fromSerial) && Instance.HostIdEnabled)
                    fromSerial = Instance.HostIdSerialNumber;
                // An existing serial that fails validation is dropped, so it cannot block the new
                // serial.
                if(!Instance.ValidSerialNumber(fromSerial, false))
                    fromSerial = null;

                if(!string.IsNullOrEmpty(fromSerial) && fromSerial != serialNumber)
                {
                    // When both differ, the parts are joined with " or ", giving for example
                    // "Cannot change model number from 'A' to 'B' or serial number from '1' to '2'
                    // for Host ID '...'".
                    if(sbError.Length > 0)
                        sbError.Append(@" or ");
                    sbError.AppendFormat(@"serial number from '{0}' to '{1}'", fromSerial, serialNumber);
                }

                if(sbError.Length > 0)
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name, false,
                        string.Format(@"Cannot change {0} for Host ID '{1}'", sbError.ToString(), Instance.HostId), 
                        RegAndConfigHelper.PostInstErrorEnum.InvalidFormat);
                    return false;
                }
                // ------------------------------------------------
                // End Check to Ensure that we can write to secure
                // storage
                // ------------------------------------------------
            }

            // ---------------------------------------
            // if model number, serial number, or mfgId
            // is different write it to secureStorage
            // ---------------------------------------
            InstSSKey modSSKey = new InstSSKey(SecureStorageFieldKey.ModelNumber);
            // The three secure-storage fields checked and written are model number, serial number
            // and manufacturing model id.
            InstSSKey serSSKey = new InstSSKey(SecureStorageFieldKey.SerialNumber);
            InstSSKey mfgSSKey = new InstSSKey(SecureStorageFieldKey.MfgModelId);

            // Collects only fields whose stored value is missing or different, so unchanged fields
            // are not rewritten.
            List<KeyValuePair<SecureStorageKey, string>> data = new List<KeyValuePair<SecureStorageKey, string>>();
            SecureStorageMaintenace ssm = new SecureStorageMaintenace();
            AddChangedData(ssm, modelNumber, modSSKey, data);
            AddChangedData(ssm, serialNumber, serSSKey, data);
            AddChangedData(ssm, mfgModelId, mfgSSKey, data);

            // If nothing differs, the call succeeds without writing to secure storage.
            if (data.Count == 0)
            {
                retValue = true;
            }
            else
            {
                // THIS IS TO UPDATE THE SECURE STORAGE
                retValue = ssm.SSFile.SetValues(data);
                // A failed write posts an ExecutionError warning. The false result also skips the
                // singleton update below.
                if (!retValue)
                {
                    RegAndConfigHelper.PostDebugWarning(GetType().Name, false,
                        @"Failed to write model, serial number, and manufacturing id to persistent storage",
                        RegAndConfigHelper.PostInstErrorEnum.ExecutionError);
                }
            }

            // After a successful write, or when nothing needed writing, and only when Host ID is
            // enabled, model and serial are copied into the singleton where they differ. The
            // manufacturing id is not mirrored.
            if (retValue && Instance.HostIdEnabled)
            {
                if (Instance.ModelNumber != modelNumber)
                    Instance.ModelNumber = modelNumber;

                if (Instance.SerialNumber != serialNumber)
                    Instance.SerialNumber = serialNumber;
            }

            return retValue;
        }

        /// <summary>
        /// Queues newValue when the key has no stored value or the stored value differs. For
        /// example, stored serial "X" with new "X" queues nothing, while new "Y" queues
        /// ("SerialNumber", "Y").
        /// </summary>
        private void AddChangedData(SecureStorageMaintenace ssMaintenance,
            string newValue, InstSSKey ssKey,
            List<KeyValuePair<SecureStorageKey, string>> data)
        {
            string currentValue;
            if(!ssMaintenance.SSFile.TryGetValue(ssKey, out currentValue) ||
               currentValue != newValue)
            {
                data.Add(new KeyValuePair<SecureStorageKey, string>(ssKey, newValue));
            }
        }

        #endregion
	}
}

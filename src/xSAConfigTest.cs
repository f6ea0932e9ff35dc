/*
 * Extends the maintenance wrapper with test-only members, guarded by its own key under
 * "xSAConfig-test" using the same challenge and authorization pattern as its base. The static
 * constructor registers the test key. InitializeTestValidator adds the matching validator.
 * GetTestInterface checks the caller's public key and authorization code before returning a new
 * wrapper over the shared singleton. The added members expose setters and operations the base
 * keeps hidden, such as making a file writeable, resetting to defaults and setting file-map
 * versions.
 */
using System;
using Keysight.SA.Ccl;
using Keysight.SA.InstConfInterfaces;
using System.Reflection;

namespace Xsa.InstConfiguration
{

    /// <summary>
    /// Maintenance implementation Adds test interface to
    /// xSAConfigMaintenance which adds xSAConfigFile
    /// </summary>
    public class xSAConfigTest : xSAConfigMaintenance, IxSAConfigTest
    {
        // -------------------------------------------------
        //StartUp mechanism to validate that we have a valid 
        //reference.
        // -------------------------------------------------
        static xSAConfigTest()
        {
            // An already-set test setup flag is only reported as out of order. Key registration
            // still proceeds.
            if (MaintenanceSetup.ChallengeCodeInstTestSetupDone)
                 RegAndConfigHelper.ReportDebugStatus(@"Interface Setup", @"Setup is out of order");

            // Registers a separate key pair under "xSAConfig-test", the name that GetTestInterface
            // validates codes against.
            MaintenanceSetup.SetupAuthKey(@"xSAConfig-test", MangledKeyConstants.Key7_IF, MangledKeyConstants.Key7_BR);

            MaintenanceSetup.SetAuthInstTestDone();
        }

        [CLSCompliant(false)]
        [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand,
                          PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
        public static IxSAConfigTest GetTestInterface(UInt32 authCode)
        {
            // Ensures the "xSAConfig-test" validator exists before the caller's code is checked.
            InitializeTestValidator();

            Assembly asm = null;
            try
            {
                asm = Assembly.GetCallingAssembly();
                // Uses the inherited protected key check, so the same public key is required as
                // for the maintenance interface.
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

            // Validated under the test name rather than "xSAInstConfig-inst", and against the
            // caller's full assembly name.
            if (!AuthenticationService.Instance.ValidateAuthorizationCode(asm.FullName, authCode, @"xSAConfig-test"))
            {
                // Bad authorization code
                RegAndConfigHelper.PostDebugError(@"ConfigFileMaintenace failed to authenicate assembly", false, 
                    string.Format("{0} is an invalid authorization code", authCode),
                    RegAndConfigHelper.PostInstErrorEnum.NoError);

                return null;
            }

            // The implicit base constructor captures the singleton, so this test wrapper shares
            // state with every maintenance wrapper.
            return new xSAConfigTest();
        }

        private static void InitializeTestValidator()
        {
            if (!MaintenanceSetup.AuthKeyInstTestSetupDone)
                RegAndConfigHelper.ReportDebugStatus(@"Interface Setup", @"Setup is out of order");

            if (!AuthenticationService.Instance.HasValidator(@"xSAConfig-test"))
            {
                AuthenticationService.Instance.AddValidator(@"xSAConfig-test",
                        MangledKeyConstants.Key7_IR);
            }
        }


        #region Methods
        #region IxSAConfigTest Members

        public bool AddConfig(string configName, ProductFamilyEnum prodFamily)
        {
            return this.Instance.AddConfig(configName, prodFamily);
        }

        public bool AddFamilyConfig(ProductFamilyEnum familyName)
        {
            return this.Instance.AddFamilyConfig(familyName);
        }

        /// <summary>
        /// Hides the base read-only property to add a setter. Code holding a base-typed reference
        /// still sees only the base getter.
        /// </summary>
        public bool AllowMultiInstance
        {
            get { return this.Instance.AllowMultiInstance; }
            set { this.Instance.AllowMultiInstance = value; }
        }

        public IProcessConfigMaintenance CreateProcessConfiguration(string configName, string displayName, bool isStandalone, ProductFamilyEnum prodFamily)
        {
            return new ProcessConfigMaintenance(new ProcessConfiguration(configName,
                                displayName, isStandalone, prodFamily));
        }

        public string CurrentProcessConfigName
        {
            get { return this.Instance.CurrentProcessConfigName; }
            // Lets tests set the current process configuration name, which the base exposes
            // read-only.
            set {this.Instance.CurrentProcessConfigName = value; }
        }

        public ProductFamilyEnum DefaultFamilyConfiguration
        {
            get { return this.Instance.DefaultFamilyConfiguration; }
            set { this.Instance.DefaultFamilyConfiguration = value; }
        }

        public FileMap FileMapping
        {
            get { return this.Instance.FileMapping; }
        }

        public string InstrumentFilename
        {
            get { return this.Instance.InstrumentFilename; }
            set { this.Instance.InstrumentFilename = value; }
        }

        public bool IsStandaloneApp
        {
            get { return this.Instance.IsStandaloneApp; }
            set { this.Instance.IsStandaloneApp = value ; }
        }

        /// <summary>
        /// Referenced by the base type's testing note: tests call this during cleanup before
        /// re-reading configuration.
        /// </summary>
        public void MakeFileWriteable(string fullFilename)
        {
             this.Instance.MakeFileWriteable(fullFilename);
        }

        public bool RemoveFamilyConfig(ProductFamilyEnum familyName)
        {
            return this.Instance.RemoveFamilyConfig(familyName);
        }

        public void ResetToDefault()
        {
            this.Instance.ResetToDefault();
        }

        public bool SetFileMappingVersion(ProductFamilyEnum family, int version)
        {
            // Sets the file-map version for one family and returns the FileMapping result.
            return this.Instance.FileMapping.SetVersion(family, version);
        }

        public bool ValidSerialNumber(string value, bool silent = false)
        {
            return this.Instance.ValidSerialNumber(value, silent);
        }

        #endregion

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Text;
using Keysight.SA.InstConfInterfaces;
using System.Diagnostics;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Helper functions for filling in one or more values in the registry using a string array or a comma separated string.
    /// This class is used to get (and in Serice configurator) and set values to/from registry.
    /// </summary>
    public static class RegHelper
    {
        #region Fields

        /// <summary>
        /// ApplicationList
        /// </summary>
        public class ValueNames
        {
            /// <summary>
            /// ApplicationList
            /// </summary>
            public const string ApplicationList = "ApplicationList";

            /// <summary>
            /// PowerOnMode
            /// </summary>
            public const string PowerOnMode = "PowerOnMode";


            /// <summary>
            /// PowerOnModeDefault
            /// </summary>
            public const string PowerOnModeDefault = "PowerOnModeDefault";

            /// <summary>
            /// PowerOnType
            /// </summary>
            public const string PowerOnType = "PowerOnType";

            /// <summary>
            /// Console
            /// </summary>
            public const string Console = "Console";

            /// <summary>
            /// ShowAvMessage
            /// </summary>
            public const string ShowAvMessage = "ShowAvMessage";

            /// <summary>
            /// ShowConfigApps
            /// </summary>
            public const string ShowConfigApps = "ShowConfigApps";

            /// <summary>
            /// IsHiddenIcon
            /// </summary>
            public const string IsHiddenIcon = "IsHiddenIcon";

            /// <summary>
            /// ApplicationsFolderLastModified
            /// </summary>
            public const string ApplicationsFolderLastModified = "ApplicationsFolderLastModified";

            /// <summary>
            /// LicensingFolderLastModified
            /// </summary>
            public const string LicensingFolderLastModified = "LicensingFolderLastModified";

            /// <summary>
            /// LoadAllApplications
            /// </summary>
            public const string LoadAllApplications = "LoadAllApplications";

            /// <summary>
            /// PreloadVMOverflow
            /// </summary>
            public const string PreloadVMOverflow = "PreloadVMOverflow";

            /// <summary>
            /// KeepFocus
            /// </summary>
            public const string KeepFocus = "KeepFocus";

            /// <summary>
            /// Simulate
            /// </summary>
            public const string Simulate = "Simulate";

            /// <summary>
            /// {00FD076A-811C-4ba5-BBC3-7F86DC01AB58}DemoGUID
            /// </summary>
            public const string DemoGUID = "{00FD076A-811C-4ba5-BBC3-7F86DC01AB58}";

            /// <summary>
            /// StartupApplication
            /// </summary>
            public const string StartupApplication = "StartupApplication";

            /// <summary>
            /// LogToFile
            /// </summary>
            public const string LogToFileRegName = "LogToFile";

            /// <summary>
            /// LogFilename
            /// </summary>
            public const string LogFilenameRegName = "LogFilename";

            /// <summary>
            /// IgnoreGlacierLicense
            /// </summary>
            public const string IgnoreGlacier = "IgnoreGlacierLicense";

            /// <summary>
            /// R2D2FromSocket
            /// </summary>
            public const string R2D2FromSocket = "R2D2FromSocket";

            /// <summary>
            /// FirmwareVersion
            /// </summary>
            public const string FirmwareVersion = "FirmwareVersion";

            /// <summary>
            /// Options
            /// </summary>
            public const string Options = "Options";

            /// <summary>
            /// MdsnServiceNameInitialized
            /// </summary>
            public const string MdsnServiceNameInitialized = "MdsnServiceNameInitialized";

            /// <summary>
            /// MultiInstance
            /// </summary>
            public const string MultiInstance = "MultiInstance";

            /// <summary>
            /// FirmwarePath
            /// </summary>
            public const string FirmwarePath = "FirmwarePath";


            /// <summary>
            /// LocaleInitialized
            /// </summary>
            public const string LocaleInitialized = "LocaleInitialized";

            /// <summary>
            /// PreferredFpga
            /// </summary>
            public const string PreferredFpga = "Preferred";

            /// <summary>
            /// LastFpgaRequested
            /// </summary>
            public const string LastFpgaRequested = "Last";
        }

        private static Dictionary<RegistryKeys, RegSubKeyStruct> keyDictionary = new Dictionary<RegistryKeys, RegSubKeyStruct>()
        {
            {RegistryKeys.SoftwareAgilent, new RegSubKeyStruct(RegistryHive.LocalMachine, @"SOFTWARE\Agilent")},
            {RegistryKeys.SoftwareKeysight, new RegSubKeyStruct(RegistryHive.LocalMachine, @"SOFTWARE\Keysight")},
            {RegistryKeys.CurrentUser_Keysight, new RegSubKeyStruct(RegistryHive.CurrentUser, @"SOFTWARE\Keysight")},
            {RegistryKeys.ExplorerKey, new RegSubKeyStruct(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Internet Explorer\Main")},
            {RegistryKeys.SystemMemoryManagement, new RegSubKeyStruct(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management")},
            {RegistryKeys.xRoot, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\")},
            {RegistryKeys.Applications, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Applications")},
            {RegistryKeys.DiagnosticKey, new RegSubKeyStruct(RegistryHive.CurrentUser, @"\DiagStats")},
            {RegistryKeys.APP_EdgeGSM, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Applications\EDGEGSM")},
            {RegistryKeys.APP_WcdmaEHspaEnable, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Applications\WcdmaEHspaEnable")},
            {RegistryKeys.APP_PNOISE, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Applications\PNOISE")},
            {RegistryKeys.Licenses_Installed, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Licenses\Installed")},
            {RegistryKeys.License, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Licenses")},
            {RegistryKeys.CurrentUser_License, new RegSubKeyStruct(RegistryHive.CurrentUser, @"\License")},
            {RegistryKeys.GPSA, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\GPSA")},
            {RegistryKeys.SCPI, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\SCPI")},
            {RegistryKeys.Physics, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Physics")},
            {RegistryKeys.FPGA, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\FPGA")},
            {RegistryKeys.OF, new RegSubKeyStruct(RegistryHive.LocalMachine, @"SOFTWARE\Agilent\OF")},
            {RegistryKeys.MRUFile, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\MRUFile")},
            {RegistryKeys.StateFactoryGenerator, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\StateFactoryGenerator\InstallRoot")},
            {RegistryKeys.VSA_Installation, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\VSA\Installation")},
            {RegistryKeys.VSA_Setup, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\VSA\Setup")},
            {RegistryKeys.VSA_Vector, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\VSAvector\Firmwareversion")},
            {RegistryKeys.AdminLoginRequired, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\AdminLoginRequired")},
            {RegistryKeys.Version, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\Version")},
            {RegistryKeys.IO_Libraries, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\IO Libraries\CurrentVersion")},
            {RegistryKeys.CDF, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\CDF\EnableDataLocking")},
            {RegistryKeys.InstrumentOSversion, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\InstrumentOSversion")},
            {RegistryKeys.PtpConstants, new RegSubKeyStruct(RegistryHive.LocalMachine, @"\PtpConstants")},
        };

        private static string m_defaultPowerOnMode = null;

        // The order of these sub key names matter.
        readonly static string[] SA_RootPaths = { @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\SA" };
        readonly static string[] MSSA_RootPaths = { @"SOFTWARE\Keysight\MSSA", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\MSSA", @"SOFTWARE\Agilent\SA" };
        readonly static string[] MTRX_RootPaths = { @"SOFTWARE\Keysight\MTRX", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\MTRX", @"SOFTWARE\Agilent\SA" };
        readonly static string[] WCTS_RootPaths = { @"SOFTWARE\Keysight\WCTS", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\WCTS", @"SOFTWARE\Agilent\SA" };
        readonly static string[] EMI_RootPaths = { @"SOFTWARE\Keysight\EMI", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\EMI", @"SOFTWARE\Agilent\SA" };
        readonly static string[] XAPP_RootPaths = { @"SOFTWARE\Keysight\XAPP", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\XAPP", @"SOFTWARE\Agilent\SA" };
        readonly static string[] PCINST_RootPaths = { @"SOFTWARE\Keysight\PCINST", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\PCINST", @"SOFTWARE\Agilent\SA" };
        readonly static string[] NFA_RootPaths = { @"SOFTWARE\Keysight\NFA", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\NFA", @"SOFTWARE\Agilent\SA" };
        readonly static string[] BSE_RootPaths = { @"SOFTWARE\Keysight\BSE", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\BSE", @"SOFTWARE\Agilent\SA" };
        readonly static string[] HANDHELDXA_RootPaths = { @"SOFTWARE\Keysight\HANDHELDXA" };

        // The RCT family also looks at the MTRX and SA paths to find some registry keys.
        readonly static string[] RCT_RootPaths = { @"SOFTWARE\Keysight\RCT", @"SOFTWARE\Keysight\MTRX", @"SOFTWARE\Keysight\SA", @"SOFTWARE\Agilent\MTRX", @"SOFTWARE\Agilent\SA" }; 

        // Register with InstConfigStaticResetter using Type class rather than type string.  Typestring isn't
        // thread safe.
        static RegHelper()
        {
            InstConfigStaticResetter.Register(typeof(RegHelper), StaticReset);
        }

        #endregion Fields

        #region Methods

        /// <summary>
        /// Resetter called by the InstConfigStaticResetter.
        /// </summary>
        public static void StaticReset()
        {
            // Clear the cached values.
            m_defaultPowerOnMode = null;
        }

        /// <summary>
        /// Returns true if this is a console instrument.
        /// </summary>
        /// <returns>True if it is a console instrument.</returns>
        public static bool IsConsole()
        {
            bool isConsole = false;
            int value;

            if (TryGetKeyValue<int>(RegistryKeys.xRoot, ValueNames.Console, out value))
            {
                isConsole = (1 == value) ? true : false;
            }
            return isConsole;
        }

        /// <summary>
        /// Return's the status of the option to hide the program icons.
        /// </summary>
        /// <returns>Returns true if the option to hide the program icons is set</returns>
        public static bool IsHiddenIcon()
        {
            bool isHidden = false;
            int value;

            if (TryGetKeyValue<int>(RegistryKeys.xRoot, ValueNames.IsHiddenIcon, out value))
            {
                isHidden = value == 1;
            }

            return isHidden;
        }

        /// <summary>
        /// Calculate the power on mode, and store that in a member variable so we
        /// can consistently read it.
        /// </summary>
        /// <param name="productFamily">The current state's product family</param>
        /// <returns>The PowerOnMode</returns>
        public static string InitializeDefaultPowerOnMode(ProductFamilyEnum productFamily)
        {
            var defaultMode = "";

            // If the power on mode has already been set, we don't need to read it again.
            // Read the registry to get the DefaultMode tag. (PowerOnModeDefault)
            if (String.IsNullOrEmpty(m_defaultPowerOnMode) == true &&
                TryGetKeyValue<string>(RegistryKeys.Applications, ValueNames.PowerOnModeDefault, out defaultMode))
            {
                m_defaultPowerOnMode = defaultMode;
            }

            if (String.IsNullOrEmpty(m_defaultPowerOnMode) == true)
            {
                m_defaultPowerOnMode = "SA";

                // Get the power on mode on a product family basis.
                switch (productFamily)
                {
                    case ProductFamilyEnum.SIGAN:
                    case ProductFamilyEnum.PNA:
                        m_defaultPowerOnMode = "SA";
                        break;

                    case ProductFamilyEnum.EMI:
                        m_defaultPowerOnMode = "EMI";
                        break;

                    case ProductFamilyEnum.WCTS:
                    case ProductFamilyEnum.WCDS:
                    case ProductFamilyEnum.EXA:
                        m_defaultPowerOnMode = "BASIC";
                        break;

                    case ProductFamilyEnum.ORACLE:
                        m_defaultPowerOnMode = "NONE";
                        break;

                    case ProductFamilyEnum.XAPP:
                        m_defaultPowerOnMode = "NONE";
                        break;

                    case ProductFamilyEnum.BSE:
                    case ProductFamilyEnum.HANDHELD:
                        m_defaultPowerOnMode = "LTEAFDD";
                        break;

                    case ProductFamilyEnum.NFA:
                        /* At the moment, NFA only has one app, but if they add another app in the future, might want to revisit this. */
                        m_defaultPowerOnMode = "NFIGure";
                        break;

                    case ProductFamilyEnum.MXA:
                    case ProductFamilyEnum.RCT:
                        m_defaultPowerOnMode = "BASIC";
                        break;

                    default:
                        RegAndConfigHelper.PostDebugWarning("RegHelper.InitializeDefaultPowerOnMode()", false,
                                string.Format("Unknown product family {0}, using '{1}' as default power on mode",
                                        productFamily.ToString(), m_defaultPowerOnMode),
                                        RegAndConfigHelper.PostInstErrorEnum.NoError);
                        break;
                }
            }

            // Write a trace showing the state that was selected.
            if (RegAndConfigHelper.DebugSwitch.TraceInfo)
            {
                Trace.WriteLine(String.Format("RegHelper.InitializeDefaultPowerOnMode({0}) returning {1}",
                    productFamily.ToString(), m_defaultPowerOnMode), RegAndConfigHelper.DebugSwitch.DisplayName);
            }

            return m_defaultPowerOnMode;
        }

        /// <summary>
        /// Gets or sets the power on mode.
        /// </summary>
        /// <value>
        /// The power on mode.
        /// </value>
        public static string PowerOnMode
        {
            get
            {
                RegAndConfigHelper.PostDebugWarning("RegHelper.PowerOnMode()",
                                    !string.IsNullOrEmpty(m_defaultPowerOnMode),
                                    "DefaultPowerOnMode must be set before first call to PowerOnMode",
                                    RegAndConfigHelper.PostInstErrorEnum.NoError);

                // DefaultPowerOnMode is the initialized default, PowerOnMode is persisted if the user changes it
                string ret = String.IsNullOrEmpty(m_defaultPowerOnMode) ? "NONE" : m_defaultPowerOnMode;
                string val;
                if (TryGetKeyValue<string>(RegistryKeys.Applications, ValueNames.PowerOnMode, out val))
                {
                    if (val != null)
                        val = val.Trim();
                    if (!string.IsNullOrEmpty(val))
                        ret = val;
                }

                // Write a trace showing the state that was selected.
                if (RegAndConfigHelper.DebugSwitch.TraceInfo)
                {
                    Trace.WriteLine(String.Format("RegHelper.PowerOnMode returning {0}", ret),
                                    RegAndConfigHelper.DebugSwitch.DisplayName);
                }

                return ret;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    SetKeyValue<string>(RegistryKeys.Applications, ValueNames.PowerOnMode, value.Trim(), "", false);
                else
                    RegAndConfigHelper.PostDebugError("RegHelper.PowerOnMode()", false, "the given value is null or empty", RegAndConfigHelper.PostInstErrorEnum.NoError);
            }
        }

        /// <summary>
        /// Gets or sets the application list.
        /// </summary>
        /// <value>
        /// The application list.
        /// </value>
        public static string[] ApplicationList
        {
            get
            {
                string[] value;
                string[] defaultValue;

                CreateDefaultValue<string[]>(out defaultValue);
                TryGetKeyValue<string[]>(RegistryKeys.Applications, ValueNames.ApplicationList, out value, defaultValue);

                return value;
            }

            set
            {
                SetKeyValue<string[]>(RegistryKeys.Applications, ValueNames.ApplicationList, value, "", false);
            }
        }

        /// <summary>
        /// Gets or sets the option list.
        /// </summary>
        /// <value>
        /// The option list.
        /// </value>
        public static string[] OptionList
        {
            get
            {
                string[] value;
                string[] defaultValue;

                CreateDefaultValue<string[]>(out defaultValue);
                TryGetKeyValue<string[]>(RegistryKeys.xRoot, ValueNames.Options, out value, defaultValue);

                return value;
            }

            set
            {
                SetKeyValue<string[]>(RegistryKeys.xRoot, ValueNames.Options, value, "", false);
            }
        }

        /// <summary>
        /// Gets or sets the firmware path.
        /// </summary>
        /// <value>
        /// The firmware path.
        /// </value>
        public static string FirmwarePath
        {
            get
            {
                string value;
                string defaultValue;

                CreateDefaultValue<string>(out defaultValue);
                TryGetKeyValue<string>(RegistryKeys.xRoot, ValueNames.FirmwarePath, out value, defaultValue);

                return value;
            }

            set
            {
                SetKeyValue<string>(RegistryKeys.xRoot, ValueNames.FirmwarePath, value, "", false);
            }
        }

        #region TryGetKeyValue wrapper functions 

        private static bool TryGetKeyValue<T>(RegistryHive hive, string subkeyPath, string name, out T value, bool use32BitView)
        {
            // First set value to a default value in case the function fails.
            T defaultValue;
            CreateDefaultValue<T>(out defaultValue);

            return TryGetKeyValue<T>(hive, subkeyPath, name, out value, defaultValue, use32BitView);
        }

        private static bool TryGetKeyValue<T>(RegistryHive hive, string subkeyPath, string name, out T value, T defaultValue, bool use32BitView)
        {
            // First set value to a default value in case the function fails.
            value = defaultValue;
            bool found = false;

            // Wrap everything in a try/catch statement because if the registry key is missing it throws an exception.
            try
            {
                using (RegistryKey top = OpenBaseKey(hive, use32BitView))
                {
                    using (RegistryKey rk = top.OpenSubKey(subkeyPath))
                    {
                        if (rk != null)
                        {
                            object v = rk.GetValue(name);

                            if (v != null)
                            {
                                if (typeof(T) == typeof(string[]))
                                {
                                    if (v.GetType() == typeof(string[]))
                                    {
                                        value = (T)v;
                                        found = true;
                                    }
                                }
                                else if (typeof(T) == typeof(string))
                                {
                                    value = (T)(object)v.ToString();
                                    found = true;
                                }
                                else if (typeof(T) == typeof(int))
                                {
                                    int temp;
                                    if (int.TryParse(v.ToString(), out temp))
                                    {
                                        value = (T)(object)temp;
                                        found = true;
                                    }
                                }
                                else if (typeof(T) == typeof(short))
                                {
                                    short temp;
                                    if (short.TryParse(v.ToString(), out temp))
                                    {
                                        value = (T)(object)temp;
                                        found = true;
                                    }
                                }
                                else if (typeof(T) == typeof(bool))
                                {
                                    int temp;
                                    if (int.TryParse(v.ToString(), out temp))
                                    {
                                        value = (T)(object)(temp == 0 ? false : true);
                                        found = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // If there is a problem accessing the registry print out an error message and keep going
            catch (Exception exception)
            {
                RegAndConfigHelper.PostDebugException("RegHelper.TryGetKeyValue()", false,
                    "Failed to read a registry entry." + Environment.NewLine +
                    "Registry hive=" + hive.ToString() +
                    ", subkey=" + subkeyPath +
                    ", name=" + name +
                    ", type=" + typeof(T).ToString(),
                    exception, true,
                    RegAndConfigHelper.PostInstErrorEnum.NoError);
            }

            return found;
        }


        #endregion TryGetKeyValue wrapper functions

        #region Support functions

        private static void CreateDefaultValue<T>(out T value)
        {
            if (typeof(T).IsArray)
            {
                value = (T)(object)Array.CreateInstance(typeof(T).GetElementType(), 0);
            }
            else if (typeof(T) == typeof(string))
            {
                value = (T)(object)String.Empty;
            }
            else if (typeof(T) == typeof(int) || typeof(T) == typeof(short))
            {
                value = Activator.CreateInstance<T>();
            }
            else if (typeof(T) == typeof(bool))
            {
                value = (T)(object)false;
            }
            else
            {
                throw new ArgumentException(typeof(T).ToString() + " type is not supported");
            }
        }

        private static string ValueToString<T>(T value)
        {
            if (typeof(T).IsArray)
            {
                var strings = new StringBuilder();
                Array arrayValue = (object)value as Array;

                if (arrayValue != null)
                {
                    foreach (object v in arrayValue)
                    {
                        if (strings.Length > 0)
                            strings.Append("|");

                        strings.Append(v.ToString());
                    }
                }

                return strings.ToString();
            }
            else
            {
                return value.ToString();
            }

        }

        /// <summary>
        /// Return the current state's product family
        /// </summary>
        /// <returns></returns>
        public static ProductFamilyEnum GetProductFamily()
        {
            return RegAndConfigHelper.GetProductFamily();
        }

        /// <summary>
        /// Gets the root search paths for the current product family.
        /// </summary>
        /// <returns>A string array of the paths to use for each base key.</returns>
        private static string[] GetRootSearchPath()
        {
            // Get the current product family
            ProductFamilyEnum productFamily = GetProductFamily();

            return GetRootSearchPath(productFamily);
        }

        /// <summary>
        /// The root search path is used if the subkey paths in the registry struct
        /// start with a backslash '\'.  It inserts the path at the beginning of the 
        /// path string to find the subkey.
        /// 
        /// We have to check the registry for a specific product family root first
        /// then check the Sa root if we don't find a path for the product family.
        /// </summary>
        /// <param name="prodFamily">The product family to get a root search path for.</param>
        /// <returns>List of registry key paths where the subkeys may be found.</returns>
        private static string[] GetRootSearchPath(ProductFamilyEnum prodFamily)
        {
            // Get the product for the current product family and configure
            // the roots in descending order of preference.
            switch (prodFamily)
            {
                case ProductFamilyEnum.SIGAN:
                    return SA_RootPaths;

                case ProductFamilyEnum.PNA:
                    return MSSA_RootPaths;

                case ProductFamilyEnum.EXA:
                    return MTRX_RootPaths;

                case ProductFamilyEnum.EMI:
                    return EMI_RootPaths;

                case ProductFamilyEnum.WCTS:
                case ProductFamilyEnum.WCDS:
                    return WCTS_RootPaths;

                case ProductFamilyEnum.ORACLE:
                    return PCINST_RootPaths;

                case ProductFamilyEnum.XAPP:
                    return XAPP_RootPaths;

                case ProductFamilyEnum.BSE:
                    return BSE_RootPaths;

                case ProductFamilyEnum.NFA:
                    return NFA_RootPaths;

                case ProductFamilyEnum.HANDHELD:
                    return HANDHELDXA_RootPaths;

                case ProductFamilyEnum.MXA:
                case ProductFamilyEnum.RCT:
                    return RCT_RootPaths;

                default:
                    RegAndConfigHelper.PostDebugWarning("RegHelper.GetRootSearchPath()", false,
                        string.Format("Missing entry for ProductFamilyEnum.{0}.\nPlease update code to add one.", prodFamily.ToString()),
                        RegAndConfigHelper.PostInstErrorEnum.NoError);
                    // Return the SA's paths as a default.
                    return SA_RootPaths;
            }
        }

        #endregion Support functions

        #region TryGetKeyValue functions

        /// <summary>
        /// Search for a value in all known root paths and output the
        /// first one found. 
        /// </summary>
        /// <typeparam name="T">The type of the value to fetch.</typeparam>
        /// <param name="subkey">The RegistryKeys enumeration value corresponding to the base subkey path.</param>
        /// <param name="name">The name of the value whose contents you are after.</param>
        /// <param name="value">The value returned from the key.</param>
        /// <returns>Returns true if the subkey or value was found in the registry, otherwise returns false.</returns>
        public static bool TryGetKeyValue<T>(RegistryKeys subkey, string name, out T value)
        {
            return TryGetKeyValue<T>(subkey, name, "", out value);
        }


        /// <summary>
        /// Search for a value in all known root paths and output the
        /// first one found and that wasn't excluded because the argument 
        /// "prodFamily" matched a string in the ProductFamilyEnum. 
        /// The found object will be cast to the generic type T.
        /// </summary>
        /// <typeparam name="T">The type of value to fetch.</typeparam>
        /// <param name="subkey">The RegistryKeys enumeration value corresponding to the base subkey path.</param>
        /// <param name="name">The name of the value whose contents you are after.</param>
        /// <param name="value">The value returned from the key.</param>
        /// <param name="prodFamily">ProductFamily value string ("SIGAN", "EMI", etc.)</param>
        /// <returns>Returns true if the subkey or value was found in the registry, otherwise returns false.</returns>
        /// <remarks>
        /// This overload allows you to force the product family search.
        /// The value in prodFamily String corresponds to the enum values in
        /// ProductFamilyEnum.
        /// </remarks>
        public static bool TryGetKeyValue<T>(RegistryKeys subkey, string name, string prodFamily, out T value)
        {
            // First set value to a default value in case the function fails.
            T defaultValue;
            CreateDefaultValue<T>(out defaultValue);

            return TryGetKeyValue<T>(subkey, name, prodFamily, out value, defaultValue);
        }
        
        /// <summary>
        /// Searches for the specified value (<paramref name="name"/>) contained at a known subkey location (<paramref name="subkey"/>).  
        /// This function will return true if the value is found in the registry and it will also set the <paramref name="value"/> in the 
        /// process.  
        /// </summary>
        /// <typeparam name="T">The data type of the value to be searched for.</typeparam>
        /// <param name="subkey">The RegistryKeys enumeration value corresponding to the subkey.</param>
        /// <param name="name">The name of value being searched for.</param>
        /// <param name="value">The out reference parameter that will receive the value found in the registry.</param>
        /// <returns>true if there was success in finding the specified <paramref name="name"/> at the known <paramref name="subkey"/>
        /// location in the registry, false if otherwise.</returns>
        public static bool TryGetKeyValue<T>(RegistryKeys subkey, string name, out T value, T defaultValue)
        {
            return TryGetKeyValue<T>(subkey, name, "", out value, defaultValue);
        }

        /// <summary>
        /// Find a key value in a specific product family or fallback registry path.
        /// </summary>
        /// <typeparam name="T">The RegistryKeys enumeration value corresponding to the subkey.</typeparam>
        /// <param name="subkey">The RegistryKeys enumeration value corresponding to the subkey.</param>
        /// <param name="name">The name of value being searched for.</param>
        /// <param name="prodFamily">ProductFamily value string ("SIGAN", "EMI", etc.)</param>
        /// <param name="value">The value found at the location in the registry.</param>
        /// <param name="defaultValue">Return this default value if the subkey isn't found.</param>
        /// <param name="use32BitView">The flag to specify whether to read the 32-bit registry.  Only applicable to 64-bit processes. </param>
        /// <returns>true if there was success in finding the specified value at the specified subkey location in the registry, 
        /// false if otherwise.</returns>
        /// <remarks>
        /// This overload allows you to force the product family search.
        /// The value in prodFamily String corresponds to the enum values in
        /// ProductFamilyEnum.
        /// 
        /// This function can be used to fetch an Applications or Option list.
        /// </remarks>
        public static bool TryGetKeyValue<T>(RegistryKeys subkey, string name, string prodFamily, 
            out T value, T defaultValue, bool use32BitView = false)
        {
            return TryGetKeyValue<T>(subkey, name, out value, defaultValue, use32BitView, null, prodFamily);
        }

        /// <summary>
        /// Searches the specified value (<paramref name="name"/>) contained within a secondary subkey folder 
        /// (<paramref name="subkey"/>) inside of a known subkey location (<paramref name="key"/>).
        /// </summary>
        /// <typeparam name="T">The data type of the value to be searched for.</typeparam>
        /// <param name="key">The RegistryKeys enumeration value corresponding to the key.</param>
        /// <param name="subkey">The secondary subkey folder inside of the known subkey location.</param>
        /// <param name="name">The name of value being searched for.</param>
        /// <param name="value">The out reference parameter that will receive the value found in the registry.</param>
        /// <param name="defaultValue">Return this default value if the subkey isn't found.</param>
        /// <returns>true if there was success in finding the specified value at the specified subkey location in the registry, false if otherwise.</returns>
        public static bool TryGetSubKeyValue<T>(RegistryKeys key, string name, string subkey, out T value, T defaultValue)
        {
            return TryGetSubKeyValue<T>(key, name, subkey, "", out value, defaultValue);
        }

        /// <summary>
        /// Searches within a specified subkey (<paramref name="subkey"/>) location in the registry for a specified value (<paramref name="name"/>).
        /// </summary>
        /// <typeparam name="T">The type of value to fetch.</typeparam>
        /// <param name="key">The RegistryKeys enumeration value corresponding to the base subkey path. </param>
        /// <param name="subkey">The key containing the value that you want to search for</param>
        /// <param name="name">The name of value being searched for</param>
        /// <param name="value">The out reference parameter that will receive the value found in the registry</param>
        /// <param name="prodFamily">ProductFamily value string ("SIGAN", "EMI", etc.)</param>
        /// <param name="defaultValue">Return this default value if the subkey isn't found.</param>
        /// <param name="use32BitView">The flag to specify whether to read the 32-bit registry.  Only applicable to 64-bit processes. </param>
        /// <returns>true if there was success in finding the specified value at the specified subkey location in the registry, false if otherwise.</returns>
        /// <remarks>
        /// This overload allows you to force the product family search.
        /// The value in prodFamily String corresponds to the enum values in
        /// ProductFamilyEnum.
        /// </remarks>
        public static bool TryGetSubKeyValue<T>(RegistryKeys key, string name, string subkey, string prodFamily,
                                                out T value, T defaultValue, bool use32BitView = false)
        {
            return TryGetKeyValue<T>(key, name, out value, defaultValue, use32BitView, subkey, prodFamily);
        }

        /// <summary>
        /// Searches the specified value (<paramref name="name"/>) contained within a secondary subkey folder 
        /// (<paramref name="subkey"/>) inside of a known subkey location (<paramref name="key"/>).  
        /// </summary>
        /// <typeparam name="T">The data type of the value to be searched for.</typeparam>
        /// <param name="key">The RegistryKeys enumeration value corresponding to the key.</param>
        /// <param name="subkey">The secondary subkey folder.inside of the known key location.</param>
        /// <param name="name">The name of value being searched for.</param>
        /// <param name="value">The out reference parameter that will receive the value found in the registry.</param>
        /// <returns>true if there was success in finding the specified <paramref name="name"/> within the 
        /// <paramref name="subkey"/> folder at the known <paramref name="key"/> location in the registry, false if otherwise.</returns>
        public static bool TryGetSubKeyValue<T>(RegistryKeys key, string name, string subkey, out T value, bool use32BitView = false)
        {
            return TryGetSubKeyValue<T>(key, name, subkey, "", out value, use32BitView);
        }

        /// <summary>
        /// Searches within a specified subkey folder (<paramref name="subkey"/>) location in the registry for a specified value (<paramref name="name"/>).
        /// </summary>
        /// <typeparam name="T">The type of value to fetch.</typeparam>
        /// <param name="key">The RegistryKeys enumeration value corresponding to the base subkey path. </param>
        /// <param name="subkey">The key containing the value that you want to search for</param>
        /// <param name="name">The name of value being searched for</param>
        /// <param name="value">The out reference parameter that will receive the value found in the registry</param>
        /// <param name="prodFamily">ProductFamily value string ("SIGAN", "EMI", etc.)</param>
        /// <param name="use32BitView">The flag to specify whether to read the 32-bit registry.  Only applicable to 64-bit processes. </param>
        /// <returns>true if there was success in finding the specified value at the specified subkey location in the registry, false if otherwise.</returns>
        /// <remarks>
        /// This overload allows you to force the product family search.
        /// The value in prodFamily String corresponds to the enum values in
        /// ProductFamilyEnum.
        /// </remarks>
        public static bool TryGetSubKeyValue<T>(RegistryKeys key, string name, string subkey, string prodFamily,
                                                out T value, bool use32BitView = false)
        {
            // First set value to a default value in case the function fails.
            T defaultValue;
            CreateDefaultValue<T>(out defaultValue);

            return TryGetKeyValue<T>(key, name, out value, defaultValue, use32BitView, subkey, prodFamily);
        }
        #endregion TryGetKeyValue functions

        #region Registry access functions

        /// <summary>
        /// Query the value of a registry key.
        /// </summary>
        /// <param name="subkey">RegistryKeys enumeration value for the subkey to query.</param>
        /// <param name="name">Registry key value name to seek.</param>
        /// <param name="value">Output value of key.</param>
        /// <param name="defaultValue">Return this default value if the subkey isn't found.</param>
        /// <param name="use32BitView">The flag to specify whether to read the 32-bit registry.  Only applicable to 64-bit processes. </param>
        /// <param name="secondarySubKey">An optional parameter to be used if you want to query a sub key of RegKeys.</param>
        /// <param name="prodFamily">The product family to use to search for the value.</param>
        /// <returns>Returns true registry value was found and value is set</returns>
        private static bool TryGetKeyValue<T>(RegistryKeys subkey, string name, out T value, T defaultValue, bool use32BitView, 
            string secondarySubKey = null, string prodFamily = "")
        {
            bool found = false;
            // First set value to a default value in case the function fails.
            value = defaultValue;

            // Get the product family
            ProductFamilyEnum productFamily;
            if (!string.IsNullOrEmpty(prodFamily))
            {
                try
                {
                    productFamily = (ProductFamilyEnum)Enum.Parse(typeof(ProductFamilyEnum), prodFamily, true);
                }
                catch (Exception e)
                {
                    RegAndConfigHelper.PostDebugWarning("RegHelper.TryGetKeyValue<T>", false,
                        string.Format("the parameter prodFamily is not a valid value, using: {0} with exception: {1}",
                        prodFamily, e.ToString()), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    productFamily = GetProductFamily();
                }
            }
            else
            {
                productFamily = GetProductFamily();
            }
  

            // Look in the configuration first.
            if (typeof(T) == typeof(string[]))
            {
                object retValue = null;

                if (name.Equals("ApplicationList"))
                {
                    retValue = ReadWriteConfig.GetApplicationList(productFamily);
                }
                else if (name.Equals("Options"))
                {
                    retValue = ReadWriteConfig.GetOptionList(productFamily);
                }
                else if (name.Equals("PagingFiles"))
                {
                    // No longer have a paging file section, so return false
                    // as we are too lazy to update all callers of this routine.
                    found = false; 
                }
                else
                {
                    RegAndConfigHelper.PostDebugError("TryGetKeyValue<string[]>", false,
                        "Configuration info for String[]s only supported for Application and Option List, please contact base xSA team.",
                        RegAndConfigHelper.PostInstErrorEnum.NoError);
                }

                if (retValue != null)
                {
                    value = (T)retValue;
                    found = true;
                }
            }
            else
            {
                if (secondarySubKey == null)
                {
                    found = ReadWriteConfig.TryGetSetting<T>(subkey.ToString(), name, out value, productFamily);
                }
            }


            // Use the densely numbered enum to fetch the subkey.
            if (!found)
            {
                // We didn't find it in the config file, look in the registry. 

                CreateDefaultValue<T>(out value);
                if (!keyDictionary.ContainsKey(subkey))
                {
                    RegAndConfigHelper.PostDebugError("RegHelper.TryGetKeyValue<T>",
                        false,
                        String.Format("RegistryKeys enum value {0} is missing required keyDictionary entry.", subkey.ToString()),
                        RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return found;
                }

                RegistryHive registryHive = RegistryHive.LocalMachine;
                string fullSubKey = string.Empty;

                // Retrieve the paths to search to find the value.
                //
                // We always retrieve an array of paths even if we're only searching for a value
                // in one particular path.  This is so that of the registry keys start with a
                // "root" character (i.e. '\') we can search all available paths in the correct order.

                string[] rootKeysOrdered = GetRootSearchPath(productFamily);

                // Iterate over the array of paths searching for the requested value.  This
                // check stops as soon as it finds the requested value.
                // This implements the current product family value priority default.
                foreach (string root in rootKeysOrdered)
                {
                    fullSubKey = CreateFullSubKey(subkey, root, secondarySubKey);

                    registryHive = keyDictionary[subkey].Hive;

                    // If you've found the value in the first path, you're done.
                    if (TryGetKeyValue<T>(registryHive, fullSubKey, name, out value, defaultValue, use32BitView))
                    {
                        if (RegAndConfigHelper.DebugSwitch.TraceVerbose)
                        {
                            Trace.WriteLine(
                                String.Format("RegHelper.TryGetKeyValue<{0}>('{1}', '{2}') found in {3}\\{4}",
                                    typeof(T).Name, keyDictionary[subkey].SubkeyPath, name, registryHive.ToString(), fullSubKey),
                                RegAndConfigHelper.DebugSwitch.DisplayName);
                        }

                        found = true;
                        break;
                    }
                    else
                    {
                        if (RegAndConfigHelper.DebugSwitch.TraceVerbose)
                        {
                            Trace.WriteLine(
                                String.Format("RegHelper.TryGetKeyValue<{0}>('{1}', '{2}') could not find in {3}\\{4}",
                                    typeof(T).Name, keyDictionary[subkey].SubkeyPath, name, registryHive.ToString(), fullSubKey),
                                RegAndConfigHelper.DebugSwitch.DisplayName);
                        }
                    }
                }

                if (RegAndConfigHelper.DebugSwitch.TraceInfo)
                {
                    Trace.WriteLine(String.Format("RegHelper.TryGetKeyValue<{0}>({1}\\{2}\\{3}) returning {4}, value={5}",
                        typeof(T).Name, GetHKeyAbbreviation(registryHive), fullSubKey, name, found.ToString(), ValueToString<T>(value)
                        ), RegAndConfigHelper.DebugSwitch.DisplayName);
                }
            }

            return found;
        }

        private static string CreateFullSubKey(RegistryKeys subkey, string regPath, string subKeyName = null)
        {
            string fullSubKey = keyDictionary[subkey].SubkeyPath.Trim();

            // Avoid confusion by prohibiting registry paths that start with '@'.
            RegAndConfigHelper.PostDebugWarning("RegHelper.CreateFullSubKey()", !fullSubKey.StartsWith("@"),
                                                "Don't allow registry paths to start with '@'.",
                                                RegAndConfigHelper.PostInstErrorEnum.NoError);

            // Make sure the full subkey can handle the trailing BACKSLASH if we are searching in subfolders of the original subkey
            if (subKeyName != null)
            {
                fullSubKey = fullSubKey + @"\" + subKeyName;
            }

            // This code will detect a path that starts with a BACKSLASH 
            // and prepends the base path to the string (i.e. "SOFTWARE\Keysight\SA").  
            // NOTE: The resulting registry path must exist on the UUT
            if (fullSubKey.StartsWith(@"\"))
            {
                // Look at all known product family roots at the registry
                // location corresponding to the given subkey.
                fullSubKey = regPath + fullSubKey;
            }

            return fullSubKey;
        }

        /// <summary>
        /// Query the value of a registry key.
        /// </summary>
        /// <param name="subkey">RegistryKeys enumeration value for the subkey to query.</param>
        /// <param name="keys">Array of string containing the key names for the <paramref name="subkey"/> value.</param>
        /// <param name="prodFamily">The product family to use to search for the value.</param>
        /// <param name="use32BitView">The flag to specify whether to read the 32-bit registry.  Only applicable to 64-bit processes. </param>
        /// <returns>true registry value was found and value is set</returns>
        public static bool TryGetSubKeyNames(RegistryKeys subkey, out string[] keys,
            string prodFamily = "", bool use32BitView = false)
        {
            return TryGetSubKeyNames(subkey, null, out keys, prodFamily, use32BitView);
        }

        /// <summary>
        /// Query the value of a registry key.
        /// </summary>
        /// <param name="subkey">RegistryKeys enumeration value for the subkey to query.</param>
        /// <param name="secondarySubKey">Extra folder at the end of the subkey to check</param>
        /// <param name="keys">Array of string containing the key names for the <paramref name="subkey"/> value.</param>
        /// <param name="prodFamily">The product family to use to search for the value.</param>
        /// <param name="use32BitView">The flag to specify whether to read the 32-bit registry.  Only applicable to 64-bit processes. </param>
        /// <returns>true registry value was found and value is set</returns>
        public static bool TryGetSubKeyNames(RegistryKeys subkey, string secondarySubKey, out string[] keys,
            string prodFamily = "", bool use32BitView = false)
        {
            keys = null;

            // Default to not founding anything.
            bool found = false;
            string fullSubKey = string.Empty;

            // Get the list of roots to search for the key values in.
            string[] rootKeysOrdered;

            // Get the product family
            if (!string.IsNullOrEmpty(prodFamily))
            {
                // Only when prodFamily is valid do we do the specified
                // search otherwise we just search the registry in the 
                // standard way.
                try
                {
                    ProductFamilyEnum productFamily = (ProductFamilyEnum)Enum.Parse(typeof(ProductFamilyEnum), prodFamily, true);
                    rootKeysOrdered = GetRootSearchPath(productFamily);
                }
                catch (Exception e)
                {
                    RegAndConfigHelper.PostDebugWarning("RegHelper.TryGetSubKeyNames<T>", false,
                        string.Format("the parameter prodFamily is not a valid value, using: {0} with exception: {1}",
                        prodFamily, e.ToString()), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    rootKeysOrdered = GetRootSearchPath();
                }
            }
            else
            {
                rootKeysOrdered = GetRootSearchPath();
            }

            // Iterate over the array of paths searching for the requested subkey.
            foreach (string root in rootKeysOrdered)
            {
                fullSubKey = CreateFullSubKey(subkey, root, secondarySubKey);

                // Wrap the registry access in a try/catch statement because if the registry key is missing it throws an exception.
                try
                {
                    using (RegistryKey top = OpenBaseKey(keyDictionary[subkey].Hive, use32BitView))
                    {
                        using (RegistryKey rk = top.OpenSubKey(fullSubKey))
                        {
                            if (rk != null)
                            {
                                keys = rk.GetSubKeyNames();
                                found = true;
                                break;
                            }
                        }
                    }
                }
                // If there is a problem accessing the registry, skip this path and keep going
                catch (Exception exception)
                {
                    Type type = exception.GetType();
                    if (type != typeof(ArgumentNullException) &&
                        type != typeof(ObjectDisposedException) &&
                        type != typeof(System.Security.SecurityException) &&
                        type != typeof(UnauthorizedAccessException) &&
                        type != typeof(IOException))
                    {
                        throw;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Sets key value to the registry
        /// </summary>
        /// <typeparam name="T">data type (string[], string, int32, int16 or bool are supported)</typeparam>
        /// <param name="subkey">RegistryKeys enumeration value to set.</param>
        /// <param name="name">name of the key</param>
        /// <param name="value">value to set</param>
        public static void SetKeyValue<T>(RegistryKeys subkey, string name, T value, 
            string prodFamily = "", bool use32BitView = false)
        {
            object regValue = value;
            ProductFamilyEnum productFamily;

            if (!string.IsNullOrEmpty(prodFamily))
            {
                try
                {
                    productFamily = (ProductFamilyEnum)Enum.Parse(typeof(ProductFamilyEnum), prodFamily, true);
                }
                catch (Exception e)
                {
                    RegAndConfigHelper.PostDebugWarning("RegHelper.TryGetKeyValue<T>", false,
                        string.Format("the parameter prodFamily is not a valid value, using: {0} with exception: {1}",
                        prodFamily, e.ToString()), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    productFamily = RegAndConfigHelper.GetProductFamily();
                }
            }
            else
            {
                productFamily = RegAndConfigHelper.GetProductFamily();
            }

            RegistryValueKind RegDataType;

            // Determine the registry data type to be set
            if (typeof(T) == typeof(string[]))
            {
                RegDataType = RegistryValueKind.MultiString;
            }
            else if (typeof(T) == typeof(string))
            {
                RegDataType = RegistryValueKind.String;
            }
            else if (typeof(T) == typeof(int))
            {
                RegDataType = RegistryValueKind.DWord;
            }
            else if (typeof(T) == typeof(short))
            {
                RegDataType = RegistryValueKind.DWord;
                short val = (short)(object)value;
                regValue = (int)val;
            }
            else if (typeof(T) == typeof(bool))
            {
                RegDataType = RegistryValueKind.DWord;
                int val = ((bool)(object)value) == true ? 1 : 0;
                regValue = val;
            }
            else
            {
                throw new ArgumentException(typeof(T).ToString() + " type is not supported");
            }

            RegSubKeyStruct regStruct = keyDictionary[subkey];
            if (regStruct.Hive == RegistryHive.CurrentUser)
            {
                // Use the densely numbered enum to fetch the subkey.
                if (!keyDictionary.ContainsKey(subkey))
                {
                    RegAndConfigHelper.PostDebugError("RegHelper.SetKeyValue<T>",
                        false,
                        String.Format("RegistryKeys enum value {0} is missing required keyDictionary entry.", subkey.ToString()),
                        RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }

                // We always retrieve an array of paths even if we're only searching for a value
                // in one particular path.  This is so that of the registry keys start with a
                // "root" character (i.e. '\') we can search all available paths in the correct order.

                string[] rootKeysOrdered = GetRootSearchPath(productFamily);

                // Get the first sub key, always use this one name when writing.
                string root = rootKeysOrdered[0];

                string fullSubKey = CreateFullSubKey(subkey, root);

                if (RegAndConfigHelper.DebugSwitch.TraceInfo)
                {
                    Trace.WriteLine(string.Format("RegHelper.SetKeyValue<{0}>({1}\\{2}\\{3}) value={4}",
                        typeof(T).Name, GetHKeyAbbreviation(keyDictionary[subkey].Hive), fullSubKey,
                        name, ValueToString<T>(value)), RegAndConfigHelper.DebugSwitch.DisplayName);
                }                

                // If there is a problem accessing the registry, report it and keep going
                try
                {
                    using (RegistryKey top = OpenBaseKey(keyDictionary[subkey].Hive, use32BitView))
                    {
                        using (RegistryKey rk = top.CreateSubKey(fullSubKey))
                        {
                            if (rk != null)
                            {
                                rk.SetValue(name, regValue, RegDataType);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    RegAndConfigHelper.PostDebugException("RegHelper.SetKeyValue()", false,
                        "Failed to write a registry entry." + Environment.NewLine +
                        "Registry hive=" + keyDictionary[subkey].Hive.ToString() +
                        ", subkey=" + fullSubKey +
                        ", name=" + name,
                        exception, true,
                        RegAndConfigHelper.PostInstErrorEnum.NoError);
                }
            }
            else
            {
                if (RegDataType != RegistryValueKind.MultiString)
                    ReadWriteConfig.SetSetting(subkey.ToString(), name, regValue.ToString(), productFamily);
                else if (name.Equals(ValueNames.Options))
                    ReadWriteConfig.SetOptionList(regValue as string[], productFamily);
                else
                    ReadWriteConfig.SetApplicationList(regValue as string[], productFamily);
            }
        }


        private static string GetHKeyAbbreviation(RegistryHive hive)
        {
            switch(hive)
            {
                case RegistryHive.LocalMachine:
                    return "HK_LM";

                case RegistryHive.CurrentUser:
                    return "HK_CU";

                case RegistryHive.CurrentConfig:
                    return "HK_CC";

                case RegistryHive.ClassesRoot:
                    return "HK_CR";

                case RegistryHive.Users:
                    return "HK_Users";

                case RegistryHive.DynData:
                    return "HK_Dyn";

                case RegistryHive.PerformanceData:
                    return "HK_Perf";

                default:
                    return hive.ToString();
            }
        }

        /// <summary>
        /// Get the last time a specific folder was modified
        /// </summary>
        /// <param name="subkey">RegistryKeys enumeration value for the subkey to query.</param>
        /// <param name="timeStampRegName">Registry key value name to seek.</param>
        /// <param name="dirPath">Path to directory whose last access time we want to know</param>
        /// <param name="actualLastModified">Last saved write DateTime</param>
        /// <returns>true if timestamp has changed, false if not</returns>
        public static bool IsFolderModified(RegistryKeys subkey, string timeStampRegName, string dirPath, out DateTime actualLastModified)
        {
            DirectoryInfo dInfo = new DirectoryInfo(dirPath);
            if (!dInfo.Exists)
            {
                RegAndConfigHelper.PostDebugError("RegHelper.IsFolderModified()", false, "'" + dInfo.FullName + "' not found",
                    RegAndConfigHelper.PostInstErrorEnum.NoError);
                actualLastModified = DateTime.MinValue;
                return false; // File doesn't exist, so return that nothing has changed
            }

            // The directory exists, so grab its DateTime
            actualLastModified = dInfo.LastWriteTime;

            // First set parsedRegString to a dummy value
            DateTime parsedRegString = DateTime.MinValue;

            // Now try to read the Application Folder Modified date from the registry.
            // If there is a problem reading from the registry, the function returns false,
            // in which case we want to return true.
            string value;
            bool retVal = TryGetKeyValue<string>(subkey, timeStampRegName, out value);
            retVal = DateTime.TryParse(value, out parsedRegString);


            // If there was a problem reading from the registry, return true
            if (retVal)
            {
                if (string.Compare(parsedRegString.ToString(), actualLastModified.ToString(), true) == 0)
                    return false; // Entries matched, so there is no need to update the list of applications
                else
                    return true; // Time stamps didn't match, so the application folder has been modified
            }
            else
                return true;
        }

        /// <summary>
        /// Search for a value in the SOFTWARE Keysight or Agilent location
        /// in selected registry hive (defaults to LocalMachine but can be
        /// ClassesRoot, CurrentConfig, CurrentUser or Users).
        /// </summary>
        /// <typeparam name="T">The type to retrieve from the registry.  Can be string[].  Otherwise
        /// the keyword 'as' is used to reference cast the returned value which could lead to a null
        /// object if the returned data type can't be cast to the required type.</typeparam>
        /// <param name="name">The name of the registry entry to read.</param>
        /// <param name="value">The out variable which receives the value or a default (null)
        /// if the search failed.</param>
        /// <param name="subkey">The subkey to add to the regsistry path.</param>
        /// <returns></returns>
        public static bool TryGetSoftwareSubKeyValue<T>(string name, out T value, string subkey = "")
        {
            T defaultValue;
            CreateDefaultValue<T>(out defaultValue);
            return TryGetSoftwareSubKeyValue<T>(name, out value, defaultValue, subkey);
        }

        /// <summary>
        /// Search for a value in the SOFTWARE Keysight or Agilent location
        /// in selected registry hive (defaults to LocalMachine but can be
        /// ClassesRoot, CurrentConfig, CurrentUser or Users).
        /// </summary>
        /// <typeparam name="T">The type to retrieve from the registry.  Can be string[].  Otherwise
        /// the keyword 'as' is used to reference cast the returned value which could lead to a null
        /// object if the returned data type can't be cast to the required type.</typeparam>
        /// <param name="name">The name of the registry entry to read.</param>
        /// <param name="value">The out variable which receives the value or a default (null)
        /// if the search failed.</param>
        /// <param name="defaultValue">Return this default value if the explicit subkeys aren't found.</param>
        /// <param name="subkey">The subkey to add to the regsistry path.</param>
        /// <param name="hive">Which registry hive to look in.</param>
        /// <returns></returns>
        public static bool TryGetSoftwareSubKeyValue<T>(string name, out T value, T defaultValue, string subkey = "", 
            RegistryHive hive = RegistryHive.LocalMachine)
        {
            value = defaultValue;

            string keysightRoot = @"SOFTWARE\Keysight\";
            string agilentRoot = @"SOFTWARE\Agilent\";

            // Search for Keysight
            string fullSubKey = keysightRoot + @"\" + subkey;
            if (TryGetKeyValue<T>(hive, fullSubKey, name, out value, defaultValue, false))
            {
                return true;
            }

            // Search for Agilent
            fullSubKey = agilentRoot + @"\" + subkey;
            if (TryGetKeyValue<T>(hive, fullSubKey, name, out value, defaultValue, false))
            {
                return true;
            }

            return false;

        }
        /// <summary>
        /// Get the names of the sub keys from the SOFTWARE Keysight or Agilent registry location.
        /// </summary>
        /// <param name="subkeyNames">The out parameter that gets the subkey names.</param>
        /// <param name="subkey">The optional subkey to search for.  If not used or null,
        /// just search under the SOFTWARE Keysight or Agilent location.</param>
        /// <returns>true if the function succeeded, otherwise false.  If it returns
        /// false, subkeyNames is null.</returns>
        public static bool TryGetSoftwareSubKeyNames(out string[] subkeyNames, string subkey = null)
        {
            subkeyNames = null;

            if (TryGetSubKeyNames(RegistryKeys.SoftwareKeysight, subkey, out subkeyNames))
            {
                return true;
            }

            return TryGetSubKeyNames(RegistryKeys.SoftwareAgilent, subkey, out subkeyNames);
        }

        /// <summary>
        /// Opens the base key of the given hive, using the 32-bit registry view
        /// when requested from a 64-bit process.
        /// </summary>
        /// <param name="hive">The registry hive to open.</param>
        /// <param name="use32BitView">The flag to specify whether to read the 32-bit registry.  Only applicable to 64-bit processes. </param>
        /// <returns>The opened base key.</returns>
        private static RegistryKey OpenBaseKey(RegistryHive hive, bool use32BitView)
        {
            RegistryView view = (Environment.Is64BitProcess && use32BitView) ? RegistryView.Registry32 : RegistryView.Default;
            return RegistryKey.OpenBaseKey(hive, view);
        }

        #endregion Registry access functions

        #region RegSubKeyStruct

        /// <summary>
        /// Struct used to store base registry path to be referenced by RegistryKeys enumeration and retrieved from keyDictionary.
        /// </summary>
        private struct RegSubKeyStruct
        {
            /// <summary>
            /// Variable to hold the hive
            /// </summary>
            private RegistryHive _hive;

            /// <summary>
            /// variable to hold the path.
            /// </summary>
            private string _subkeyPath;

            /// <summary>
            /// Initializes a new instance of the <see cref="RegSubKeyStruct"/> struct.
            /// </summary>
            /// <param name="hive">The registry hive.</param>
            /// <param name="subkeyPath">The subkey path.</param>
            public RegSubKeyStruct(RegistryHive hive, string subkeyPath)
            {
                _hive = hive;
                _subkeyPath = subkeyPath;
            }

            /// <summary>
            /// Gets the RegistryHive.
            /// </summary>
            /// <value>
            /// The hive.
            /// </value>
            public RegistryHive Hive
            {
                get { return _hive;}
            }

            /// <summary>
            /// Gets the subkey path.
            /// </summary>
            /// <value>
            /// The subkey path.
            /// </value>
            public string SubkeyPath
            {
                get { return _subkeyPath;}
            }
        }


        #endregion RegSubKeyStruct


        #endregion Methods
    }
}

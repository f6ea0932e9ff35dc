/*
 * Holds shared definitions for instrument configuration: an enumeration naming the registry
 * locations to read, a static class of constant names, port numbers, file names and relative
 * install folders, and the IRacHelper contract for posting debug warnings, errors, exceptions and
 * status. None of these members carry logic. The constants are combined at compile time, and the
 * folder constants are built from smaller pieces so each vendor and series folder name is spelled
 * in only one place.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Linq;

using Keysight.SA.InstConfInterfaces;



namespace Xsa.InstConfiguration
    {//   nested 1
    /// <summary>
    /// registry keys to read for the SA instrumnet or SA application.
    /// </summary>
    public enum RegistryKeys
        {//     nested  2
        /// <summary>
        /// Members take implicit values starting at 0 in declaration order, so inserting or
        /// reordering one shifts the numeric value of every member after it.
        /// </summary>
        SoftwareAgilent,            // .../SOFTWARE/Agilent
        SoftwareKeysight,           // .../SOFTWARE/Keysight
        CurrentUser_Keysight,           // .../CurrentUser/Keysight
        ExplorerKey,                    // ../Software/Microsoft/Windows/CurrentVersion/Explorer
        xRoot,                          // ../Keysight/<Product family>
        Applications,                   // ../Keysight/<Product family>/Applications
        DiagnosticKey,                  // ../Agilent/<Product family>/Diagnostic
        APP_EdgeGSM,                    // ../Keysight/<Product family>/Applications/EdgeGSM
        APP_WcdmaEHspaEnable,           // ../Keysight/<Product family>/Applications/WCDMA-EHSPA/Enable
        APP_PNOISE,                     // ../Keysight/<Product family>/Applications/PNOISE
        Licenses_Installed,             // ../Keysight/<Product family>/licenses/Installed
        License,                        // ../Keysight/<Product family>/license
        CurrentUser_License,            // .../CurrentUser/Keysight/license
        GPSA,                           // ../Keysight/<Product family>/GPSA
        SCPI,                           // ../Keysight/<Product family>/SCPI
        Physics,                        // ../Keysight/<Product family>/Physics
        OF,                             // .../Keysight/<Product family>/Applications/OpenFramework
        MRUFile,                        // every application or instrument firmware has an MRU file
        StateFactoryGenerator,          // state factory generator undernearth the xSA installation

        /// <summary>
        /// The blank line only groups members; numbering continues without a gap, so
        /// VSA_Installation follows StateFactoryGenerator directly.
        /// </summary>
        VSA_Installation,               // .../Keysight/SA/Applications/VectorSignalAnalysis/Installation
        VSA_Setup,                      // .../Keysight/Setup/SA/Applications/VectorSignalAnalysis
        VSA_Vector,                     // .../Keysight/Setup/SA/Applications/VectorSignalAnalysis/'VectorVersion'
        AdminLoginRequired,             // ../Keysight/<Product family>/AdminLoginRequired
        Version,                        // .../Keysight/<Product family>/Version
        IO_Libraries,                   // .../Keysight/IO_Libraries
        CDF,                            // ../Keysight/<Product family>/CDF
        PtpConstants,                   // ../Keysight/<Product family>/PtpConstants
        InstrumentOSversion,            // ../Keysight/<Product family>/InstrumentOSversion
        SystemMemoryManagement,         // ../Keysight/<Product family>/SystemMemoryManagement
        FPGA                            // ../Keysight/<Product family>/FPGA
        }//    nested  2

    /// <summary>
    /// Because these are const fields, their values are copied into any assembly that references
    /// them when it is compiled, so a changed public value takes effect there only after that
    /// assembly is rebuilt.
    /// </summary>
    public static class XsaConfigConstants
        {//    nested  2
        public const int Ver_SingleFile = 0;
        public const int Ver_ByFamily = 1;      //  in separate files and with "Instrument" element
        /// <summary>
        /// Ver_HighestKnown equals Ver_ByFamily, the newer of the two version numbers defined here.
        /// </summary>
        public const int Ver_HighestKnown = 1;

        public const string SingleInstanceConfigName = "SingleInstance"; // default process configuration name
        public const string NotAvailableConfig = "NotAvailableConfig";
        public const string NotApplicableConfig = "N/A";
        public const string NotApplicableSerialNumber = "NA00000000";

        public const int DefaultTelnetPort = 5023;
        public const int DefaultSocketPort = 5025;

        public const string DefaultStandaloneAppName = "<Default>";

        /// <summary>
        /// File names are composed from these parts: for example DefaultFileBaseName plus
        /// InstrumentFileExt gives xSAInst + Config.xml = xSAInstConfig.xml, the same text as
        /// DefaultInstrumentFilename.
        /// </summary>
        internal const string DefaultFileBaseName = "xSAInst";

        internal const string XmlExt = ".xml";
        internal const string InstrumentFileExt = "Config.xml";
        internal const string DefaultAppFilename = "DefaultXAppConfig.xml";

        // Default install folders
        internal const string AgilentRelativePath = @"Agilent";
        internal const string KeysightRelativePath = @"Keysight";
        internal const string XSeriesInstRelativePath = @"X-Series Instrument";
        internal const string XSeriesAppRelativePath = @"X Application Series";
        
        /// <summary>
        /// Each combined path joins a vendor folder and a series folder with a backslash, for
        /// example Keysight + \ + X-Series Instrument gives Keysight\X-Series Instrument; the
        /// results have no leading or trailing separator, so they are relative to whatever root
        /// they are appended to.
        /// </summary>
        internal const string AgilentXSeriesInstRelativePath = AgilentRelativePath + @"\" + XSeriesInstRelativePath;
        internal const string AgilentXSeriesAppRelativePath = AgilentRelativePath + @"\" + XSeriesAppRelativePath;
        internal const string KeysightXSeriesInstRelativePath = KeysightRelativePath + @"\" + XSeriesInstRelativePath;
        internal const string KeysightXSeriesAppRelativePath = KeysightRelativePath + @"\" + XSeriesAppRelativePath;

        public const string DefaultInstrumentFilename = "xSAInstConfig.xml";
        }//    nested  2

    /// <summary>
    /// Implementers supply the debug channel: DebugSwitch is a System.Diagnostics TraceSwitch,
    /// whose Level reports the configured trace level, and each Post method takes the code segment,
    /// message text and a RegAndConfigHelper.PostInstErrorEnum value.
    /// </summary>
    public interface IRacHelper
        {
        TraceSwitch DebugSwitch { get; }
        void OnProductNameValueAccessError(string unknownMsg);
        void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        /// <summary>
        /// PostDebugException additionally takes the caught exception and an assert flag ahead of
        /// the error value.
        /// </summary>
        void PostDebugException(string codeSegment, string msg, Exception ex, bool assert,
                        RegAndConfigHelper.PostInstErrorEnum postInstError);
        void ReportDebugStatus(string codeSegment, string msg);
        }

    }//   nested 1

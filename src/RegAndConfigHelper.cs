/*
 * Works out which product family the instrument belongs to and routes diagnostic messages to a
 * replaceable handler. GetProductFamily tries three sources in turn: the loaded configuration
 * object, then secure storage, then a registry value. If none of them gives a model number it
 * returns EXA. Only a family found through the configuration object is cached, and StaticReset
 * clears that cache along with any injected handler. All tracing and posting goes through
 * Implementation, which is DefaultDebugHelper unless a caller assigns another IRacHelper.
 */
using System;
using System.Text;

using Microsoft.Win32;

using Keysight.SA.Ccl.Pal;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration {
    /// <summary>
    /// Begins to insulate these assemblies from a particular set of sources for registry and configuration helpers
    /// </summary>
    public static class RegAndConfigHelper {
        /// <summary>
        /// These codes are passed through to the IRacHelper unchanged; DefaultDebugHelper only
        /// prints them inside square brackets at the start of the message.
        /// </summary>
        public enum PostInstErrorEnum { NoError, ExecutionError, ParameterError, SettingsConflict, InvalidFormat, FileNameError, FileNameNotFound, MediaProtectedError };

        /// <summary>
        /// This is the fallback handler, created once per process and returned whenever no handler
        /// has been assigned.
        /// </summary>
        private static IRacHelper _defaultImplementation = new DefaultDebugHelper();
        private static IRacHelper _implementation = null;

        /// <summary>
        /// Assigning null makes the getter return the default helper again, so callers never get a
        /// null handler from this property.
        /// </summary>
        public static IRacHelper Implementation {
            get {
                if (_implementation != null) {
                    return _implementation;
                } else {
                    return _defaultImplementation;
                }
            }
            set {
                _implementation = value;
            }
        }

        //
        // NOTE: This value is cached for speed
        //
        private static ProductFamilyEnum _cachedProductFamily = ProductFamilyEnum.EXA;
        /// <summary>
        /// Only the configuration-object branch of GetProductFamily sets this flag, so results from
        /// secure storage or the registry are looked up again on every call.
        /// </summary>
        private static bool _productFamilyIsCached = false;
        
        /// <summary>
        /// This delegates to the current handler, so replacing Implementation also changes which
        /// switch decides whether the verbose traces below are written.
        /// </summary>
        public static System.Diagnostics.TraceSwitch DebugSwitch {
            get { return Implementation.DebugSwitch; }
        }
        
        /// <summary>
        /// Registering with the resetter lets a central reset clear this class's cache and injected
        /// handler along with those of other types.
        /// </summary>
        static RegAndConfigHelper() {
            InstConfigStaticResetter.Register(typeof(RegAndConfigHelper), StaticReset);
        }
        
        /// <summary>
        /// Clearing the flag is enough to invalidate the cache: the stale _cachedProductFamily is
        /// not read again until a later lookup sets the flag.
        /// </summary>
        public static void StaticReset() {
            _productFamilyIsCached = false;
            _implementation = null;
        }
        
        // =================================================================================
        // Returns the product family.  Falls back to "EXA".
        // =================================================================================
        public static ProductFamilyEnum GetProductFamily() {
            ProductFamilyEnum family = ProductFamilyEnum.EXA;

            // A cache hit skips every source, including ones that may have changed since the value
            // was stored.
            if (_productFamilyIsCached) {
                if (DebugSwitch.TraceVerbose) {
                    System.Diagnostics.Trace.WriteLine(
                        string.Format("RegAndConfigHelper.GetProductFamily() returning cached value {0}",
                            _cachedProductFamily.ToString()),
                            DebugSwitch.DisplayName);
                }
                return _cachedProductFamily;
            }

            // Prefer 2020 configuration objects
            try {
                // First tier. Any exception in this block is swallowed by the empty catch, and
                // control falls through to the secure-storage tier.
                if (XsaConfiguration.IsLoaded) {
                    IxSAConfiguration theConfig = XsaConfiguration.Instance;
                    if (theConfig != null) {
                        // Ensure that we have access to the secure storage, or it's a simulator
                        // before we pull the model number out of that property
                        if (!theConfig.IsControllerSecureStorageInitialized 
                            && theConfig.PhysicsImplementation != PhysicsImplementationEnum.NullPhysics) {
                            // This returns early without caching, so a later call tries the
                            // configuration again once secure storage has been initialized. A
                            // configuration with NullPhysics skips this check and goes on to read
                            // ModelNumber.
                            return ProductFamilyEnum.EXA;
                        }

                        String modelNumber = theConfig.ModelNumber;
                        // A null or empty model number is not cached and falls through to the
                        // secure-storage tier.
                        if (!string.IsNullOrEmpty(modelNumber)) {
                            family = ProductNames.GetProductFamilyFromModelNumber(
                                modelNumber.ToUpper(), OnProductNameValueAccessError);

                            if (DebugSwitch.TraceVerbose) {
                                System.Diagnostics.Trace.WriteLine(
                                    string.Format("RegAndConfigHelper.GetProductFamily() from XsaConfiguration model number {0}, returning {1}",
                                            modelNumber, family.ToString()),
                                    DebugSwitch.DisplayName);
                            }

                            // Only this tier writes the cache, so later calls return here through
                            // the cached branch.
                            _cachedProductFamily = family;
                            _productFamilyIsCached = true;

                            return family;
                        }
                    }
                }
            } catch {}

            // If the config is not usable, fall back on the SecureStorage
            try {
                String modelNumber = SecureStorage.ModelNumber;
                // Second tier. It accepts the value only if storage reports it as valid and the
                // string is neither empty nor "0"; otherwise it goes on to the registry.
                if (SecureStorage.IsModelNumberValid
                    && !String.IsNullOrEmpty(modelNumber) && modelNumber != "0") {

                    // There is a degenerate condition where SecureStorage.ModelNumber will return the serial number.
                    if (modelNumber == "PCSERNO") {
                        // If the model number equals this literal, the code tries the instrument
                        // property instead. If TryGetInstrumentProperty fails, the literal itself
                        // is mapped.
                        String tempModelNumber = null;
                        if (SecureStorage.TryGetInstrumentProperty(Keysight.SA.Ccl.ConfigFile.SecureStorageFieldKey.ModelNumber, out tempModelNumber)) {
                            modelNumber = tempModelNumber;
                        }
                    }

                    // The family found here is returned without being cached.
                    family = ProductNames.GetProductFamilyFromModelNumber(
                        modelNumber.ToUpper(), OnProductNameValueAccessError);

                    if (DebugSwitch.TraceVerbose) {
                        System.Diagnostics.Trace.WriteLine(
                            string.Format("RegAndConfigHelper.GetProductFamily() from SecureStorage model number {0}, returning {1}",
                                    modelNumber, family.ToString()),
                            DebugSwitch.DisplayName);
                    }

                    return family;
                }
            } 
            catch (System.Exception ex) { 
                // This Trace.WriteLine is not gated by the switch level, so secure-storage
                // failures are always written out; after that the registry tier is tried.
                System.Diagnostics.Trace.WriteLine(
                    string.Format("RegAndConfigHelper.GetProductFamily() {0} getting model number from SecureStorage: {1}", ex.GetType(), ex.Message),
                    DebugSwitch.DisplayName);
            }

            // Third tier. If no string value is found, modelName keeps this placeholder; it only
            // appears in the trace message, and family stays EXA.
            string modelName = "EXA"; // An invalid value
            bool shouldUseValue = false; // Indicates if the value should be used
            RegistryKey key = null;
            try {
                // The key should always exist
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Agilent\SA");
                if (key != null) {
                    // Only a string value is accepted. A value of any other registry type, or a
                    // missing value, leaves shouldUseValue false.
                    object val = key.GetValue("ModelName");
                    // If it's a string, the key has been written into registry
                    if (val != null && val is string) {
                        modelName = (string)val;
                        shouldUseValue = true;
                    }
                }
            }
            catch (System.Exception regEx) {
                // The condition argument is false, so this is always posted, with assert set to
                // true.
                PostDebugException("RegAndConfigHelper.GetProductFamily()",
                    false,
                    "Failed to read a registry entry." + Environment.NewLine
                    + "Registry root=" + Registry.LocalMachine.Name + ", subkey=" + @"SOFTWARE\Agilent\SA"
                        + ", name=ModelName, type=string",
                    regEx, true);
            }
            finally {
                // Closing the key in finally releases the registry handle even when reading the
                // value throws.
                if (key != null) {
                    key.Close();
                    key = null;
                }
            }

            // The registry holds a model name, so it needs two lookups (name to number, then
            // number to family). Unlike the other tiers, no ToUpper is applied here.
            if (shouldUseValue) {
                string modelNumber = ProductNames.GetModelNumberFromModelName(modelName, OnProductNameValueAccessError);
                family = ProductNames.GetProductFamilyFromModelNumber(modelNumber, OnProductNameValueAccessError);
            }

            if (DebugSwitch.TraceVerbose) {
                System.Diagnostics.Trace.WriteLine(
                    string.Format("RegAndConfigHelper.GetProductFamily() from registry name={0}, returning {1}", 
                            modelName, family.ToString()),
                    DebugSwitch.DisplayName);
            }

            return family;
        }

        /// <summary>
        /// This method is passed as the error callback to the ProductNames lookups above and
        /// forwards each message to the current handler.
        /// </summary>
        public static void OnProductNameValueAccessError(string unknownMsg) {
            Implementation.OnProductNameValueAccessError(unknownMsg);
        }

        //
        // Direct calls to the underlying service -- should be used only
        // if neccessary by actual assembly users.
        //
        public static void PostDebugWarning(string codeSegment,
                                            bool condition,
                                            string msg,
                                            PostInstErrorEnum postInstError = PostInstErrorEnum.NoError)
        {
            // The condition works like an assertion: true means everything is fine and nothing is
            // posted; only false reaches the handler.
            if (condition) { return; }

            Implementation.PostDebugWarning(codeSegment, msg, postInstError);
        }

        public static void PostDebugError(string codeSegment,
                                          bool condition,
                                          string msg,
                                          PostInstErrorEnum postInstError = PostInstErrorEnum.NoError)
        {
            // As with warnings, a true condition suppresses the error entirely.
            if (condition) { return; }

            Implementation.PostDebugError(codeSegment, msg, postInstError);
        }

        public static void PostDebugException(string codeSegment,
                                              bool condition,
                                              string msg,
                                              Exception ex,
                                              bool assert = true,
                                              PostInstErrorEnum postInstError = PostInstErrorEnum.NoError)
        {
            // With a true condition nothing is posted; otherwise the exception, assert flag and
            // error code all go to the handler.
            if (condition) { return; }

            Implementation.PostDebugException(codeSegment, msg, ex, assert, postInstError);
        }

        /// <summary>
        /// Unlike the Post methods, this has no condition and always forwards.
        /// </summary>
        public static void ReportDebugStatus(string codeSegment, string msg) {
            Implementation.ReportDebugStatus(codeSegment, msg);
        }
    };

    #region Test/Tools Private Classes

    /// <summary>
    /// Default handler that writes every message with Trace.WriteLine, using the switch's display
    /// name as the category; it never checks the switch level itself.
    /// </summary>
    class DefaultDebugHelper : IRacHelper {
        /// <summary>
        /// TraceSwitch reads its level from the application configuration under this name and
        /// defaults to Off, so verbose traces stay off unless configured.
        /// </summary>
        private System.Diagnostics.TraceSwitch m_debug = new System.Diagnostics.TraceSwitch(
            "RegAndConfigHelper", "Control debug output from XSA.InstConfiguration utilities");

        public System.Diagnostics.TraceSwitch DebugSwitch { get { return m_debug; } }

        public void OnProductNameValueAccessError(String unknownMsg) {
            System.Diagnostics.Trace.WriteLine(unknownMsg, DebugSwitch.DisplayName);
        }

        // =================================================================================
        // Default handlers that write to the trace output
        // =================================================================================
        public void PostDebugWarning(string codeSegment,
                                     string msg,
                                     RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // For example, ExecutionError, "Foo" and "bad" produce "[ExecutionError] Foo: bad".
            System.Diagnostics.Trace.WriteLine(string.Format("[{0}] {1}: {2}", postInstError,
                codeSegment, msg), DebugSwitch.DisplayName);
        }

        public void PostDebugError(string codeSegment,
                                   string msg,
                                   RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // This uses the same layout as warnings, so errors and warnings can only be told apart
            // by their text.
            System.Diagnostics.Trace.WriteLine(string.Format("[{0}] {1}: {2}", postInstError,
                codeSegment, msg), DebugSwitch.DisplayName);
        }

        public void PostDebugException(string codeSegment,
                                       string msg,
                                       Exception ex,
                                       bool assert,
                                       RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            StringBuilder messageBuff = new StringBuilder();

            messageBuff.Append(codeSegment + ": " + msg);
            // With a null exception only "codeSegment: msg" is written; otherwise the exception
            // type and message follow on one line and the stack trace on the next.
            if (ex != null) {
                messageBuff.Append(Environment.NewLine).Append(ex.GetType().ToString() + ", " + ex.Message);
                messageBuff.Append(Environment.NewLine).Append(ex.StackTrace);
            }

            string theMessage = messageBuff.ToString();
            System.Diagnostics.Trace.WriteLine(theMessage, DebugSwitch.DisplayName);
        }

        public void ReportDebugStatus(string codeSegment, string msg) {
            // Status lines have no error-code prefix, only "codeSegment: msg".
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: {1}",
                codeSegment, msg), DebugSwitch.DisplayName);
        }
    }

    #endregion
}

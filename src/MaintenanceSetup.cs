/*
 * Registers named challenge-code keys with ChallengeCodeEntry and tracks which challenge-code and
 * auth-key setups have completed. The static constructor handles all three challenge-code keys and
 * then sets their flags. Auth keys are added on demand through SetupAuthKey, and their flags
 * change only through explicit calls to the SetAuth*Done methods.
 */
using Keysight.SA.Ccl;

namespace Xsa.InstConfiguration
{
    internal static class MaintenanceSetup
    {
        internal const string SecStorageMaintenanceName = "xSAInstConfig-ss";

        internal const string XsaConfigMaintenanceName = "xSAInstConfig-inst";

        internal const string XsaConfigTestName = "xSAConfig-test";

        internal static bool ChallengeCodeSSSetupDone { get; private set; }

        internal static bool ChallengeCodeInstSetupDone { get; private set; }

        internal static bool ChallengeCodeInstTestSetupDone { get; private set; }

        internal static bool AuthKeySSSetupDone { get; private set; }

        internal static bool AuthKeyInstSetupDone { get; private set; }

        internal static bool AuthKeyInstTestSetupDone { get; private set; }

        /// <summary>
        /// Runs once, before the first member of the class is used; the three challenge-code flags
        /// are set true even when every key was already registered.
        /// </summary>
        static MaintenanceSetup()
        {
            SetupCCKey(SecStorageMaintenanceName, MangledKeyConstants.Key8_HI, MangledKeyConstants.Key8_BF);
            SetupCCKey(XsaConfigMaintenanceName, MangledKeyConstants.Key9_HI, MangledKeyConstants.Key9_BF);
            SetupCCKey(XsaConfigTestName, MangledKeyConstants.Key7_HI, MangledKeyConstants.Key7_BF);

            ChallengeCodeInstSetupDone = true;
            ChallengeCodeSSSetupDone = true;
            ChallengeCodeInstTestSetupDone = true;
        }

        internal static void SetupAuthKey(string name, int[] ifKey, byte[] brKey) 
        {
            // Skips names that are already registered, so repeated calls with the same name keep
            // the first key added.
            if (!AuthenticationService.HasKeyEntry(name))
            {
                AuthenticationService.AddKey(name, ifKey, brKey);    
            }            
        }

        private static void SetupCCKey(string name, int[] hi, byte[] bf) 
        {
            // A fresh value is drawn on every call, including when the key already exists and the
            // value goes unused.
            int alignment = KeyMangler.GenericRandomSequence.Next();
            if (!ChallengeCodeEntry.KeyExists(name))
            {
                ChallengeCodeEntry.AddKey(name, alignment, hi, bf);
            }
        }

        internal static void SetAuthSSDone() 
        {
           AuthKeySSSetupDone = true;
        }

        internal static void SetAuthInstDone() 
        {
            AuthKeyInstSetupDone = true;
        }

        internal static void SetAuthInstTestDone() 
        {
            AuthKeyInstTestSetupDone = true;
        }

    }
}

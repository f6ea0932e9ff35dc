// Stand-in for the secure storage part of the Keysight.SA.Ccl assembly, which can't be had:
// the instrument's secure storage is a device, so this keeps its fields in memory. It starts
// unprogrammed (a field reads "0" and is not valid); SSFile.SetValues programs it, as the factory would.
using System.Collections.Generic;
using Keysight.SA.Ccl.ConfigFile;

namespace Keysight.SA.Ccl.ConfigFile
{
    public enum SecureStorageFieldKey { ModelNumber, SerialNumber, MfgModelId }
}

namespace Keysight.SA.Ccl.Pal
{
    public static class SecureStorage
    {
        internal static readonly Dictionary<SecureStorageFieldKey, string> Fields = new Dictionary<SecureStorageFieldKey, string>();

        /// <summary>Nothing to reload: the fields live in this process.</summary>
        public static void Refresh()
        {
        }

        public static string ModelNumber { get { return Read(SecureStorageFieldKey.ModelNumber); } }

        public static string SerialNumber { get { return Read(SecureStorageFieldKey.SerialNumber); } }

        public static bool IsModelNumberValid { get { return IsValid(SecureStorageFieldKey.ModelNumber); } }

        public static bool IsSerialNumberValid { get { return IsValid(SecureStorageFieldKey.SerialNumber); } }

        public static bool TryGetInstrumentProperty(SecureStorageFieldKey key, out string value)
        {
            value = Read(key);
            return IsValid(key);
        }

        private static string Read(SecureStorageFieldKey key)
        {
            string value;
            return Fields.TryGetValue(key, out value) ? value : "0";
        }

        private static bool IsValid(SecureStorageFieldKey key)
        {
            string value = Read(key);
            return !string.IsNullOrEmpty(value) && value != "0";
        }
    }
}

namespace Keysight.SA.Ccl
{
    public abstract class SecureStorageKey
    {
        internal SecureStorageFieldKey Field { get; set; }
    }

    /// <summary>Key of a field in the instrument's own secure storage.</summary>
    public class InstSSKey : SecureStorageKey
    {
        public InstSSKey(SecureStorageFieldKey field)
        {
            Field = field;
        }
    }

    public class SecureStorageMaintenace
    {
        public SecureStorageFile SSFile { get; } = new SecureStorageFile();
    }

    public class SecureStorageFile
    {
        public bool TryGetValue(SecureStorageKey key, out string value)
        {
            return Pal.SecureStorage.Fields.TryGetValue(key.Field, out value);
        }

        public bool SetValues(List<KeyValuePair<SecureStorageKey, string>> data)
        {
            foreach (KeyValuePair<SecureStorageKey, string> entry in data)
                Pal.SecureStorage.Fields[entry.Key.Field] = entry.Value;
            return true;
        }
    }
}

/*
 * Static helpers turn an optional attribute into a typed value. Each returns false when the
 * attribute is missing or its text does not parse, and then leaves the out value at a fallback.
 */
using System;
using System.Xml;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Reads typed values from configuration file attributes. Each method says whether
    /// the attribute held a usable value.
    /// </summary>
    internal static class XmlParseUtil
    {
        internal static bool TryGetStringValue(XmlAttribute attr, bool mustHaveValue, out string value)
        {
            value = (attr == null) ? string.Empty : attr.Value;
            // An empty attribute passes only when mustHaveValue is false; a missing one always
            // fails with an empty string.
            return (attr != null) && !(mustHaveValue && string.IsNullOrEmpty(value));
        }

        internal static bool TryGetIntValue(XmlAttribute attr, out int value)
        {
            value = 0;
            // A missing or unparseable attribute leaves the value at 0.
            return (attr != null) && int.TryParse(attr.Value, out value);
        }

        internal static bool TryGetBoolValue(XmlAttribute attr, out bool value)
        {
            value = false;
            return (attr != null) && bool.TryParse(attr.Value, out value);
        }

        internal static bool TryGetEnumValue<T>(XmlAttribute attr, out T value, T defaultValue) where T : struct
        {
            // Matching ignores case, and IsDefined rejects numeric text such as "7" that parses
            // but names no member.
            if ((attr != null) && Enum.TryParse(attr.Value, true, out value) && Enum.IsDefined(typeof(T), value))
            {
                return true;
            }
            value = defaultValue;
            return false;
        }
    }
}

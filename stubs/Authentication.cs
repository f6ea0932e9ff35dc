// Stand-in for the authentication part of the Keysight.SA.Ccl assembly, which can't be had.
// The maintenance gate is a licence check and stays shut here: there is no key material,
// no challenge code is ever generated and no authorization code is ever valid.
using System;
using System.Collections.Generic;

namespace Keysight.SA.Ccl
{
    public static class MangledKeyConstants
    {
        public static readonly int[] Key7_HI = new int[0], Key8_HI = new int[0], Key9_HI = new int[0];
        public static readonly byte[] Key7_BF = new byte[0], Key8_BF = new byte[0], Key9_BF = new byte[0];
        public static readonly int[] Key7_IF = new int[0], Key9_IF = new int[0];
        public static readonly byte[] Key7_BR = new byte[0], Key9_BR = new byte[0];
        public static readonly int[] Key7_IR = new int[0], Key9_IR = new int[0];
    }

    public static class KeyMangler
    {
        public static readonly Random GenericRandomSequence = new Random();
    }

    public static class ChallengeCodeEntry
    {
        private static readonly HashSet<string> Names = new HashSet<string>();

        public static bool KeyExists(string name)
        {
            return Names.Contains(name);
        }

        public static void AddKey(string name, int alignment, int[] hi, byte[] bf)
        {
            Names.Add(name);
        }
    }

    public class AuthenticationService
    {
        private static readonly HashSet<string> KeyNames = new HashSet<string>();
        private readonly HashSet<string> _validatorNames = new HashSet<string>();

        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public static bool HasKeyEntry(string name)
        {
            return KeyNames.Contains(name);
        }

        public static void AddKey(string name, int[] ifKey, byte[] brKey)
        {
            KeyNames.Add(name);
        }

        public bool HasValidator(string name)
        {
            return _validatorNames.Contains(name);
        }

        public void AddValidator(string name, int[] irKey)
        {
            _validatorNames.Add(name);
        }

        public uint GenerateChallengeCode(string assemblyName)
        {
            return 0;
        }

        public bool ValidateAuthorizationCode(string assemblyName, uint authCode, string interfaceName)
        {
            return false;
        }
    }
}

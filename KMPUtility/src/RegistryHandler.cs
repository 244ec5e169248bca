/*
 * The agent's own values, kept under one key of HKEY_LOCAL_MACHINE\SOFTWARE.
 */
using Microsoft.Win32;

namespace KMPUtility
{
    public static class RegistryHandler
    {
        private const string AgentKey = @"SOFTWARE\ONPREMKMPAGENT";

        /// <summary>
        /// Gives null when the key is missing, the value is absent, or the value is not a string.
        /// </summary>
        public static string GetValueFromRegistry(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AgentKey))
                return key?.GetValue(name) as string;
        }

        /// <summary>
        /// CreateSubKey makes the key when it is absent, so the first write also creates it.
        /// </summary>
        public static void AddValueToRegistry(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
                key.SetValue(name, value);
        }

        public static void DeleteValueFromRegistry(string name)
        {
            // Opened writable; the false argument makes a missing value a no-op, and a missing key
            // is skipped by the null check.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AgentKey, true))
                key?.DeleteValue(name, false);
        }
    }
}

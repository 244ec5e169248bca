/*
 * Reads the agent's auth token from KMPAgentmetadata.txt beside the program: the base64 of a
 * blob protected with DPAPI for the local machine.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KMPUtility
{
    public static class SecurityUtil
    {
        public static string DecryptandFetchData()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMPAgentmetadata.txt");
            byte[] blob = Convert.FromBase64String(File.ReadAllText(path).Trim());
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine));
        }
    }
}

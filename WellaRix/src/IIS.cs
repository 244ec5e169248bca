/*
 * Reports and changes the bindings of web server sites through Microsoft.Web.Administration. The
 * two public listing methods build one tab-separated line per binding with listBinding, which
 * looks up each bound certificate's friendly name in the local-machine store, and append the text
 * to a report file whose path they return. addorUpdateBinding finds a certificate by thumbprint,
 * then either adds a new https binding or removes the one with the same binding information and
 * adds it back with the new certificate. In the replace case it keeps the old sslFlags bits apart
 * from the SNI bit, and it can then stop and start the site.
 */
using System;
using System.IO;
using KMPUtility;
using Microsoft.Web.Administration;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace WellaRix
{
    public class IIS
    {
        /// <summary>
        /// Bit 0 of a binding's sslFlags attribute, which the web server reads as server name
        /// indication; mergeSslFlags sets or clears only this bit.
        /// </summary>
        private const int SniFlag = 0x01;
        /// <summary>
        /// The command argument is taken as the site name. Output is appended to filePath, so
        /// repeated calls add to the same report.
        /// </summary>
        public string ListNameBasedIISSites(String command, String machineName, String filePath)
        {
            // Any machine name shorter than two characters, the empty string included, falls back
            // to the local machine name used for the certificate store lookup.
            machineName = machineName.Length < 2 ? Environment.MachineName : machineName;
            string result = "";
            ServerManager serverManager = null;
            try
            {
                serverManager = new ServerManager();
                Site site = serverManager.Sites[command];
                if (site == null)
                    result = "Site not exists";
                else
                {
                    Log.DebugLogMessage("Getting bindings from sites");
                    result = listBinding(site, machineName);
                }
            }
            catch (Exception ex)
            {
                // The error goes into the report, as in the full listing.
                result = "Error in connecting site" + ex;
                Log.InfoLogMessage(result);
            }
            finally
            {
                serverManager?.Dispose();
            }
            // Opened in append mode; the file is created if absent and its earlier content is
            // kept.
            using (StreamWriter sw = new StreamWriter(filePath, true)) sw.WriteLine(result);
            return filePath;
        }

        /// <summary>
        /// Lists every site on the server into one block of text; a connection error is written
        /// into the report itself.
        /// </summary>
        public String ListIISSites(String command, String machineName, String filePath)
        {
            machineName = machineName.Length < 2 ? Environment.MachineName : machineName;
            ServerManager serverManager = null;
            string result = "";
            try
            {
                serverManager = new ServerManager();
                Log.InfoLogMessage("Server Connected Successfully and count of sites is: " + serverManager.Sites.Count);
                foreach (var site in serverManager.Sites)
                {
                    // Each listBinding result ends in a newline, so concatenating the sites keeps
                    // one binding per line.
                    result += listBinding(site, machineName);
                }
                Log.DebugLogMessage(result);
            }
            catch (Exception ex)
            {

                result = "IIS server cannot be connected: Error:" + ex;
            }
            finally
            {
                serverManager?.Dispose();
            }
            using (StreamWriter sw = new StreamWriter(filePath, true)) sw.WriteLine(result);
            return filePath;
        }

        /// <summary>
        /// Builds one line per binding with these fields: binding index, site name, protocol,
        /// binding information, sslFlags, then either store\hash, an empty field and the
        /// certificate friendly name, or NO_CERT_FOUND alone. For example: 0, Default, https,
        /// *:443:, 1, My\AB12..., (empty), WebCert.
        /// </summary>
        private static String listBinding(Site site, String machineName)
        {

            string ret = "";
            foreach (Microsoft.Web.Administration.Binding binding in site.Bindings)
            {
                // The index is the binding's position in the site's collection, the same position
                // getBindingIndex returns and removeBind accepts.
                var index = site.Bindings.IndexOf(binding);
                // A binding without an sslFlags value yields an empty last field through the
                // null-conditional call.
                string data = index.ToString() + "\t" + site.Name + "\t" + binding.Protocol + "\t" + binding.BindingInformation + "\t" + binding.GetAttributeValue("sslFlags")?.ToString();
                if (binding.CertificateHash != null)
                {
                    // Turns the hash bytes into uppercase hex without separators, e.g. {0xAB,
                    // 0x12} becomes "AB12", the form the thumbprint search expects.
                    var certHashStr = BitConverter.ToString(binding.CertificateHash).Replace("-", string.Empty);
                    // The trailing tab here plus the leading tab on the name leaves an empty field
                    // between the hash and the friendly name.
                    data += "\t" + binding.CertificateStoreName + "\\" + certHashStr + "\t";
                    var cert = getCertificateFromStore(machineName, binding.CertificateStoreName, certHashStr);
                    // A null result, from a missing or duplicated thumbprint, is reported as
                    // NO_CERT_FOUND.
                    var nameField = cert != null ? new X509Certificate2(cert).FriendlyName : "NO_CERT_FOUND";
                    data += "\t" + nameField;

                }
                else
                {
                    data += "\tNO_CERT_FOUND";
                }
                ret += data + "\n";

            }
            return ret;

        }
        /// <summary>
        /// Returns the certificate only when exactly one match exists; zero or several matches log
        /// a message and return null. Store errors are printed to the console and rethrown, so
        /// callers see the exception.
        /// </summary>
        private static X509Certificate getCertificateFromStore(string machineName, string storeName, string thumbprint)
        {
            try
            {
                // The store name is built as the machine name, a backslash, then the store name,
                // and it is always opened in the local-machine location.
                var store = new X509Store(machineName + "\\" + storeName, StoreLocation.LocalMachine);
                // OpenExistingOnly makes a wrong store name fail instead of creating an empty
                // store.
                store.Open(OpenFlags.OpenExistingOnly);

                // validOnly is false, so expired or untrusted certificates are still matched.
                var certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (certs != null && certs.Count > 0)
                {
                    if (certs.Count > 1)
                    {
                        Log.DebugLogMessage("DUPLICATE_CERTIFICATE_FOUND_WITH_SELECTED_THUMBPRINT");
                    }
                    else
                    {
                        return certs[0];
                    }

                }
                else
                {
                    Log.DebugLogMessage("NO_CERTIFICATE_WITH_SELECTED_THUMBPRINT:" + thumbprint);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Couldnot open Store:" + machineName + "\\" + storeName);
                throw ex;
            }
            return null;
        }

        /// <summary>
        /// Returns the position of the first binding whose binding information string matches
        /// exactly (case and spacing included), or -1 when none does.
        /// </summary>
        private static int getBindingIndex(Site site, String bindInfo)
        {
            var index = -1;
            foreach (Microsoft.Web.Administration.Binding binding in site.Bindings)
            {
                if (binding.BindingInformation == bindInfo)
                {
                    index = site.Bindings.IndexOf(binding);
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Returns 1 for a new binding, 2 for a new binding with a successful restart or for a
        /// replaced binding, and 3 for a replaced binding with a successful restart. It returns -1
        /// when the site or the certificate is not found or adding fails, and -2 when removal or
        /// re-adding fails.
        /// </summary>
        public int addorUpdateBinding(String machineName, String siteName, String bindId, String storeName, String thumbprint, String bindInfo, String restart, String sni)
        {
            // Only an exactly empty machine name falls back to the local machine here, unlike the
            // listing methods' length check.
            machineName = "".Equals(machineName) ? Environment.MachineName : machineName;
            Boolean isSNIenabled = false;


            var serverManager = new ServerManager();
            var siteToUpdate = serverManager.Sites[siteName];
            // The certificate is looked up before any binding is touched, so a store exception
            // leaves the site unchanged.
            var cert = getCertificateFromStore(machineName, storeName, thumbprint);
            if (siteToUpdate == null || cert == null)
                return -1;
            var certHash = cert.GetCertHash();
            var index = getBindingIndex(siteToUpdate, bindInfo);
            Log.DebugLogMessage(" Index::" + index);

            // Case-sensitive: only the exact string "sni" turns SNI on; any other value turns it
            // off.
            if (sni.Equals("sni"))
            {
                isSNIenabled = true;
            }

            if (index == -1)
            {
                var added = addNewBind(serverManager, siteName, true, bindInfo, storeName, certHash,
                                        mergeSslFlags(0, isSNIenabled));
                if (added)
                {
                    Log.DebugLogMessage("Successfully added binding");
                    try
                    {
                        // A failed restart returns false and gives 1 rather than 2; the catch
                        // below returns 1 as the binding was already committed.
                        if (restart != null && restart.Equals("-restart"))
                        {
                            Log.DebugLogMessage("Restarting site............" + siteToUpdate.Name);
                            var restarted = restartSite(siteToUpdate);
                            Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS_RESTARTED=" + bindInfo + "_SITENAME=" + siteName);
                            return restarted ? 2 : 1;
                        }
                        else
                        {
                            Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS=" + bindInfo + "_SITENAME=" + siteName);
                            return 1;
                        }

                    }
                    catch (Exception)
                    {
                        Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS=" + bindInfo + "_SITENAME=" + siteName);
                        return 1;
                    }
                }
                else
                {
                    Log.DebugLogMessage("KMPERROR:ADD_NEWBIND_ERROR_BINDINFO=" + bindInfo + "_SITENAME=" + siteName);
                    return -1;
                }

            }
            else
            {
                // Flags are read before the binding is removed, since the removal commit makes
                // them unreachable.
                var sslFlags = getSslFlags(siteToUpdate.Bindings[index]);
                // Removal is committed on its own, so if the add below fails the old binding stays
                // removed and -2 is returned.
                var removed = removeBind(serverManager, siteName, index);
                if (removed)
                {
                    Log.DebugLogMessage("Removed successfully.Adding again");
                    var added = addNewBind(serverManager, siteName, true, bindInfo, storeName, certHash,
                                            mergeSslFlags(sslFlags, isSNIenabled));
                    if (added)
                    {
                        try
                        {
                            if (restart != null && restart.Equals("-restart"))
                            {
                                Log.DebugLogMessage("Restarting............:::" + siteToUpdate.Name);
                                var restarted = restartSite(siteToUpdate);
                                Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS_RESTARTED=" + bindInfo + "_SITENAME=" + siteName);
                                return restarted ? 3 : 2;
                            }
                            else
                            {
                                Log.DebugLogMessage("KMPSTATUS:UPDATE_BIND_SUCCESS=" + bindInfo + "_SITENAME=" + siteName);
                                return 2;
                            }

                        }
                        catch (Exception)
                        {
                            Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS=" + bindInfo + "_SITENAME=" + siteName);
                            return 2;
                        }
                    }
                    else
                    {
                        Log.DebugLogMessage("KMPERROR:UPDATE_ERROR_BINDINFO=" + bindInfo + "_SITENAME=" + siteName);
                        return -2;
                    }
                }
                else
                {
                    Log.DebugLogMessage("KMPERROR:UPDATE_ERROR_BINDINFO=" + bindInfo + "_SITENAME=" + siteName);
                    return -2;
                }
            }
        }
        /// <summary>
        /// Removes the binding at the given position and commits at once; any exception, such as an
        /// index out of range, gives false.
        /// </summary>
        private static Boolean removeBind(ServerManager serverManager, String siteName, int index)
        {
            try
            {
                serverManager.Sites[siteName].Bindings.RemoveAt(index);
                serverManager.CommitChanges();
                Log.DebugLogMessage("Removed Binding..");
                return true;
                

            }
            catch (Exception ex)
            {
                Log.DebugLogMessage("!!!!!!!!!!!Exception in removing bind from index " + index);
                Log.DebugLogMessage("" + ex);
                return false;
            }
        }

        /// <summary>
        /// Stops then starts the site; an error in either step is logged and gives false, so a
        /// failed start can leave the site stopped.
        /// </summary>
        private static Boolean restartSite(Site site)
        {
            Log.InfoLogMessage("Going to restart Site:" + site.Name);
            try
            {
                site.Stop();
                Log.DebugLogMessage("Site Stopped Successfully:" + site.Name);
                site.Start();
                Log.DebugLogMessage("Site Started Successfully:" + site.Name);
                return true;
            }
            catch (Exception ex)
            {

                Log.InfoLogMessage("Error in restarting site:" + site.Name + " Error:" + ex);
                Log.InfoLogMessage(ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// A binding without an sslFlags value counts as 0.
        /// </summary>
        private static int getSslFlags(Binding binding)
        {
            var sslFlags = binding.GetAttributeValue("sslFlags");
            if (sslFlags != null)
            {
                return Convert.ToInt32(sslFlags);
            }
            return 0;
        }

        /// <summary>
        /// Clears bit 0 and sets it again only for SNI, keeping the other bits; e.g. existing 5
        /// with SNI off gives 4.
        /// </summary>
        private static int mergeSslFlags(int existingFlags, bool isSNI)
        {
            return (existingFlags & ~SniFlag) | (isSNI ? SniFlag : 0);
        }
        /// <summary>
        /// Builds a binding element, fills it, adds it to the site and commits. The protocol is
        /// https whenever isHttps is true, which is always so at the shown call sites. An
        /// exception, for example a duplicate binding, gives false.
        /// </summary>
        private static Boolean addNewBind(ServerManager serverManager, string siteName, bool isHttps, string bindingInformation, string storeName, byte[] certHash, int sslFlags)
        {
            try
            {
                Log.DebugLogMessage("Going to add new binding to the site:" + siteName);
                var site = serverManager.Sites[siteName];

                var newBinding = site.Bindings.CreateElement();
                newBinding.Protocol = isHttps ? "https" : "http";
                if (isHttps)
                {
                    // Hash and store are set only for https, since a plain http binding has no
                    // certificate.
                    newBinding.CertificateHash = certHash;
                    newBinding.CertificateStoreName = storeName;
                }

                newBinding.SetAttributeValue("sslFlags", sslFlags);
                newBinding.BindingInformation = bindingInformation;

                site.Bindings.Add(newBinding);
                serverManager.CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                Log.DebugLogMessage("!!!!!!!!!!!Exception in adding new Binding");
                Log.DebugLogMessage(string.Format("Error: {0}", ex));
                return false;
            }
        }





    }
}

/*
 * Runs as a Windows service agent that loads its connection settings from KMPData.json beside the
 * executable, finds a reachable server, authenticates, and then polls for jobs. OnStart drives the
 * sequence: a one-time registry fixup, loading the config, a ping by name and then by address,
 * decrypting the token, an AuthenticateAgent call, one immediate job cycle and finally a repeating
 * timer. Each cycle in JobsHandler posts FetchJobs and hands any returned job to RespondForJobs
 * for execution and upload. DeleteFiles then removes every file in the install directory that is
 * not on its keep list. Settings, the chosen server address and the token live in static fields
 * that ReadAndStoreJson and OnStart must fill before any job call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using KMPUtility;
using System.IO;
using System.Net;
using WellaRix;
using Microsoft.Win32;


namespace ONPREMKMPAGENT
{
    /// <summary>
    /// Service host whose static state is shared by the startup path and the timer callbacks.
    /// </summary>
    public class Service : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Once OnStart enables it, it raises OnTimedEvent every scheduleinterval seconds.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// True only while ExecuteJobs runs, so a tick that arrives during a long job skips its
        /// cycle instead of starting a second one.
        /// </summary>
        private static Boolean isJobRunning = false;


        private static String jsonData;
        /// <summary>
        /// Fallback address, tried only when the ping by server name does not succeed.
        /// </summary>
        private static String serverip;
        /// <summary>
        /// Loaded from the config, then replaced in OnStart by whichever of name or address
        /// answered the ping, so all later URLs use the one that worked.
        /// </summary>
        private static String servername;
        private static String username;
        private static String orgkey;
        /// <summary>
        /// Registry subkey under Services that QuoteServiceImagePath opens for writing.
        /// </summary>
        private const String KMP_SERVICE_NAME = "KEYMANAGERPLUSAGENT";


        /// <summary>
        /// In seconds; OnStart multiplies it by 1000 for the timer, so 300 gives a 300000 ms
        /// interval.
        /// </summary>
        private static Int32 scheduleinterval;
        private static Int32 serverport;
        private static String tlsversion;
        private static String loglevel;
        /// <summary>
        /// Filled once in OnStart from SecurityUtil.DecryptandFetchData and sent with every
        /// authenticate, fetch and upload request.
        /// </summary>
        private static String authToken;


        /// <summary>
        /// Reported to the server in AuthenticateAgent and FetchJobs and written to the start-up
        /// log.
        /// </summary>
        private static string version = "3.0.1.2";


        public Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the same startup as the service by calling OnStart directly with null arguments;
        /// the config is read here and read again inside OnStart.
        /// </summary>
        public void Debug()
        {

            Log.LogMessage("Start DEBUG MODE", forceFlush: true);
            // Specify the path to the JSON file
            string filePath = AppDomain.CurrentDomain.BaseDirectory + "KMPData.json";

            // Read and parse JSON data from the file
            string jsonData = File.ReadAllText(filePath, Encoding.UTF8);
            ReadAndStoreJson(filePath);


            Log.LogMessage("Going to start service", forceFlush: true);


            OnStart(null);
        }


        /// <summary>
        /// Returns the host that answered PingTest with exactly "PING_SUCCESSS": sName first, then
        /// sIp. It returns null when neither matches or when any call throws; a throw during the
        /// name attempt skips the address attempt. Both attempts use https on serverport and share
        /// one cookie container.
        /// </summary>
        private static string doPingCheck(KMPWebRequest request, string sName, String sIp)
        {
            KMPWebRequest.HttpRequestMethod requestMethod = KMPWebRequest.HttpRequestMethod.GET;
            CookieContainer cookieContainer = new CookieContainer();
            Dictionary<string, string> PostDataDictionary = new Dictionary<string, string>();
            PostDataDictionary.Add("RequestType", "PingTest");
            string reqUrl = request.BuildApiUrl(sName, serverport, "https", "/servlet/AgentServlet");
            Log.LogMessage("Connecting to server with servername:" + sName);


            try
            {
                string response = request.CallRequest(reqUrl, requestMethod, PostDataDictionary, null, null, cookieContainer);
                Log.LogMessage("Response is:" + response);
                // The match is exact and case-sensitive, so any other body, including one with
                // surrounding whitespace, counts as a failure.
                if (response != null && "PING_SUCCESSS".Equals(response))
                {
                    return sName;
                }
                else
                {
                    Log.LogMessage("Ping Test Failed  with servername: Trying with IP:" + sIp);
                    reqUrl = request.BuildApiUrl(sIp, serverport, "https", "/servlet/AgentServlet");
                    response = request.CallRequest(reqUrl, requestMethod, PostDataDictionary, null, null, cookieContainer);


                    if (response != null && "PING_SUCCESSS".Equals(response))
                    {
                        Log.LogMessage("Server connected with ipaddress:" + sIp);
                        return sIp;
                    }
                    else
                    {
                        Log.LogMessage("Not able to connect with ipaddress !!!");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogMessage("Exception in connecting to server with url:" + reqUrl);
                Log.DebugLogMessage("Exception in ping Check:" + ex.StackTrace);
                return null;
            }
        }


        protected override void OnStart(string[] args)
        {


            Log.LogMessage("KeyManager Plus Agent started. Version:" + version, forceFlush: true);

            // ------------------------------------------------------------------
            // One-time upgrade fixup: QuoteServiceImagePath() runs only once per
            // install via the IMAGEPATH_QUOTED flag.
            // ------------------------------------------------------------------
            if (!"TRUE".Equals(RegistryHandler.GetValueFromRegistry("IMAGEPATH_QUOTED")) && QuoteServiceImagePath())
            {
                // The flag is read back to confirm the write took effect; if it did not, the check
                // runs again on the next start, and an already quoted path is then left alone.
                RegistryHandler.AddValueToRegistry("IMAGEPATH_QUOTED", "TRUE");
                Log.LogMessage(
                    "TRUE".Equals(RegistryHandler.GetValueFromRegistry("IMAGEPATH_QUOTED"))
                        ? "IMAGEPATH_QUOTED flag added to the registry."
                        : "Failed to add the IMAGEPATH_QUOTED flag to the registry; the check runs again on the next start.",
                    forceFlush: true);
            }


            // Specify the path to the JSON file
            string filePath = AppDomain.CurrentDomain.BaseDirectory + "KMPData.json";

            // Read and parse JSON data from the file
            string jsonData = File.ReadAllText(filePath, Encoding.UTF8);
            // Fills the static settings. It logs and swallows its own errors, so a bad file only
            // shows up later as null or zero settings.
            ReadAndStoreJson(filePath);


            Log.LogMessage("Read Data From JSON", forceFlush: true);

            // LogLevel must parse as an integer; a null or non-numeric value throws here and
            // start-up stops.
            Log.setLogLevel(Int32.Parse(loglevel));


            try
            {
                // Removes any leftover install value before contacting the server, and a failure
                // is only logged. DeleteFiles removes the same value again after every job cycle.
                RegistryHandler.DeleteValueFromRegistry("InstallKey");
            }
            catch (Exception ex)
            {
                Log.InfoLogMessage("Exception while deleting installkey" + ex.StackTrace);
            }







            KMPWebRequest request = new KMPWebRequest();
            KMPWebRequest.HttpRequestMethod requestMethod = KMPWebRequest.HttpRequestMethod.GET;
            CookieContainer cookieContainer = new CookieContainer();


            //Making successfull ping request to server
            Int32 attempt = 0;
            // Retry trace: the first check runs here. Each failure increments attempt and checks
            // again, so at most six checks run (this one plus attempts 1 to 5) before attempt 6
            // ends the process with exit code 0.
            String pingStatus = doPingCheck(request, servername, serverip);


            while (pingStatus == null)
            {
                ++attempt;
                if (attempt > 5)
                {
                    Log.LogMessage("Connection failed after 5 attempts. Exiting...");
                    //we know this  fiail to connect forver so exit
                    Environment.Exit(0);
                }



                Log.LogMessage("ATTEMPT:" + attempt + " RETRYING CONNECTION AFTER 1Min");
                // The wait comes before each retry, so attempts are about one minute apart and a
                // retry that succeeds lets start-up continue at once.
                System.Threading.Thread.Sleep(60000);
                pingStatus = doPingCheck(request, servername, serverip);
            }
            Log.LogMessage("Server successfully connected with:" + pingStatus);


            //Setting the active connection name
            servername = pingStatus;


            // Must run before authentication and every job call, since they all carry authToken.
            authToken = SecurityUtil.DecryptandFetchData();




            string hostname = System.Net.Dns.GetHostName();


            Log.LogMessage("Hostname " + hostname, forceFlush: true);

            Dictionary<string, string> PostDataDictionary = new Dictionary<string, string>();
            PostDataDictionary.Add("RequestType", "AuthenticateAgent");
            PostDataDictionary.Add("agentname", hostname);
            PostDataDictionary.Add("os", "Windows");
            // First non-loopback IPv4 address of this host, or an empty string.
            PostDataDictionary.Add("localIP", GetIPAddress(hostname));
            PostDataDictionary.Add("version", version);
            PostDataDictionary.Add("scheduleInt", scheduleinterval.ToString());
            PostDataDictionary.Add("username", username);
            PostDataDictionary.Add("orgKey", orgkey);
            PostDataDictionary.Add("authToken", authToken);

            string url = request.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");
            string response = request.CallRequest(url, requestMethod, PostDataDictionary, null, null, new CookieContainer());
            // The trimmed reply must be exactly "AUTHENTICATED"; any other non-null reply ends the
            // process before the timer is set up.
            if (response != null && !"AUTHENTICATED".Equals(response.Trim()))
            {
                Log.LogMessage("AGENT NOT AUTHENTICATED", forceFlush: true);
                Environment.Exit(0);
            }



            Log.LogMessage("AUTHENTICATED AGENT", forceFlush: true);

            // Runs one job cycle synchronously, so OnStart does not return until the first fetch,
            // execution and cleanup finish.
            JobsHandler();

            // Wired only after the first cycle, so the timer cannot fire during it.
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            timer.Interval = scheduleinterval * 1000; // Timer configured to schedule due to configuration
            timer.Enabled = true;

            Log.LogMessage("*********************************************************************************************************", forceFlush: true);
            Log.LogMessage("*******************************Started SUCCESSFULLY Version(" + version + " *************************************", forceFlush: true);
            Log.LogMessage("*********************************************************************************************************", forceFlush: true);
        }




        /// <summary>
        /// Timer callback that skips the cycle while a previous job's ExecuteJobs call is still
        /// running.
        /// </summary>
        private void OnTimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            Log.DebugLogMessage("ELAPSED");

            if (isJobRunning == false)
            {
                JobsHandler();
            }
            else
            {
                Log.InfoLogMessage("Previous Job Still Running. Skipping this schedule");
            }
        }



        /// <summary>
        /// One poll cycle: sends agent identity and install path in a FetchJobs request and treats
        /// a failed request, "No_Jobs" or a blank body as nothing to do. Any other body is parsed as
        /// one job object and run. DeleteFiles runs at the end either way, so stray files are
        /// cleared even on idle cycles.
        /// </summary>
        private static void JobsHandler()
        {
            string hostname = System.Net.Dns.GetHostName();

            Dictionary<string, string> PostDataDictionary = new Dictionary<string, string>();
            PostDataDictionary.Add("RequestType", "FetchJobs");
            PostDataDictionary.Add("agentname", hostname);
            PostDataDictionary.Add("localIP", GetIPAddress(hostname));
            PostDataDictionary.Add("os", "Windows");
            PostDataDictionary.Add("version", version);
            PostDataDictionary.Add("agentPath", AppDomain.CurrentDomain.BaseDirectory);
            PostDataDictionary.Add("scheduleInt", "60");
            PostDataDictionary.Add("username", username);
            PostDataDictionary.Add("orgKey", orgkey);
            PostDataDictionary.Add("authToken", authToken);


            KMPWebRequest request = new KMPWebRequest();
            string reqUrl = request.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");


            KMPWebRequest.HttpRequestMethod requestMethod = KMPWebRequest.HttpRequestMethod.GET;
            string response = request.CallRequest(reqUrl, requestMethod, PostDataDictionary, null, null, new CookieContainer());
            if (response == null || response.Trim().Equals("No_Jobs") || response.Trim().Equals(""))
            {
                Log.DebugLogMessage("NO JOBS");
            }
            else
            {
                // Parsed with the dynamic binder, so field names such as jobName, jobId and caName
                // are resolved at run time inside RespondForJobs.
                dynamic jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject(response);

                RespondForJobs(jsonObject);
            }

            DeleteFiles();
        }




        /// <summary>
        /// Executes one job and uploads its result. ExecuteJobs receives the job object plus the
        /// connection settings and token, and returns the path of a result file. That file is
        /// posted with the job metadata, while an empty or null result sends nothing. DeleteFiles
        /// then removes the result file and any other file not on the keep list.
        /// </summary>
        public static void RespondForJobs(dynamic jsonObject)
        {
            KMPWebRequest request = new KMPWebRequest();
            string reqUrl = request.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");


            string jobName = jsonObject.jobName;

            Log.LogMessage("Starting to do job: " + jobName, forceFlush: true);

            string jobId = jsonObject.jobId;
            // jobType and jobName both come from the job's jobName field and are sent under both
            // keys.
            string jobType = jsonObject.jobName;


            string filename = "";



            JobsLibrary objJob = new JobsLibrary();
            // The flag brackets only the execution, and is cleared even when it throws;
            // OnTimedEvent reads it to skip ticks that would overlap.
            isJobRunning = true;
            try
            {
                // The returned string is a file path on this machine, and it is uploaded as the
                // job's response.
                filename = objJob.ExecuteJobs(jsonObject, servername, serverport, username, orgkey, authToken);
            }
            finally
            {
                isJobRunning = false;
            }
            string hostname = System.Net.Dns.GetHostName();


            string caName = "";
            string caServerName = "";

            // Only these two job types carry a CA reference, given as server and CA name joined by
            // a backslash. For example, "ca01\MyRootCA" yields caServerName "ca01" and caName
            // "MyRootCA". Other jobs send both as empty strings.
            if (jobName.Equals("MSCASSLDiscovery") || jobName.Equals("MSCASigning"))
            {

                caName = jsonObject.caName;
                string[] split = caName.Split('\\');
                caServerName = split[0];
                caName = split[1];
            }




            Log.LogMessage("Res is:" + filename, forceFlush: true);


            Log.LogMessage("FileName to send" + filename, forceFlush: true);


            var PostDataDictionary = new Dictionary<string, string>
            {
                { "jobType", jobType },
                { "agentname", hostname },
                { "authToken", authToken },
                { "jobId", jobId },
                { "jobName", jobType },
                { "caName", caName },
                { "caServerName", caServerName }
            };

            if (filename != null && !"".Equals(filename))
            {

                // Send a file with a POST request
                request.SendFileWithPostRequest(reqUrl, filename, PostDataDictionary);


            }
            Log.LogMessage("Job Response Sent", forceFlush: true);
            DeleteFiles();
        }


        /// <summary>
        /// Deletes every file directly in the install directory whose name is not on the keep list;
        /// this is how job output files are cleared after upload. Subdirectories are not touched. A
        /// failed delete is logged and skipped, so one locked file does not stop the rest.
        /// </summary>
        private static void DeleteFiles()
        {
            //  Delete Files after using it
            //path = The directory path containing the folder
            string dirPath = AppDomain.CurrentDomain.BaseDirectory;
            string keepfile = "Agent.dll;agentDependency_x64.dll;CertStoreUtils.dll;agentDependency_x86.dll;Installer.exe;KMPData.json;WellaRix.dll;KMPUtility.dll;Newtonsoft.Json.dll;ONPREMKMPAGENT.exe;"
                              + "installlog.txt;servicelog.txt;KMPAgentmetadata.txt;KMPAgentInstaller.log";


            // Matching is exact and case-sensitive against these names, so a file whose name
            // differs only in case is deleted.
            string[] stringArrayFromKeepfile = keepfile.Split(';');


            string[] entries = Directory.GetFiles(dirPath);


            foreach (var entry in entries)
            {
                string fileName = Path.GetFileName(entry);
                if (Array.IndexOf(stringArrayFromKeepfile, fileName) == -1)
                {
                    try
                    {
                        File.Delete(entry);
                        Log.LogMessage("Deleted:" + fileName, forceFlush: true);
                    }
                    catch (Exception ex)
                    {
                        Log.LogMessage("Error Deleting:" + fileName, forceFlush: true);
                        Log.LogMessage("Exception is:" + ex, forceFlush: true);
                    }
                }
                else
                {
                    Log.DebugLogMessage("Kept:" + fileName);
                }
            }


            // Clears the install value on every cycle as well, not only at start-up.
            RegistryHandler.DeleteValueFromRegistry("InstallKey");
        }


        // Update ImagePath to HKLM SYSTEM Services KEYMANAGERPLUSAGENT
        /// <summary>
        /// One-time upgrade fixup: quotes the service ImagePath in the registry
        /// when it is unquoted and the executable exists. Called once per
        /// install (guarded by the IMAGEPATH_QUOTED registry flag).
        /// Returns true when the flag can be set: path already quoted, path
        /// missing, or quoting succeeded. Returns false on an unexpected error
        /// so the check retries on the next service start.
        /// </summary>
        private static bool QuoteServiceImagePath()
        {
            // Any registry or IO exception lands in the catch and returns false, leaving the flag
            // unset.
            try
            {
                using (RegistryKey key = Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + KMP_SERVICE_NAME, true))
                {
                    // Read without expansion so environment variables stay in the stored text. If
                    // the service key is missing, key and imagePath are null, quoting is skipped
                    // and the method still returns true.
                    string imagePath = key?.GetValue(
                        "ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

                    // Quoting happens only when the whole trimmed value names an existing file. A
                    // value with unexpanded %variables%, or with arguments after the executable,
                    // fails File.Exists and is left as it is.
                    if (imagePath != null
                        && !imagePath.TrimStart().StartsWith("\"")
                        && File.Exists(imagePath.Trim()))
                    {
                        // Written back as ExpandString so any variables in the value keep
                        // expanding.
                        key.SetValue("ImagePath", "\"" + imagePath.Trim() + "\"",
                            RegistryValueKind.ExpandString);
                        Log.LogMessage("Service ImagePath quoted.", forceFlush: true);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.InfoLogMessage("Exception while quoting the service ImagePath: " + ex.Message);
                return false;
            }
        }

        protected override void OnStop()
        {

        }


        /// <summary>
        /// Loads the configuration.meagent object from the JSON file into the static settings, and
        /// the numeric fields convert through the dynamic binder. On any failure it logs the error;
        /// fields assigned before the failure keep their new values and the rest keep their
        /// previous ones.
        /// </summary>
        static void ReadAndStoreJson(string filePath)
        {
            try
            {
                jsonData = File.ReadAllText(filePath);
                dynamic dynamicJson = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonData);

                // Store the JSON data in variables
                dynamic configuration = dynamicJson.configuration;
                dynamic meAgent = configuration.meagent;
                username = meAgent.UserName;
                orgkey = meAgent.OrgAgentKey;
                servername = meAgent.ServerName;
                scheduleinterval = meAgent.ScheduleInterval;
                tlsversion = meAgent.TLSversion;
                serverport = meAgent.ServerPort;
                loglevel = meAgent.LogLevel;
                serverip = meAgent.ServerIP;

            }
            catch (Exception ex)
            {
                Log.LogMessage("Error reading or parsing JSON: " + ex.Message, forceFlush: true);
            }
        }




        /// <summary>
        /// Returns the first IPv4 address of hostName that is not loopback, skipping IPv6. It
        /// returns an empty string when there is none or when resolution throws.
        /// </summary>
        private static string GetIPAddress(string hostName)
        {
            string localIP = string.Empty;

            try
            {
                //Getting one resolvable  and not localhost
                foreach (IPAddress ip in Dns.GetHostAddresses(hostName))
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                    {
                        localIP = ip.ToString();
                        break; // Stop at the first valid IP
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogMessage("Error resolving IP: " + ex.Message);
            }

            return localIP;
        }


        /// <summary>
        /// Disposes the designer container, then defers to ServiceBase.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }


}

/*
 * Runs one job handed out by the central server: the job's jobName names the IIS method to call,
 * and each argument comes from the job field with the parameter's own name. The result goes to a
 * file named after the job's jobId beside the agent, whose path is returned for upload; a job
 * this library does not run gives "".
 */
using System;
using System.IO;
using KMPUtility;

namespace WellaRix
{
    public class JobsLibrary
    {
        public string ExecuteJobs(dynamic job, string servername, int serverport, string username, string orgkey, string authToken)
        {
            string jobName = job.jobName;
            string filePath = AppDomain.CurrentDomain.BaseDirectory + (string)job.jobId + ".txt";
            IIS iis = new IIS();
            try
            {
                switch (jobName)
                {
                    case "ListIISSites":
                        return iis.ListIISSites((string)job.command, (string)job.machineName, filePath);
                    case "ListNameBasedIISSites":
                        return iis.ListNameBasedIISSites((string)job.command, (string)job.machineName, filePath);
                    case "addorUpdateBinding":
                        int code = iis.addorUpdateBinding((string)job.machineName, (string)job.siteName, (string)job.bindId, (string)job.storeName,
                            (string)job.thumbprint, (string)job.bindInfo, (string)job.restart, (string)job.sni);
                        File.WriteAllText(filePath, code.ToString());
                        return filePath;
                    default:
                        Log.LogMessage("No job to run for jobName: " + jobName, forceFlush: true);
                        return "";
                }
            }
            catch (Exception ex)
            {
                Log.LogMessage("Exception in job " + jobName + ": " + ex, forceFlush: true);
                File.WriteAllText(filePath, ex.Message);
                return filePath;
            }
        }
    }
}

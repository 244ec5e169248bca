using System.ServiceProcess;
using System.Threading;

namespace ONPREMKMPAGENT
{
    static class Program
    {
        /// <summary>
        /// With -debug the agent runs in the console and stays alive for its timer; otherwise the
        /// service manager starts it.
        /// </summary>
        static void Main(string[] args)
        {
            Service service = new Service();
            if (args.Length > 0 && args[0] == "-debug")
            {
                service.Debug();
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}

/*
 * Example of the Installer library: installs and starts a service for the executable given on the
 * command line, checks it, stops it and deletes it, printing the response text and each result.
 */
using System;
using System.Text;
using Installer;

namespace InstallerExample
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: mono InstallerExample.exe <executable> [service name]");
                return;
            }
            string serviceName = args.Length > 1 ? args[1] : "ExampleService";
            StringBuilder response = new StringBuilder();
            ServiceInstaller.InstallAndStart(serviceName, serviceName, args[0], response, "Example service");
            Console.Write(response);
            Console.WriteLine("After install: " + ServiceInstaller.isServiceAvailable(serviceName));
            ServiceInstaller.StopService(serviceName);
            ServiceInstaller.DeleteWindowsService(serviceName);
            Console.WriteLine("After delete: " + ServiceInstaller.isServiceAvailable(serviceName));
        }
    }
}

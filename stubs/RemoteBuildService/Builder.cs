// Stand-in of the remote build server: it runs the commands of its App.config in place of the real
// build and Perforce integration, one at a time, and streams their output to the caller.
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;

namespace RemoteBuildService
{
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class Builder : IBuilder
    {
        private static readonly Object runLock = new Object();
        private static bool running;
        private static int lastChangeList;

        static void Main()
        {
            Uri address = new Uri("net.tcp://localhost:" + ConfigurationManager.AppSettings["servicePort"]);
            ServiceHost host = new ServiceHost(typeof(Builder));
            host.AddServiceEndpoint(typeof(IBuilder), new NetTcpBinding(), address);
            host.Open();
            Console.WriteLine("RemoteBuildService listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs the command unless another build or integration is running, in which case it returns
        /// null; otherwise the command's exit code.
        /// </summary>
        private static int? runAlone(String command)
        {
            lock (runLock)
            {
                if (running)
                {
                    return null;
                }
                running = true;
            }
            try
            {
                return callCmdCommand(command);
            }
            finally
            {
                running = false;
            }
        }

        public bool InvokeBuild(BuildParameter parameter)
        {
            return runAlone(String.Format(ConfigurationManager.AppSettings["buildCommand"], parameter.Username, parameter.CreateRpfFiles)) != null;
        }

        public IntegrationResult InvokeIntegration(IntegrationParameter parameter)
        {
            IntegrationResult result = new IntegrationResult();
            int? exitCode = runAlone(String.Format(ConfigurationManager.AppSettings["integrationCommand"], parameter.IntegrationBranchSpec, parameter.Unshelve));
            if (exitCode == null)
            {
                result.AlreadyRunning = true;
            }
            else if (exitCode != 0)
            {
                result.ErrorMessage = "Integration command exited with code " + exitCode;
            }
            else
            {
                result.ChangeListNumber = Interlocked.Increment(ref lastChangeList).ToString();
            }
            return result;
        }

        /// <summary>
        /// Runs a command line in the system shell, printing each line of its output and, inside a
        /// service call, sending it to the caller. Returns the exit code.
        /// </summary>
        public static int callCmdCommand(String command)
        {
            IConsoleCallback callback = OperationContext.Current?.GetCallbackChannel<IConsoleCallback>();
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            ProcessStartInfo info = new ProcessStartInfo(windows ? "cmd" : "/bin/sh", windows ? "/c " + command : "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                String line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                    callback?.ReceiveConsoleMessage(line);
                }
                process.WaitForExit();
                callback?.ProcessFinished();
                return process.ExitCode;
            }
        }
    }
}

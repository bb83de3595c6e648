/*
 * Runs the built client as a user would: each test starts it under mono as its own process and
 * checks what it prints. Tests that need a server either start the stub service process or host
 * BuilderDouble in this process on the same port, so they can set its answers. Option errors are
 * checked with no server running, where a call would print a failure instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text.RegularExpressions;
using RemoteBuildService;
using Xunit;

namespace SimpleRemoteBuildClient.Tests
{
    // Every test runs the built client as a user does; they share port 8731, so they stay in this one
    // class and run one after another.
    public class JobTests
    {
        private static readonly String binDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Starts an executable from the bin directory under mono with its output captured. The
        /// stubs directory goes first on PATH, joined with the Unix separator, so commands run by
        /// name are found there before system ones.
        /// </summary>
        private static Process mono(String arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", arguments);
            info.WorkingDirectory = binDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(binDir, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        private static String runClient(String arguments)
        {
            using (Process client = mono("SimpleRemoteBuildClient.exe " + arguments))
            {
                // All output is read before waiting, so a full pipe can't stall the client while
                // the test waits for it to exit.
                String output = client.StandardOutput.ReadToEnd();
                client.WaitForExit();
                return output;
            }
        }

        private static String runAgainstService(String arguments)
        {
            using (Process service = mono("RemoteBuildService.exe"))
            {
                try
                {
                    // Blocks until the service prints its first line, which it does only after
                    // opening its endpoint, so the client never connects too early.
                    Assert.StartsWith("RemoteBuildService listening", service.StandardOutput.ReadLine());
                    return runClient(arguments);
                }
                finally
                {
                    // The service sleeps forever, so it is killed here, even when the assertion
                    // fails, to free the port for the next test.
                    service.Kill();
                }
            }
        }

        [Fact]
        public void UsageIsPrintedWithoutBuildOrIntegration()
        {
            String output = runClient("-h buildhost");
            Assert.StartsWith("Parameter b or i has to be specified", output);
            Assert.DoesNotContain("call remote service", output);
        }

        [Fact]
        public void BuildStreamsServiceOutput()
        {
            String output = runAgainstService("-b -r");
            // The build output line must be followed directly by "Process finished", so streamed
            // lines come before the end is reported; True is how the bool argument formats.
            Assert.Contains("Building for " + Environment.UserName + ", RPF files: True" + Environment.NewLine + "Process finished", output);
        }

        [Fact]
        public void IntegrationPrintsChangeList()
        {
            Assert.Matches(@"Integration of dev-to-staging: Change list \d+", runAgainstService("-i dev-to-staging"));
        }

        [Fact]
        public void UnshelveRunsP4WithChangeList()
        {
            String output = runAgainstService("-i dev-to-staging -u");
            // Takes the number the client printed, so the check below holds whatever value the
            // service's counter gave.
            String changeList = Regex.Match(output, @"Change list (\d+)").Groups[1].Value;
            Assert.Contains("p4 unshelve -s " + changeList + Environment.NewLine + "Changelist " + changeList + " unshelved", output);
        }

        [Fact]
        public void OptionChecksStopBeforeCall()
        {
            // With no service running, each message must be the whole output, which shows the
            // check stops the client before any call.
            Assert.Equal("No branchspec specified (-help for more info)", runClient("-i").Trim());
            Assert.Equal("No branchspec integration is specified (-help for more info)", runClient("-b -u").Trim());
            Assert.Equal("-b isn't specified. (-help for more info)", runClient("-i dev-to-staging -r").Trim());
        }

        [Fact]
        public void CallFailsWithoutService()
        {
            Assert.Contains("Call failed: ", runClient("-b"));
        }

        /// <summary>
        /// ServiceHost given an instance needs single-instance mode; that one object then answers
        /// every call, so changing Result between runs sets the next answer.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class BuilderDouble : IBuilder
        {
            public IntegrationResult Result = new IntegrationResult();
            public bool InvokeBuild(BuildParameter parameter) { return false; }
            public IntegrationResult InvokeIntegration(IntegrationParameter parameter) { return Result; }
        }

        [Fact]
        public void ServiceAnswersArePrinted()
        {
            BuilderDouble builder = new BuilderDouble();
            ServiceHost host = new ServiceHost(builder);
            host.AddServiceEndpoint(typeof(IBuilder), new NetTcpBinding(), "net.tcp://localhost:8731");
            host.Open();
            try
            {
                // InvokeBuild answers false, which the client must report as a build already
                // running.
                Assert.Contains("Build is currently running", runClient("-b"));
                builder.Result.AlreadyRunning = true;
                Assert.Contains("Integration is currently running", runClient("-i dev-to-staging"));
                // The error message wins over a change list number that is also set.
                builder.Result = new IntegrationResult { ChangeListNumber = "7", ErrorMessage = "no such branchspec" };
                Assert.Contains("An error occurred: no such branchspec", runClient("-i dev-to-staging"));
                // A number that doesn't parse is rejected when -u needs it.
                builder.Result = new IntegrationResult { ChangeListNumber = "7a" };
                Assert.Contains("Invalid change list number received", runClient("-i dev-to-staging -u"));
            }
            finally
            {
                host.Close();
            }
        }
    }
}

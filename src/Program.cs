/*
 * Reads command-line flags, checks that they form a valid combination, then opens a duplex TCP
 * channel to the build service with a console callback. When -b is given, a build request runs
 * first; if the service reports one already running, the program stops before any integration.
 * When -i carries a branchspec, an integration request follows, and with -u the returned change
 * list number is checked and passed to a local unshelve command. A failure during the calls aborts
 * the client, and the client is closed at the end.
 */
using System;
using System.Linq;
using RemoteBuildService;
using System.ServiceModel;
using rage.ToolLib.CmdLine;
using System.Configuration;

namespace SimpleRemoteBuildClient
{
    class Program
    {
        private static void printHelp()
        {
            Console.WriteLine("Parameter b or i has to be specified");
            Console.WriteLine("Options:");
            Console.WriteLine("     -h  specify a hostname");
            Console.WriteLine("     -b  build and integrate into staging");
            Console.WriteLine("     -i  specify a branchspec to integrate (-u to unshelve)");
            Console.WriteLine("     -r  generate RPF files (requires -b)");
        }

        /// <summary>
        /// True only for a non-empty string of digits: "12345" passes, while "12a4" and "" fail,
        /// which guards the number before it goes into the unshelve command line.
        /// </summary>
        private static bool isChangeListNumber(String value)
        {
            return !String.IsNullOrEmpty(value) && value.All(Char.IsDigit);
        }

        static void Main(string[] args)
        {
            // The host comes from app settings unless -h supplies a value.
            String hostname = ConfigurationManager.AppSettings["defaultServiceHost"];
            bool bBuild = false;
            String branchSpec = "";
            bool unshelve = false;
            bool rpf = false; 
            CmdLineParser cmdLineParser = new CmdLineParser(args);

            // Either -b or -i is required, so with neither of them, or with -help, usage is
            // printed and the program exits.
            if (cmdLineParser.Arguments.ContainsKey("help") || (!cmdLineParser.Arguments.ContainsKey("b") && !cmdLineParser.Arguments.ContainsKey("i")))
            {
                printHelp();
                return;
            }

            if (cmdLineParser.Arguments.ContainsKey("h"))
            {
                String hostnameSpecified = cmdLineParser.Arguments["h"];
                // The code treats the value "true" as a flag given without its own value, so a
                // bare -h keeps the configured host.
                if (hostnameSpecified.Equals("true"))
                {
                    Console.WriteLine("No hostname specified, using default " + hostname);
                }
                else
                {
                    hostname = hostnameSpecified;
                }
            }
            if (cmdLineParser.Arguments.ContainsKey("b"))
            {
                bBuild = true;
            }
            if (cmdLineParser.Arguments.ContainsKey("i"))
            {
                String branchSpecSpecified = cmdLineParser.Arguments["i"];
                // A bare -i has no branchspec to integrate, so the program stops rather than
                // carrying on with an empty one.
                if (branchSpecSpecified.Equals("true"))
                {
                    Console.WriteLine("No branchspec specified (-help for more info)");
                    return;
                }
                branchSpec = branchSpecSpecified;
            }
            if (cmdLineParser.Arguments.ContainsKey("u"))
            {
                // This check relies on -i having been parsed above, because -u only applies to an
                // integration with a branchspec.
                if (String.IsNullOrEmpty(branchSpec))
                {
                    Console.WriteLine("No branchspec integration is specified (-help for more info)");
                    return;
                }
                unshelve = true;
            }
            if (cmdLineParser.Arguments.ContainsKey("r"))
            {
                // -r only sets an option of the build request, so it is rejected without -b, which
                // is parsed earlier.
                if (!bBuild)
                {
                    Console.WriteLine("-b isn't specified. (-help for more info)");
                    return;
                }
                rpf = true;
            }
            Console.WriteLine("call remote service...");
            Uri baseAddress = new Uri(ConfigurationManager.AppSettings["serviceProtocol"] + "://" + hostname + ":" + ConfigurationManager.AppSettings["servicePort"]);
            // A fixed SPN identity is attached to the endpoint address, and the binding is a
            // default NetTcpBinding.
            EndpointIdentity identity = EndpointIdentity.CreateSpnIdentity("This is a dummy");
            NetTcpBinding binding = new NetTcpBinding();
            ConsoleCallbackClient callbackInstance = new ConsoleCallbackClient();
            // Over the duplex channel, the callback instance receives console messages and the
            // finish notice from the service.
            BuilderClient client = new BuilderClient(callbackInstance, binding, new EndpointAddress(baseAddress, identity));
            try
            {
                // The proxy comes from the client's channel factory, and its operation timeout is
                // raised to 15 hours so that long builds and integrations do not end the call
                // early.
                IBuilder proxy = client.ChannelFactory.CreateChannel();
                ((IContextChannel)proxy).OperationTimeout = TimeSpan.FromHours(15);

                if (bBuild) 
                {
                    BuildParameter buildParms = new BuildParameter();
                    buildParms.Username = Environment.UserName;
                    buildParms.CreateRpfFiles = rpf;
                    // When InvokeBuild returns false, the program reports a build already running
                    // and returns without attempting the integration.
                    if (!proxy.InvokeBuild(buildParms))
                    {
                        Console.WriteLine("Build is currently running");
                        return;
                    }
                }
                if (!branchSpec.Equals(""))
                {
                    IntegrationParameter integrationParms = new IntegrationParameter();
                    integrationParms.IntegrationBranchSpec = branchSpec;
                    integrationParms.Unshelve = unshelve;
                    IntegrationResult result = proxy.InvokeIntegration(integrationParms);
                    // The change list number is printed before the running and error checks, so it
                    // appears even when those checks then end the run.
                    if (String.IsNullOrEmpty(result.ChangeListNumber))
                    {
                        Console.WriteLine("No change list number received");
                    }
                    else
                    {
                        Console.WriteLine("Integration of " + branchSpec + ": Change list " + result.ChangeListNumber);
                    }
                    if (result.AlreadyRunning)
                    {
                        Console.WriteLine("Integration is currently running");
                        return;
                    }
                    // An empty error message means the integration succeeded; any other text stops
                    // the program before unshelving.
                    if (!result.ErrorMessage.Equals(""))
                    {
                        Console.WriteLine("An error occurred: " + result.ErrorMessage);
                        return;
                    }
                    if (unshelve) 
                    {
                        // Unshelve
                        if (!isChangeListNumber(result.ChangeListNumber))
                        {
                            Console.WriteLine("Invalid change list number received");
                            return;
                        }
                        // Only a digit-only change list number reaches this command string.
                        Builder.callCmdCommand("p4 unshelve -s " + result.ChangeListNumber);
                        Console.WriteLine("Changelist " + result.ChangeListNumber + " unshelved");
                    }
                }
            }
            catch (Exception e)
            {
                // A failure in any call prints its message and any inner message, then aborts the
                // client; the close step below still runs.
                Console.WriteLine("Call failed: " + e.Message);
                if (e.InnerException!=null) Console.WriteLine("Details: " + e.InnerException.Message);
                client.Abort();
            }

            try
            {
                // Close can itself throw on a timeout or a communication error, and in those cases
                // the client is aborted instead.
                client.Close();
            }
            catch (TimeoutException)
            {
                client.Abort();
            }
            catch (CommunicationException)
            {
                client.Abort();
            }
        }
    }
}

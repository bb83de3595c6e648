/*
 * Prints each server callback to the console: forwarded messages as they arrive, and a fixed line
 * when the remote process ends.
 */
using System;
using RemoteBuildService;

namespace SimpleRemoteBuildClient
{
    class ConsoleCallbackClient : IConsoleCallback
    {
        public void ReceiveConsoleMessage(String message)
        {
            Console.WriteLine(message);
        }
        public void ProcessFinished()
        {
            Console.WriteLine("Process finished");
        }
    }
}

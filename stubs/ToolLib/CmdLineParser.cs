// Stand-in for the outside tool library's command-line parser, with only what the client calls.
using System;
using System.Collections.Generic;

namespace rage.ToolLib.CmdLine
{
    public class CmdLineParser
    {
        /// <summary>
        /// Switch name without its dash, mapped to the argument after it, or "true" when none follows.
        /// </summary>
        public Dictionary<String, String> Arguments { get; } = new Dictionary<String, String>();

        public CmdLineParser(String[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                {
                    continue;
                }
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-");
                Arguments[args[i].Substring(1)] = hasValue ? args[++i] : "true";
            }
        }
    }
}

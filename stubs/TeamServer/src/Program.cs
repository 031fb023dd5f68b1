// Stand-in (stubs/TeamServer): command line of the team/plan server stand-in.
//   mono TeamServerStandIn.exe [--port N] [--token HEX64]... [--planner-token HEX64]...
// Prints the two endpoints and serves until the process is stopped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace DalroLia.V2.Stubs.TeamServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            List<string> tokens = new List<string>(), plannerTokens = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--token") tokens.Add(args[i + 1]);
                else if (args[i] == "--planner-token") plannerTokens.Add(args[i + 1]);
                else { Console.Error.WriteLine("Onbekende optie: " + args[i]); return 2; }
            }
            using (TeamServerStandIn server = new TeamServerStandIn(port, tokens, plannerTokens))
            {
                Console.WriteLine("DALROLIA_TEAM_SERVER=" + server.TeamEndpoint);
                Console.WriteLine("DALROLIA_PLAN_SERVER=" + server.PlanEndpoint);
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

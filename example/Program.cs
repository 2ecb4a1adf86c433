using System;
using Bentley.Structural.SelectClient;

namespace Bentley.Structural.SelectClient.Example
{
    /// <summary>
    /// What a product does with the library at start-up: set the session's project, start its
    /// licence, mark a feature and stop the licence.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: Example <product id> <project guid> <project name> <feature guid>");
                return 2;
            }

            int productID = int.Parse(args[0]);
            Guid projectID = Guid.Parse(args[1]);
            using (var connect = new SelectServerConnect(SelectServerConnect.Mode.Tolerant))
            {
                connect.SetActiveProject(projectID);
                connect.SetProjectProperties(projectID, args[2]);
                if (!connect.StartDesktopLicense(productID, null, null, "Example", projectID))
                {
                    Console.WriteLine(connect.LastError);
                    return 1;
                }

                connect.MarkFeature(productID, args[3], null);
                connect.StopLicense(productID);
                return 0;
            }
        }
    }
}

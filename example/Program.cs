/*
 * Runs the command line: it loads the rules from the first argument, imports the second argument's
 * network with them, prints each collection's features, then writes the same collections to the
 * third argument. The one configuration object is passed to both the import and the export, so it
 * must be read first. The output repository holds nothing until Set hands it the input's
 * collections. The exit code is 2 for a wrong argument count, 1 for a failed step and 0 when all
 * steps succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.AmeliaXML;

namespace LANNOLOR.Services.Provider.AmeliaXML.Example
{
    /// <summary>
    /// Does the calling program's part: loads the rules, imports a network, prints its collections
    /// and exports them. Usage: CONFIG INPUT OUTPUT.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: CONFIG INPUT OUTPUT");
                return 2;
            }

            IsybauConfiguration config = new IsybauConfiguration(args[0]);
            // Report prints the outcome and passes it on, so a failed rule load stops before any
            // file is imported.
            if (!Report("Loading the rules from " + args[0], config.ReadConfigFile()))
                return 1;

            IsybauRepository input = new IsybauRepository(args[1]);
            if (!Report("Importing " + args[1], input.ReadIsybauFile(config)))
                return 1;

            foreach (FeatureCollection<string> fc in input.GetAll())
            {
                Console.WriteLine(fc.Id + ": " + fc.Features.Count + " features");
                foreach (Feature f in fc.Features)
                    Console.WriteLine("  MUID=" + Value(f, "MUID") + " TypeNo=" + Value(f, "TypeNo") + " NetTypeNo=" + Value(f, "NetTypeNo") + " " + Format(f.Geometry.Coordinates));
            }

            IsybauRepository output = new IsybauRepository(args[2]);
            output.Set(input.GetAll());
            return Report("Exporting to " + args[2], output.WriteIsybauFile(config)) ? 0 : 1;
        }

        private static bool Report(string step, bool succeeded)
        {
            Console.WriteLine(step + ": " + (succeeded ? "succeeded" : "failed"));
            return succeeded;
        }

        private static object Value(Feature f, string name)
        {
            return f.AttributeValues.ContainsKey(name) ? f.AttributeValues[name] : "-";
        }

        /// <summary>
        /// A point's Coordinates is a Position and prints as "(x, y)". Anything else is cast to a
        /// list of positions, each formatted by this method and joined by arrows; two positions
        /// give "(1, 2) -&gt; (3, 4)".
        /// </summary>
        private static string Format(object coordinates)
        {
            Position position = coordinates as Position;
            if (position != null)
                return "(" + position.X + ", " + position.Y + ")";
            return string.Join(" -> ", ((List<Position>)coordinates).Select(Format));
        }
    }
}

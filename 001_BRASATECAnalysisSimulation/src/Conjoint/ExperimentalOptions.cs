/*
 * Holds two experimental incremental pricing switches. Both are false until Read loads them from a
 * text file of name and value lines; names are matched without regard to case.
 */
using System.Linq;
using System.IO;
using BRASATEC;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static class ExperimentalOptions
    {
        public static bool UseIncrementalPricingInSimulation { get; private set; } = false;
        public static bool UseIncrementalPricingInSensitivity { get; private set; } = false;
        public static void Read(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    var lines = File.ReadAllLines(file);
                    foreach (var line in lines)
                    {
                        var tuple = line.Tokenize(':', ' ', '\t').AsArray();
                        // A line that does not split into exactly two tokens, or a value
                        // Convert.ToBoolean rejects, jumps to the catch. The catch resets both
                        // switches, even if earlier lines set them. A missing file leaves the
                        // current values unchanged.
                        if (tuple.Count() != 2)
                            throw new System.Exception();
                        if (string.Compare(tuple[0], nameof(UseIncrementalPricingInSimulation), true) == 0)
                            UseIncrementalPricingInSimulation = System.Convert.ToBoolean(tuple[1]);
                        if (string.Compare(tuple[0], nameof(UseIncrementalPricingInSensitivity), true) == 0)
                            UseIncrementalPricingInSensitivity = System.Convert.ToBoolean(tuple[1]);
                    }
                }
            }
            catch
            {
                UseIncrementalPricingInSimulation = false;
                UseIncrementalPricingInSensitivity = false;
            }
        }
    }
}

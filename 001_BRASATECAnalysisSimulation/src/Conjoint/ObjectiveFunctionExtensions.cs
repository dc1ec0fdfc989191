/*
 * Builds a report title for an objective function: a share objective takes the title of the
 * simulation method, and any other uses the function's description.
 */
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static class ObjectiveFunctionExtensions
    {
        public static string ToReportTitle(this ObjectiveFunction func, SimulationMethod method, bool pluralshares = true)
        {
            if (func == ObjectiveFunction.Share)
                return SimulationMethodFactory.ToReportTitle(method, pluralshares);
            return func.ToDescription();
        }
    }

}

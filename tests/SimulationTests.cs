using System;
using System.Globalization;
using BRASATEC.Analysis.Simulation.Conjoint;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    public class SimulationTests
    {
        private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

        [Fact]
        public void ShareOfPreferenceGivesLogitShares()
        {
            var exercise = Study.CreateExercise(out var utilities);
            utilities.Add("r1", 1, 0, -1, 0, 0.5, 1, -0.01, 0);
            var scenario = Study.Scenario(SimulationMethod.ShareOfPreference, new[] { "A", "Medium", "200" }, new[] { "B", "Large", "300" });

            var result = scenario.Run(utilities, 1.0, exercise, null, null, EnUs);

            Assert.True(result.Success, result.ErrorMessage);
            double total = Math.Exp(1.5) + 2;
            Assert.Equal(Math.Exp(1.5) / total, result.Results[new[] { SegmentationProviderConstants.TotalColumnLabel, "P1" }][ObjectiveFunction.Share].Value, 6);
            Assert.Equal(1 / total, result.Results[new[] { SegmentationProviderConstants.TotalColumnLabel, "P2" }][ObjectiveFunction.Share].Value, 6);
        }
    }
}

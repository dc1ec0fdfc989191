/*
 * Checks that segments and respondent weights are built correctly from demographic variables,
 * using three fake respondents. Segments turns variable and category arrays into a selection and
 * builds a SegmentationProvider. Respondent membership is then compared flag by flag against
 * SegmentLabels. Weighting tests build a RespondentWeightingProvider from a continuous variable
 * and from a logic variable whose category labels are weights. The de-DE culture there decides how
 * the decimal commas are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRASATEC.Data;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    public class SegmentationTests
    {
        private const string Total = SegmentationProviderConstants.TotalColumnLabel;
        private const string Other = SegmentationProviderConstants.OtherColumnLabel;

        /// <summary>
        /// Invariant culture is used so that continuous values such as "2.5" read with a decimal
        /// point.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Three respondents: r1 male, north, 25; r2 female, south, 55; r3 female, west, 40.
        /// </summary>
        private class FakeDemographics : IDemographicProvider
        {
            /// <summary>
            /// The Weight values cover a number, a blank and text that is not a number, which the
            /// weighting test needs.
            /// </summary>
            private readonly Dictionary<string, Dictionary<string, string>> _respondents = new Dictionary<string, Dictionary<string, string>>
            {
                { "r1", new Dictionary<string, string> { { "Gender", "1" }, { "Region", "N" }, { "Age", "25" }, { "Weight", "2.5" } } },
                { "r2", new Dictionary<string, string> { { "Gender", "2" }, { "Region", "S" }, { "Age", "55" }, { "Weight", "" } } },
                { "r3", new Dictionary<string, string> { { "Gender", "2" }, { "Region", "W" }, { "Age", "40" }, { "Weight", "heavy" } } }
            };

            /// <summary>
            /// Categorical variables pair each label with a stored value. Logic variables pair each
            /// label with a condition. For RegionWeight the labels "2" and "0,5" are the weights,
            /// and "50,5" uses a decimal comma.
            /// </summary>
            public IEnumerable<DemographicVariable> DemographicVariables { get; } = new[]
            {
                Variable("Gender", VariableDataType.Categorical, "Male", "1", "Female", "2"),
                Variable("Region", VariableDataType.Categorical, "North", "N", "South", "S", "West", "W"),
                Variable("Age", VariableDataType.Continuous),
                Variable("Weight", VariableDataType.Continuous),
                Variable("AgeGroup", VariableDataType.Logic, "Young", "Age < 30", "Old", "Age >= 50 and NOT (Region = \"N\")"),
                Variable("RegionWeight", VariableDataType.ContinuousLogic, "2", "Region = \"N\" OR Region = 'W'", "0,5", "Age > 50,5")
            };

            public Dictionary<string, string> GetRespondent(string id)
            {
                Dictionary<string, string> respondent;
                // Unknown ids give null instead of throwing.
                return _respondents.TryGetValue(id, out respondent) ? respondent : null;
            }

            private static DemographicVariable Variable(string label, VariableDataType type, params string[] labelvalues)
            {
                // Arguments are taken in label and value pairs. Continuous variables pass none and
                // so get no categories.
                return new DemographicVariable
                {
                    Label = label,
                    VariableType = type,
                    Categories = Enumerable.Range(0, labelvalues.Length / 2)
                        .Select(i => new DemographicCategory { Label = labelvalues[2 * i], Value = labelvalues[2 * i + 1] })
                        .ToArray()
                };
            }
        }

        private static ISegmentationProvider Segments(params string[][] selection)
        {
            // In each array the first element is the variable and the rest are the chosen
            // categories, kept in the order given.
            return SegmentationProvider.Create(new FakeDemographics(), selection.ToDictionary(s => s[0], s => s.Skip(1).ToArray()), Invariant);
        }

        [Fact]
        public void OneCategoricalVariable()
        {
            var segments = Segments(new[] { "Region", "North", "South" });

            // Other collects respondents who match no chosen category: r3 in the West, and ids
            // that are not known.
            Assert.Equal(new[] { Total, "North", "South", Other }, segments.SegmentLabels);
            Assert.Equal(new[] { true, true, false, false }, segments.GetRespSegments("r1"));
            Assert.Equal(new[] { true, false, true, false }, segments.GetRespSegments("r2"));
            Assert.Equal(new[] { true, false, false, true }, segments.GetRespSegments("r3"));
            Assert.Equal(new[] { true, false, false, true }, segments.GetRespSegments("unknown"));

            // Categories chosen out of their defined order keep the chosen order.
            segments = Segments(new[] { "Region", "South", "North" });
            Assert.Equal(new[] { Total, "South", "North", Other }, segments.SegmentLabels);
            Assert.Equal(new[] { true, false, true, false }, segments.GetRespSegments("r1"));
        }

        [Fact]
        public void TwoCategoricalVariablesMakeCombinationSegments()
        {
            var segments = Segments(new[] { "Gender", "Male", "Female" }, new[] { "Region", "North", "South" });

            // Combination segments vary the first variable's category in the outer loop. r3, a
            // female in the West, fits no combination and goes to Other.
            Assert.Equal(new[] { Total, "Male & North", "Male & South", "Female & North", "Female & South", Other }, segments.SegmentLabels);
            Assert.Equal(new[] { true, true, false, false, false, false }, segments.GetRespSegments("r1"));
            Assert.Equal(new[] { true, false, false, false, true, false }, segments.GetRespSegments("r2"));
            Assert.Equal(new[] { true, false, false, false, false, true }, segments.GetRespSegments("r3"));

            // Variables and categories chosen out of their defined order keep the chosen order.
            segments = Segments(new[] { "Region", "South", "North" }, new[] { "Gender", "Female", "Male" });
            Assert.Equal(new[] { Total, "South & Female", "South & Male", "North & Female", "North & Male", Other }, segments.SegmentLabels);
            Assert.Equal(new[] { true, true, false, false, false, false }, segments.GetRespSegments("r2"));
        }

        [Fact]
        public void OneLogicVariable()
        {
            var segments = Segments(new[] { "AgeGroup", "Young", "Old" });

            Assert.Equal(new[] { Total, "Young", "Old", Other }, segments.SegmentLabels);
            Assert.Equal(new[] { true, true, false, false }, segments.GetRespSegments("r1"));
            // r2 is 55 and not in the North, so r2 meets the Old condition.
            Assert.Equal(new[] { true, false, true, false }, segments.GetRespSegments("r2"));
            // r3 is 40, neither under 30 nor 50 or over, so r3 lands in Other.
            Assert.Equal(new[] { true, false, false, true }, segments.GetRespSegments("r3"));
        }

        [Fact]
        public void CategoricalAndLogicVariable()
        {
            var segments = Segments(new[] { "Gender", "Male", "Female" }, new[] { "AgeGroup", "Young", "Old" });

            Assert.Equal(new[] { Total, "Male & Young", "Male & Old", "Female & Young", "Female & Old", Other }, segments.SegmentLabels);
            Assert.Equal(new[] { true, true, false, false, false, false }, segments.GetRespSegments("r1"));
            // r2 is female and Old, the fifth label.
            Assert.Equal(new[] { true, false, false, false, true, false }, segments.GetRespSegments("r2"));
            Assert.Equal(new[] { true, false, false, false, false, true }, segments.GetRespSegments("r3"));
        }

        [Fact]
        public void EmptySelectionGivesTheDefaultSegment()
        {
            var segments = Segments();

            // With nothing chosen, only the total segment remains.
            Assert.Equal(1, segments.SegmentCount);
            Assert.Equal(new[] { Total }, segments.SegmentLabels);
            Assert.Equal(new[] { true }, segments.GetRespSegments("r1"));
        }

        [Fact]
        public void ContinuousWeightVariable()
        {
            var weighting = RespondentWeightingProvider.Create(new FakeDemographics(), "Weight", Invariant);
            double weight = 0;

            // True means a usable weight was found. For r2's blank value the call returns false
            // and sets the weight to 1.
            Assert.True(weighting.GetWeight("r1", ref weight));
            Assert.Equal(2.5, weight);
            Assert.False(weighting.GetWeight("r2", ref weight));
            Assert.Equal(1, weight);
            // For a value that cannot be parsed the call throws, and the message names the
            // respondent.
            var error = Assert.Throws<Exception>(() => weighting.GetWeight("r3", ref weight));
            Assert.Contains("'r3'", error.Message);
        }

        [Fact]
        public void LogicWeightVariableUsesCategoryLabelsAsWeights()
        {
            // With de-DE, "0,5" reads as 0.5 and "Age > 50,5" compares against 50.5.
            var weighting = RespondentWeightingProvider.Create(new FakeDemographics(), "RegionWeight", new CultureInfo("de-DE"));
            double weight = 0;

            Assert.True(weighting.GetWeight("r1", ref weight));
            // r1 is in the North, so the first condition gives weight 2. r2 (South, 55) matches
            // only the second condition, giving 0.5.
            Assert.Equal(2, weight);
            Assert.True(weighting.GetWeight("r2", ref weight));
            Assert.Equal(0.5, weight);
            Assert.True(weighting.GetWeight("r3", ref weight));
            Assert.Equal(2, weight);
            Assert.False(weighting.GetWeight("unknown", ref weight));
            Assert.Equal(1, weight);
        }
    }
}

/*
 * Builds ConjointScenario objects from fixed holdout tasks so they can be simulated like any other
 * scenario. Convert walks the exercise's holdout tasks in order. It passes each task's concepts,
 * together with the exercise's NoneParameter, to ConvertTask and copies the task label onto the
 * result. Both ConvertTask overloads turn each concept row into an option labelled Concept1,
 * Concept2 and so on. The integer overload also turns level codes into level labels and applies
 * conditional prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static class HoldoutTaskConverter
    {
        public static IEnumerable<ConjointScenario> Convert(IConjointExerciseInfo exercise)
        {
            var scenarios = new List<ConjointScenario>();
            for (int i = 0; i < exercise.ReadOnlyHoldoutTaskInfo.Count(); i++)
            {
                var scenario = ConvertTask(exercise, exercise.ReadOnlyHoldoutTaskInfo[i].Concepts, exercise.NoneParameter);
                scenario.Label = exercise.ReadOnlyHoldoutTaskInfo[i].Label;
                scenarios.Add(scenario);
            }
            return scenarios;
        }

        public static ConjointScenario ConvertTask(IConjointExerciseInfo exercise, int[][] task, bool includenone)
        {
            // Every concept row must hold one entry per project attribute; a mismatch throws
            // before any option is built.
            if (task.ColumnCount() != exercise.AttributeInfo.AttributeCount)
                throw new Exception("The fixed task has a different number of attributes than the project.");

            ConjointScenario scenario = new ConjointScenario() { IncludeNoneOption = includenone };
            List<ScenarioOption> options = new List<ScenarioOption>();

            for (var c = 0; c < task.RowCount(); c++)
            {
                List<string> variables = new List<string>();

                for (int a = 0; a < exercise.AttributeInfo.AttributeCount; a++)
                {
                    // Codes are 1-based, so code 3 on attribute 0 gives the label of level index
                    // 2; a code of 0 or below marks the attribute as absent.
                    if (task[c][a] > 0)
                        variables.Add(exercise.AttributeInfo.GetAttributeLevelLabel(a, task[c][a] - 1));
                    else
                        variables.Add("N/A");
                }

                // This runs after the labels are filled in. Each conditional price table
                // overwrites its price attribute's label with Item1 of the entry keyed by the
                // concept's raw codes for the participating attributes, taken in attribute order.
                for (int cpt = 0; cpt < exercise.ReadOnlyConditionalPriceInfo.Count(); cpt++)
                {
                    var priceattribute = exercise.ReadOnlyConditionalPriceInfo[cpt].PriceAttribute;
                    var participants = exercise.ReadOnlyConditionalPriceInfo[cpt].ParticipatingAttributes;
                    var conditions = task[c].Where((x, i) => participants.Contains(i)).ToArray();

                    variables[priceattribute] = exercise.ReadOnlyConditionalPriceInfo[cpt][conditions].Item1;
                }

                options.Add(new ScenarioOption() { Label = string.Format("Concept{0}", c + 1), Variables = variables.ToArray() });
            }

            scenario.Options = options.ToArray();
            return scenario;
        }

        /// <summary>
        /// Rows are used as the option variables exactly as given, with no level lookup and no
        /// conditional pricing.
        /// </summary>
        public static ConjointScenario ConvertTask(IConjointExerciseInfo exercise, string[][] task, bool includenone)
        {
            if (task.ColumnCount() != exercise.AttributeInfo.AttributeCount)
                throw new Exception("The fixed task has a different number of attributes than the project.");

            ConjointScenario scenario = new ConjointScenario() { IncludeNoneOption = includenone };
            List<ScenarioOption> options = new List<ScenarioOption>();

            for (var c = 0; c < task.RowCount(); c++)
                options.Add(new ScenarioOption() { Label = string.Format("Concept{0}", c + 1), Variables = task[c] });

            scenario.Options = options.ToArray();
            return scenario;
        }
    }
}

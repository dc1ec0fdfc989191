using BRASATEC.Application;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using brasatec = global::BRASATEC.Data.Conjoint;


namespace BRASATEC.Analysis.Simulation.Conjoint
{
    /*
	 * Creates a simulator, calculates shares, and sorts the product outputs appropriately
     */
	public static partial class ScenarioAnalysis
    {
        /// <summary>
        /// We stop doing exhaustive searches if we exceed this number of possible combinations,
        /// for memory and performance concerns.
        /// </summary>
        public const int MaxExhaustiveSearchCombinations = 1000000000;

        /// <summary>
        /// Method to run past scenario code (currently in USimHandler) very close to what it was.
        /// </summary>
        /// <param name="scenario">The scenario to evaluate</param>
        /// <param name="utilities">The individual respondent utilities</param>
        /// <param name="exponent">If not 1.0, this parameter is used in the simulations to exaggerate differences in shares</param>
        /// <param name="exercise">The exercise definition</param>
        /// <param name="segments">A segmentation provider</param>
        /// <param name="weighting">A respondent weighting provider</param>
        /// <param name="progress">A progress meter</param>
        /// <param name="locale">The regional locale</param>
        /// <param name="userinteraction">The form object uses this for user interaction.  It's necessary for the scenario analysis to pop up an interactive error message so the user can fix their message.</param>
        /// <returns>The results</returns>
        public static SimulationResult Run(this IConjointScenario scenario, IUtilityDataProvider utilities, double exponent, 
            IConjointExerciseInfo exercise, ISegmentationProvider segments, IRespondentWeightingProvider weighting, 
            CultureInfo locale, IProgressMeter progress = null, IUserInteraction userinteraction=null)
        {
            try
            {
                // A provider that does not implement the attribute-model interface yields null
                // here. The resulting exception is caught below and returned as a failed result.
                var attributetable = utilities as IUtilityAttributeModelProvider;
                var model = exercise.AttributeInfo.MergeModels(attributetable.GetAttributeModel());
                // The utility vector must line up with the model under dummy coding, counting the
                // final non-reference level and, when the exercise has one, the none parameter.
                if (utilities.UtilityCount != model.GetCodedParameterCount(BRASATEC.Data.VariableCodingMethod.Dummy, include_final_non_reference: true, includenone: exercise.NoneParameter))
                    throw new Exception("The utility count does not match the attribute table.");

                if (scenario.Options.Count() == 0)
                    throw new Exception("The scenario has no defined options or products.");

                // parse all the option value strings.
                var optionvalues = scenario.Options.Select(s => s.ToOptionValues(exercise, locale).ToArray()).ToArray();
                
                // Range scenarios are detected before solver scenarios, and a scenario may not mix
                // the two.
                if (optionvalues.Any(o => o.Any(v => v.IsRange)))   // this is a range scenario
                {
                    // but if it contains ranges, it cannot contain solvers too.
                    if (optionvalues.Any(o => o.Any(v => v.ExpressionType == "SOLVE")))
                        throw new Exception("A scenario cannot have both ranges and solver functions.");

                    // evaluate correct type of range analysis
                    switch (scenario.Settings.SearchSettings.SearchAlgorithm)
                    {
                        case SearchAlgorithm.Sensitivity:
                            return SensitivityAnalysis(scenario, optionvalues, utilities, model, exponent, exercise, exercise.PricingInfo as IPricingEvaluator, segments, weighting, locale, progress);
                        default:
                            return SearchAnalysis(scenario, optionvalues, utilities, model, exponent, exercise, exercise.PricingInfo as IPricingEvaluator, segments, weighting, locale, progress, userinteraction);
                    }
                }
                else if (optionvalues.Any(o => o.Any(v => v.ExpressionType == "SOLVE")))  // This is a solver scenario
                {
                    // Only one SOLVE value is allowed across all options, because bisection varies
                    // a single level.
                    if (optionvalues.Sum(o => o.Count(v => v.ExpressionType == "SOLVE")) > 1)
                        throw new Exception("A scenario can have only a single solver function.");

                    return SolverAnalysis(scenario, optionvalues, utilities, model, exponent, exercise, exercise.PricingInfo as IPricingEvaluator, segments, weighting, locale, progress);
                }
                else    // This is a simple simulation scenario
                {
                    return SimulationAnalysis(scenario, optionvalues, utilities, model, exponent, exercise, exercise.PricingInfo as IPricingEvaluator, segments, weighting, locale, progress);
                }
            }
            catch (Exception ex)
            {
                // Every exception from parsing, validation or analysis is turned into a failed
                // result carrying its message, rather than being thrown to the caller.
                return SimulationResult.Fail(ex.Message);
            }
        }

        private static SimulationResult SimulationAnalysis(IConjointScenario scenario, ScenarioOptionValue[][] optionvalues,
            IUtilityDataProvider utilities, brasatec.IAttributeModel model, double exponent, IConjointExerciseInfo exercise, IPricingEvaluator pricingeval,
            ISegmentationProvider segments, IRespondentWeightingProvider weighting, CultureInfo locale, IProgressMeter progress)
        {
            var simulationmethod = SimulationMethodFactory.Create(scenario.Settings.SimulationMethod, exercise, model, scenario.IncludeNoneOption, scenario.Settings);
            var results = SimulationResult.Create("Simulation");
            var shareinfo = NettedShareInfoConverter.CreateInfo(scenario);
            results.InitializeScenarioProperties(utilities, exercise, scenario, shareinfo, locale);
            // The pricing evaluator is reset for this exercise before results are set, so state
            // from an earlier run does not carry over.
            pricingeval?.Reset(exercise);   // now it's ready to evaluate

            // Check for violation of alternative specific rules or prohibitions
            var constraints = ScenarioAnalysis.DesignConstraintsManager.Create(exercise, model);
            // Each option becomes a plain array of numeric values. This requires every value to be
            // present; a missing value throws and is reported as a failure.
            var finalvalues = new double[optionvalues.Length][];
            for (int i = 0; i < optionvalues.Length; ++i)
                finalvalues[i] = optionvalues[i].Select(v => v.Value.Value).ToArray();

            var itemizedwarnings = new List<string>();
            var asrule = constraints.ViolatesAltSpecRules(finalvalues);
            // The rule check converts to true when a rule is violated, and it can still carry a
            // warning when it does not.
            if (asrule)
            {
                // The exercise setting chooses between refusing to simulate and adding a warning.
                // Without the setting, a warning is added.
                if (exercise.AdditionalSettings.GetValueAsType("ShowErrorForProhibitions", false))
                    return SimulationResult.Fail("The scenario cannot be simulated because it violates one or more alternative-specific rules from the questionnaire design.");
                itemizedwarnings.Add("Warning: This scenario violates one or more alternative-specific rules from the questionnaire design.");
            }
            else if (!string.IsNullOrEmpty(asrule.Warning))
            {
                itemizedwarnings.Add(asrule.Warning);
            }
            // Prohibitions are checked independently of the rule check, so both warnings can
            // appear together.
            if (constraints.IsProhibited(finalvalues))
            {
                if (exercise.AdditionalSettings.GetValueAsType("ShowErrorForProhibitions", false))
                    return SimulationResult.Fail("The scenario cannot be simulated because it contains one or more prohibited combinations from the questionnaire design.");
                itemizedwarnings.Add("Warning: This scenario contains one or more prohibited combinations from the questionnaire design.");
            }
            // Create the simulator and set the output results accordingly.
            
            switch (utilities.UtilityType)
            {
                case UtilityType.Individual:
                    results.SetSimulationResults(Simulator.Simulate(
                        finalvalues, (IIndividualUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, simulationmethod, 
                        exercise, segments, weighting, scenario.Settings.SaveIndividualResults, shareinfo, progress), 
                        exercise, locale, pricingeval);
                    break;
                case UtilityType.Aggregate:
                    // Aggregate utilities are simulated without segments, weighting, individual
                    // results or progress.
                    results.SetSimulationResults(Simulator.Simulate(
                        finalvalues, (IAggregateUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, simulationmethod,
                        exercise, shareinfo),
                        exercise, locale, pricingeval);
                    break;
                default:
                    throw new Exception("No simulator exists for this type of utilities.");
            }
            
            // Warnings are attached after the shares are set and before the result is finished.
            results.AddWarnings(itemizedwarnings);
            results.Finish();
            
            return results;
        }

        private static SimulationResult SolverAnalysis(IConjointScenario scenario, ScenarioOptionValue[][] optionvalues,
             IUtilityDataProvider utilities, brasatec.IAttributeModel model, double exponent, IConjointExerciseInfo exercise, IPricingEvaluator pricingeval,
            ISegmentationProvider segments, IRespondentWeightingProvider weighting, CultureInfo locale, IProgressMeter progress)
        {
            // This is similar to sensitivity analysis, except there's just a single iteration to solve for the desired share
            // by using a bisection search. 
            // This could also use pricing() instead of the solve function, and force a share to be close to 0 or 100.

            // set up a progress meter, if it exists
            int iterations = 1000; // give it 1000 chances
            // The meter runs from 0 to the iteration limit in steps of 1, which matches the
            // position set after each pass.
            if (progress != null)
            {
                progress.EnableVisualProgress(true);
                progress.EnableCancel(true);
                progress.SetParameters(0, iterations, 1);
                progress.Begin();
            }

            // Run has already ensured there is exactly one SOLVE value, so the first match is the
            // only one.
            var positionoption = optionvalues.IndexOf(o => o.Any(v => v.ExpressionType == "SOLVE"));
            if (positionoption == -1) throw new Exception("There is no solver function.  Somebody really screwed up.");
            var positionattribute = optionvalues[positionoption].IndexOf(v => v.ExpressionType == "SOLVE");

            // get the desired share.  we expect it is in the 0-100 range unless it's total utility simulation.
            var desiredvalue = optionvalues[positionoption][positionattribute].Value.Value;
            // Shares are compared as fractions unless the method is total utility, so a target
            // entered as 25 becomes 0.25 here. Under total utility the entered value is used
            // unchanged.
            if (scenario.Settings.SimulationMethod != SimulationMethod.TotalUtility)
                desiredvalue /= 100.0;  // treat as in the [0-1] range

            // The option label, together with "Total@INTERNAL", forms the key for reading this
            // product's share from the results.
            string totalproductname = scenario.Options[positionoption].Label;  // this gets used to identify our output row and column

            // the scenario option for the total product is first, and the product we're solving for immediately after
            // We're solving for a level of the attribute after that (offset)
            double[] levelvalues = optionvalues[positionoption].Select(v => v.Value.Value).ToArray().GetLevelValues(positionattribute, exercise).AsArray();

                try
                {
                    // First, iterate at the minimum level
                    double leftvalue = levelvalues.Min();
                    // Each trial starts from a fresh copy of the parsed values, so only the solved
                    // cell differs from the user's scenario and earlier trials leave nothing
                    // behind.
                    var copyoptions = optionvalues.Copy();
                    copyoptions[positionoption][positionattribute] = ScenarioOptionValue.Create(leftvalue);
                    // The nested simulation gets no progress meter, so it cannot reset or end the
                    // solver's own meter, which counts bisection iterations.
                    var leftresult = SimulationAnalysis(scenario, copyoptions, utilities, model, exponent, exercise, pricingeval, segments, weighting, locale, null);
                    double? leftshare = null;
                    if (leftresult.Success)
                    {
                        // we could also extract share from PRICING() function
                        leftshare = leftresult.Results[new[] { "Total@INTERNAL", totalproductname }][ObjectiveFunction.Share].Value;
                        // An endpoint that already gives the target share is returned straight
                        // away, with the solved level recorded on the result.
                        if (leftshare.Value.AlmostEquals(desiredvalue))   // if we're close enough, just set it and return.
                        {
                            leftresult.SetSolverResults(positionoption, positionattribute, leftvalue);
                            return leftresult;
                        }
                    }

                    // Now simulate at the maximum level
                    double rightvalue = levelvalues.Max();
                    copyoptions = optionvalues.Copy();
                    copyoptions[positionoption][positionattribute] = ScenarioOptionValue.Create(rightvalue);
                    var rightresult = SimulationAnalysis(scenario, copyoptions, utilities, model, exponent, exercise, pricingeval, segments, weighting, locale, null);
                    double? rightshare = null;
                    if (rightresult.Success)
                    {
                        // we could also extract share from PRICING() function
                        rightshare = rightresult.Results[new[] { "Total@INTERNAL", totalproductname }][ObjectiveFunction.Share].Value;  
                        if (rightshare.Value.AlmostEquals(desiredvalue))
                        {
                            rightresult.SetSolverResults(positionoption, positionattribute, rightvalue);
                            return rightresult;
                        }
                    }

                    // Each pass halves the interval between the level endpoints. Up to 1000 passes
                    // are allowed, and the loop leaves early only when a share almost equals the
                    // target or an exception is thrown.
                    for (int i = 0; i < iterations; ++i)
                    {
                        // Check for cancel
                        if (progress != null && progress.CheckForCancel())
                            throw new OperationCanceledException("The simulation was canceled.");

                        // Iterate on the midpoint
                        double midvalue = (leftvalue + rightvalue) / 2;
                        copyoptions = optionvalues.Copy();
                        copyoptions[positionoption][positionattribute] = ScenarioOptionValue.Create(midvalue);

                        var midresult = SimulationAnalysis(scenario, copyoptions, utilities, model, exponent, exercise, pricingeval, segments, weighting, locale, null);
                        double? midshare = null;
                        if (midresult.Success)
                        {
                            // we could also extract share from PRICING() function
                            midshare=midresult.Results[new[] { "Total@INTERNAL", totalproductname }][ObjectiveFunction.Share].Value; 
                            if (midshare.Value.AlmostEquals(desiredvalue))
                            {
                                midresult.SetSolverResults(positionoption, positionattribute, midvalue);
                                return midresult;
                            }
                        }

                        // The endpoints and shares are traced on every pass, which helps explain a
                        // search that fails to bracket the target.
                        Trace.WriteLine($"left {leftvalue}, mid {midvalue}, right {rightvalue}");
                        Trace.WriteLine($"leftshare {leftshare}, midshare {midshare}, rightshare {rightshare}");

                        // None of the simulations got it right, so evaluate next set of endpoints for binary search
                        if (midshare == null) throw new Exception("A value in the search resulted in a simulation error: " + midresult.ErrorMessage);
                        else if (leftshare != null && desiredvalue.IsBetween(leftshare.Value, midshare.Value))   // Desired share is between left and mid, so constrict right-side
                        {
                            rightvalue = midvalue;
                            rightshare = midshare;
                            rightresult = midresult;
                            Trace.WriteLine("It's between left and mid");
                        }
                        else if (rightshare != null && desiredvalue.IsBetween(midshare.Value, rightshare.Value))  // Desired share is between mid and right, so constrict left-side
                        {
                            leftvalue = midvalue;
                            leftshare = midshare;
                            leftresult = midresult;
                            Trace.WriteLine("It's between mid and right");
                        }
                        else
                        {
                            // they don't bracket.  Uh oh.  This probably is due to scenario prohibitions.
                            if (leftshare == null) throw new Exception("A value in the search resulted in a simulation error: " + leftresult.ErrorMessage);
                            else if (rightshare == null) throw new Exception("A value in the search resulted in a simulation error: " + rightresult.ErrorMessage);
                            else throw new Exception("Could not find a value that produces the desired share.  It may not be within the range of the level values, or there may be prohibitions that prevent finding it.");
                        }

                        // The position is i + 1, so the meter reaches the limit only on the final
                        // pass.
                        if (progress != null)
                            progress.SetPosition(i + 1, "Iteration " + (i + 1) + "/" + iterations);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown instead of being turned into a failed result, so
                    // the caller's progress handling sees it.
                    throw; // pass it back to BRASATEC's progress meter yet higher up the stack
                }
                catch (Exception ex)
                {
                    return SimulationResult.Fail(ex.Message);
                }
                finally
                {
                    // The meter is ended on every exit path, including early returns and
                    // cancellation, but only when one was supplied.
                    if (progress != null)
                        progress.End();
                }

            

            // This is reached only when every iteration ran without any share matching the target.
            return SimulationResult.Fail("Could not find a value that produces the desired share.  It may not be within the range of the level values, or there may be prohibitions that prevent finding it.");
        }
    }
}

/*
 * Runs sensitivity and search analyses over a grid of scenario options, where each cell is either
 * a fixed number or a range of candidate values. Sensitivity analysis builds a base matrix from
 * fixed values and range defaults. It then derives candidate matrices by a sequential, parallel or
 * exhaustive strategy, drops or flags candidates that break design constraints or extrapolate,
 * simulates the rest with individual or aggregate utilities and adds each output to one
 * SimulationResult. Search analysis splits the same grid into a base matrix and a set of range
 * fields and hands both to a SearchController, whose Run produces the result. When a progress
 * meter is given, sensitivity analysis begins it first, polls it for cancellation before each
 * candidate and ends it last.
 */
using BRASATEC;
using BRASATEC.Analysis.Simulation;
using BRASATEC.Application;
using BRASATEC.Data.Conjoint;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static partial class ScenarioAnalysis
    {
        #region Sensitivity Analysis

        /// <summary>
        /// Returns a result holding one sensitivity entry per simulated candidate, and the caller
        /// owns it. If anything fails, the partly filled result is disposed before the exception is
        /// rethrown. Rows of optionvalues are options (products) and columns are attributes, and
        /// every candidate matrix passed to the simulator has the same layout.
        /// </summary>
        private static SimulationResult SensitivityAnalysis(IConjointScenario scenario, ScenarioOptionValue[][] optionvalues, IUtilityDataProvider utilities, BRASATEC.Data.Conjoint.IAttributeModel model, double exponent, IConjointExerciseInfo exercise, IPricingEvaluator pricingeval, ISegmentationProvider segments, IRespondentWeightingProvider weighting, System.Globalization.CultureInfo locale, BRASATEC.Application.IProgressMeter progress)
        {
            // This value is constant true, so each "|=" below sets the matching warning flag as
            // soon as one violating candidate is seen.
            bool blAnyProhibitions = true;

            // Cancellation is enabled here so that the CheckForCancel calls inside each strategy
            // loop can stop the run with an OperationCanceledException.
            if (progress != null) {
                progress.EnableVisualProgress(false);
                progress.EnableCancel(true);
                progress.Begin();
            }

            // Built once, and the same method object is passed to every Simulate call below for
            // both utility types.
            ISimulationMethod method = SimulationMethodFactory.Create(scenario.Settings.SimulationMethod, exercise, model, scenario.IncludeNoneOption, scenario.Settings);

            // Scenario-level properties are set once on the result, and each candidate later adds
            // only its own sensitivity entry.
            SimulationResult results = SimulationResult.Create("Sensitivity");
            // Computed once from the scenario, then shared by the result and by every simulation.
            INettedShareInfo netshareinfo = NettedShareInfoConverter.CreateInfo(scenario);
            results.InitializeScenarioProperties(utilities, exercise, scenario, netshareinfo, locale);
            // The evaluator is reset once before any candidate and then passed to every
            // AddSensitivityResult call.
            if (pricingeval != null) {
                pricingeval.Reset(exercise);
            }
            // Supplies the two checks applied to every candidate, prohibited rows and
            // alternative-specific violators. It also supplies the ExcludeProhibitionsFromSearch
            // switch that decides whether violating candidates are skipped or kept.
            DesignConstraintsManager designconstraints = DesignConstraintsManager.Create(exercise, model);
            try {

                //create a simulator
                Simulator simulator = Simulator.CreateSimulator(exercise);

                // Holds only the range cells, keyed by the pair {option row, attribute column}.
                // Its keys drive the sequential loop and every LINQ selection of varied rows and
                // columns below.
                MultikeyDictionary<int, ScenarioOptionValue> dicDynamicFields = new MultikeyDictionary<int, ScenarioOptionValue>(2);
                // Base matrix that every candidate is copied from. Fixed cells hold their value
                // and range cells hold their default, so a candidate differs from the base only in
                // the cells a strategy overwrites.
                double[][] staticvalues = new double[optionvalues.Length][];
                //load the base options and create the variable value tuples
                for (int i = 0; i < scenario.Options.Length; i++) {

                    // Rows are counted by scenario.Options.Length, so that count must not exceed
                    // optionvalues.Length.
                    staticvalues[i] = new double[optionvalues[i].Length];
                    for (int j = 0; j < optionvalues[i].Length; j++) {
                        // A range cell must carry a default, which becomes its base value, and the
                        // cell is registered as dynamic. A range without a default aborts the
                        // whole analysis before any simulation runs.
                        if (optionvalues[i][j].IsRange == true) {
                            if (optionvalues[i][j].Default != null) {
                                staticvalues[i][j] = optionvalues[i][j].Default.Value;
                                dicDynamicFields[new int[] {i, j}] = optionvalues[i][j];
                            }
                            else {
                                throw new System.Exception("No default value has been specified for a sensitivity search field.");
                            }
                        }
                        else {
                            staticvalues[i][j] = optionvalues[i][j].Value.Value;
                        }
                    }
                }

                // These flags feed the two warnings added after all candidates are processed: one
                // for violators that were kept and one for violators that were skipped.
                bool blIncludedAnyProhibitions = false, blExcludedAnyProhibitions = false;
                // In sequential mode each dynamic field is swept on its own while every other cell
                // stays at its fixed value or default. For example, field (0,2) with values
                // {10,20,30} and field (1,2) with {5,15} give 3 + 2 = 5 candidates, not 3 × 2.
                if (scenario.Settings.SearchSettings.SensitivityMethod == SensitivityMethod.Sequential) {
                    //iterate all values
                    foreach (int[] field in dicDynamicFields.Keys) {

                        int ro = field[0];
                        int col = field[1];
                        ScenarioOptionValue rangevalue = dicDynamicFields[field];

                        // One copy per field is enough, because only cell [ro][col] changes in the
                        // inner loop and each value overwrites the previous one.
                        double[][] candidate = CollectionExtensions.Copy(staticvalues);
                        foreach (double v in rangevalue.Values) {
                            // Checked before each candidate. A cancel ends the run with an
                            // exception rather than returning partial results, and the catch below
                            // disposes the result.
                            if (progress != null && progress.CheckForCancel() == true) {
                                throw new System.OperationCanceledException("The simulation was canceled.");
                            }
                            candidate[ro][col] = v;

                            // Collects the indices of products that break a prohibition or an
                            // alternative-specific rule. When violators are kept, the list is
                            // stored with the entry.
                            List<int> lsViolatedProductNumbers = new List<int>();

                            lsViolatedProductNumbers.AddRange(designconstraints.FindProhibitedRows(candidate));
                            lsViolatedProductNumbers.AddRange(designconstraints.FindAltSpecViolators(candidate));

                            if (lsViolatedProductNumbers.Count() > 0) {
                                // When exclusion is on, a violating candidate produces no entry at
                                // all. Otherwise it is simulated like any other and the result
                                // later carries a warning.
                                if (designconstraints.ExcludeProhibitionsFromSearch == true) {
                                    blExcludedAnyProhibitions |= blAnyProhibitions;
                                    continue;
                                }
                                else {
                                    blIncludedAnyProhibitions |= blAnyProhibitions;
                                }
                            }

                            // For methods that do not allow extrapolation, a candidate is dropped
                            // when any attribute of any row is extrapolated. No warning is
                            // recorded for these drops.
                            if (SimulationMethodFactory.AllowsExtrapolation(scenario.Settings.SimulationMethod) == false) {
                                bool extrapolated = false;
                                // The break only leaves the inner attribute loop, so the outer
                                // condition is what stops scanning rows after a hit.
                                for (int i = 0; (i < candidate.RowCount() && extrapolated == false); i++) {
                                    for (int j = 0; j < exercise.AttributeInfo.AttributeCount; j++) {
                                        if (candidate[i].IsExtrapolated(j, exercise) == true) {
                                            extrapolated = true;
                                            break;
                                        }
                                    }
                                }
                                if (extrapolated == true) {
                                    continue;
                                }
                            }

                            // Individual utilities use the overload that also takes segments and
                            // weighting, while aggregate utilities use the shorter overload
                            // without them. Any other utility type aborts the analysis.
                            switch (utilities.UtilityType) {
                                case UtilityType.Individual:
                                    // The output is disposed when the using block ends, so it is
                                    // only read inside the block by the success check and
                                    // AddSensitivityResult.
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IIndividualUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, segments, weighting, false, netshareinfo, null)) {
                                        // A failed simulation aborts the whole analysis with the
                                        // simulator's message instead of skipping the candidate.
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }
                                        // The tuple list names only the single cell this candidate
                                        // varied, as option, attribute and value.
                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        tuplelist.AddOrReplace(ro, col, v);
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                case UtilityType.Aggregate:
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IAggregateUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, netshareinfo)) {
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }

                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        tuplelist.AddOrReplace(ro, col, v);
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                default:
                                    throw new System.Exception("No simulator exists for this type of utilities");
                            }
                        }
                    }
                }
                //perform parallel sensitivity searches
                else if (scenario.Settings.SearchSettings.SensitivityMethod == SensitivityMethod.Parallel) {
                    // In parallel mode, for each attribute column, all options with a range in
                    // that column step through their value lists together, index by index. For
                    // example, if options 0 and 2 each have four values in column 3, four
                    // candidates are built and candidate u sets both options to their u-th value.
                    for (int co = 0; co < staticvalues.ColumnCount(); co++) {
                        //first identify attribute - these are dynamic fields that are in this column
                        int[] optionstovary = dicDynamicFields.Keys.Where(k => k[1] == co).Select(k => k[0]).OrderBy(k => k).ToArray();
                        // A column with no dynamic field produces no candidates.
                        if (optionstovary.Count() == 0) {
                            continue;
                        }

                        // Maps each option row to its range for this column. The first range's
                        // value count sets the number of steps.
                        Dictionary<int, ScenarioOptionValue> vector = dicDynamicFields.Keys.Where(k => k[1] == co).ToDictionary(k => k[0], k => dicDynamicFields[k]);
                        int tuplecount = vector.Values.First().Values.Count();

                        // Index-by-index pairing needs all ranges in a column to have the same
                        // length, so unequal lengths abort the analysis.
                        if (vector.Values.All(v => v.Values.Count() == tuplecount) == false) {
                            throw new System.Exception("The number of possible values must be the same for all products when running sensitivity in Parallel mode.");
                        }

                        //create a set of tuples within this vector, one for each index in the vector
                        double[][] tuplevalues = CollectionExtensions.AllocateMatrix<double>(tuplecount, optionstovary.Count());
                        // tuplevalues has tuplecount rows and one column per varied option, so
                        // tuplevalues[u][r] is the u-th value of option optionstovary[r].
                        for (int ro = 0; ro < optionstovary.Count(); ro++) {
                            ScenarioOptionValue rangevalue = vector[optionstovary[ro]];
                            for (int u = 0; u < tuplecount; u++) {
                                if (u < rangevalue.Values.Length) {
                                    tuplevalues[u][ro] = rangevalue.Values[u];
                                }
                                else {
                                    tuplevalues[u][ro] = rangevalue.Values[0];
                                }
                            }
                        }

                        for (int u = 0; u < tuplecount; u++) {
                            if (progress != null && progress.CheckForCancel() == true) {
                                throw new System.OperationCanceledException("The simulation was canceled.");
                            }

                            // A fresh copy is taken per step because several cells change at once.
                            // Range cells in other columns keep their defaults for these
                            // candidates.
                            double[][] candidate = CollectionExtensions.Copy(staticvalues);
                            for (int r = 0; r < optionstovary.Count(); r++) {
                                candidate[optionstovary[r]][co] = tuplevalues[u][r];
                            }

                            List<int> lsViolatedProductNumbers = new List<int>();
                            lsViolatedProductNumbers.AddRange(designconstraints.FindProhibitedRows(candidate));
                            lsViolatedProductNumbers.AddRange(designconstraints.FindAltSpecViolators(candidate));

                            if (lsViolatedProductNumbers.Count() > 0) {
                                if (designconstraints.ExcludeProhibitionsFromSearch == true) {
                                    blExcludedAnyProhibitions |= blAnyProhibitions;
                                    continue;
                                }
                                else {
                                    blIncludedAnyProhibitions |= blAnyProhibitions;
                                }
                            }
                            if (SimulationMethodFactory.AllowsExtrapolation(scenario.Settings.SimulationMethod) == false) {
                                bool extrapolated = false;
                                for (int i = 0; (i < candidate.RowCount() && extrapolated == false); i++) {
                                    for (int j = 0; j < exercise.AttributeInfo.AttributeCount; j++) {
                                        if (candidate[i].IsExtrapolated(j, exercise) == true) {
                                            extrapolated = true;
                                            break;
                                        }
                                    }
                                }
                                if (extrapolated == true) {
                                    continue;
                                }
                            }

                            switch (utilities.UtilityType) {
                                case UtilityType.Individual:
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IIndividualUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, segments, weighting, false, netshareinfo, null)) {
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }
                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        // The tuple list records every option varied in this
                                        // column, with the value actually placed in the candidate.
                                        for (int i = 0; i < optionstovary.Count(); i++) {
                                            tuplelist.AddOrReplace(optionstovary[i], co, candidate[optionstovary[i]][co]);
                                        }
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                case UtilityType.Aggregate:
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IAggregateUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, netshareinfo)) {
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }
                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        for (int i = 0; i < optionstovary.Count(); i++) {
                                            tuplelist.AddOrReplace(optionstovary[i], co, candidate[optionstovary[i]][co]);
                                        }
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                default:
                                    throw new System.Exception("No simulator exists for this type of utilities");
                            }
                        }
                    }
                }
                //perform exhaustive search
                //search either a single attribute across multiple products
                //or multiple attributes within a single product
                else if (scenario.Settings.SearchSettings.SensitivityMethod == SensitivityMethod.Exhaustive) {
                    // Counts the distinct option rows and attribute columns among the dynamic
                    // fields to choose between the two exhaustive shapes. If both counts exceed
                    // one, or there are no dynamic fields at all, control reaches the final throw.
                    int numberdynamicproducts = dicDynamicFields.Keys.Select(k => k[0]).Distinct().Count();
                    int numberdynamicattributes = dicDynamicFields.Keys.Select(k => k[1]).Distinct().Count();

                    //single product, many attributes
                    if (numberdynamicproducts == 1) {

                        // Lists the varied attributes of the single dynamic product in ascending
                        // order. This order matches the values extracted from each combination
                        // below.
                        int[] attributestovary = dicDynamicFields.Keys.Select(k => k[1]).Distinct().OrderBy(k => k).ToArray();
                        // Single() cannot fail here, because this branch requires exactly one
                        // distinct product row.
                        int product = dicDynamicFields.Keys.Select(k => k[0]).Distinct().Single();

                        // Builds one value list per column of the product: the range's values for
                        // varied columns and the single base value for the others. Each
                        // combination therefore has one entry per column and can serve as the
                        // product's whole row.
                        double[][] levelvalues = new double[staticvalues.ColumnCount()][];
                        for (int col = 0; col < staticvalues.ColumnCount(); col++) {
                            if (attributestovary.Contains(col) == true) {
                                levelvalues[col] = dicDynamicFields[new int[] { product, col }].Values.ToArray();
                            }
                            else {
                                levelvalues[col] = new double[] { staticvalues[product][col] };
                            }
                        }
                        //get the combinations of the level values for use in creating value lists.
                        foreach (double[] combination in CombinationEnumerator<double>.Create(levelvalues).GetCombinations()) {
                            if (progress != null && progress.CheckForCancel() == true) {
                                throw new System.OperationCanceledException("The simulation was canceled.");
                            }

                            double[][] candidate = CollectionExtensions.Copy(staticvalues);
                            // The combination array replaces the product's row as a whole rather
                            // than being copied into it. Cells of the other products keep their
                            // base values.
                            candidate[product] = combination;

                            // This keeps only the entries at the varied column positions, in
                            // ascending column order, so values[i] pairs with attributestovary[i].
                            double[] values = combination.Where((g, i) => attributestovary.Contains(i)).ToArray();

                            List<int> lsViolatedProductNumbers = new List<int>();

                            lsViolatedProductNumbers.AddRange(designconstraints.FindProhibitedRows(candidate));
                            lsViolatedProductNumbers.AddRange(designconstraints.FindAltSpecViolators(candidate));

                            if (lsViolatedProductNumbers.Count() > 0) {
                                if (designconstraints.ExcludeProhibitionsFromSearch == true) {
                                    blExcludedAnyProhibitions |= blAnyProhibitions;
                                    continue;
                                }
                                else {
                                    blIncludedAnyProhibitions |= blAnyProhibitions;
                                }
                            }

                            if (SimulationMethodFactory.AllowsExtrapolation(scenario.Settings.SimulationMethod) == false) {
                                bool extrapolated = false;
                                for (int i = 0; (i < candidate.RowCount() && extrapolated == false); i++) {
                                    for (int j = 0; j < exercise.AttributeInfo.AttributeCount; j++) {
                                        if (candidate[i].IsExtrapolated(j, exercise) == true) {
                                            extrapolated = true;
                                            break;
                                        }
                                    }
                                }
                                if (extrapolated == true) {
                                    continue;
                                }
                            }
                            switch (utilities.UtilityType) {
                                case UtilityType.Individual:
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IIndividualUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, segments, weighting, false, netshareinfo, null)) {
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }
                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        // values[i] pairs with attributestovary[i], so each entry
                                        // lists every varied attribute of the product with its
                                        // value in this combination.
                                        for (int i = 0; i < attributestovary.Length; i++) {
                                            tuplelist.AddOrReplace(product, attributestovary[i], values[i]);
                                        }
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                case UtilityType.Aggregate:
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IAggregateUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, netshareinfo)) {
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }
                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        for (int i = 0; i < attributestovary.Length; i++) {
                                            tuplelist.AddOrReplace(product, attributestovary[i], values[i]);
                                        }
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                default:
                                    throw new System.Exception("No simulator exists for this type of utilities");
                            }
                        }
                    }

                    //single attribute, many products
                    else if (numberdynamicattributes == 1) {

                        // In this exhaustive shape only one attribute column varies. Each option
                        // row gets either its range values in that column or its base value alone,
                        // and combinations vary all listed products jointly.
                        int[] optionstovary = dicDynamicFields.Keys.Select(k => k[0]).Distinct().OrderBy(k => k).ToArray();
                        // Single() cannot fail here, because this branch requires exactly one
                        // distinct attribute column.
                        int attribute = dicDynamicFields.Keys.Select(k => k[1]).Distinct().Single();

                        // Indexed by option row, so each combination has one entry per row and
                        // combination[row] goes into the attribute column of that row.
                        double[][] levelvalues = new double[staticvalues.RowCount()][];
                        for (int row = 0; row < staticvalues.RowCount(); row++) {
                            if (optionstovary.Contains(row) == true) {
                                levelvalues[row] = dicDynamicFields[new int[] { row, attribute }].Values.ToArray();
                            }
                            else {
                                levelvalues[row] = new double[] { staticvalues[row][attribute] };
                            }
                        }
                        //get the combinations of the level values for use in creating value lists.
                        foreach (double[] combination in CombinationEnumerator<double>.Create(levelvalues).GetCombinations()) {
                            if (progress != null && progress.CheckForCancel() == true) {
                                throw new System.OperationCanceledException("The simulation was canceled.");
                            }

                            double[][] candidate = CollectionExtensions.Copy(staticvalues);
                            // Writes every row's attribute cell, including rows without a range,
                            // which simply receive their own base value back.
                            for (int row = 0; row < staticvalues.RowCount(); row++) {
                                candidate[row][attribute] = combination[row];
                            }

                            // Keeps the combination entries whose row index is a varied option, in
                            // ascending row order, so values[i] pairs with optionstovary[i]. For
                            // example, optionstovary {1,3} and combination [4,7,2,9] give values
                            // [7,9].
                            double[] values = combination.Where((g, i) => optionstovary.Contains(i)).ToArray();

                            List<int> lsViolatedProductNumbers = new List<int>();
                            lsViolatedProductNumbers.AddRange(designconstraints.FindProhibitedRows(candidate));
                            lsViolatedProductNumbers.AddRange(designconstraints.FindAltSpecViolators(candidate));

                            if (lsViolatedProductNumbers.Count() > 0) {
                                if (designconstraints.ExcludeProhibitionsFromSearch == true) {
                                    blExcludedAnyProhibitions |= blAnyProhibitions;
                                    continue;
                                }
                                else {
                                    blIncludedAnyProhibitions |= blAnyProhibitions;
                                }
                            }

                            if (SimulationMethodFactory.AllowsExtrapolation(scenario.Settings.SimulationMethod) == false) {
                                bool extrapolated = false;
                                for (int i = 0; (i < candidate.RowCount() && extrapolated == false); i++) {
                                    for (int j = 0; j < exercise.AttributeInfo.AttributeCount; j++) {
                                        if (candidate[i].IsExtrapolated(j, exercise) == true) {
                                            extrapolated = true;
                                            break;
                                        }
                                    }
                                }
                                if (extrapolated == true) {
                                    continue;
                                }
                            }
                            switch (utilities.UtilityType) {
                                case UtilityType.Individual:
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IIndividualUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, segments, weighting, false, netshareinfo, null)) {
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }
                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        for (int i = 0; i < optionstovary.Length; i++) {
                                            tuplelist.AddOrReplace(optionstovary[i], attribute, values[i]);
                                        }
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                case UtilityType.Aggregate:
                                    using (SimulatorOutput output = simulator.Simulate(candidate, (IAggregateUtilities)utilities, exercise.AttributeInfo, scenario.IncludeNoneOption, exponent, method, netshareinfo)) {
                                        if (output.Success == false) {
                                            throw new System.Exception(output.ErrorMessage);
                                        }
                                        OptionVariableValueTupleList tuplelist = new OptionVariableValueTupleList();
                                        for (int i = 0; i < optionstovary.Length; i++) {
                                            tuplelist.AddOrReplace(optionstovary[i], attribute, values[i]);
                                        }
                                        results.AddSensitivityResult(output, exercise, tuplelist, lsViolatedProductNumbers, locale, pricingeval);
                                    }
                                    break;
                                default:
                                    throw new System.Exception("No simulator exists for this type of utilities");
                            }
                        }
                    }
                    else {
                        throw new System.Exception("Exhaustive sensitivity can only operate on a single product with multiple attributes, or on a single attribute with multiple products.");
                    }
                }

                // Each warning is added at most once, after the chosen strategy finishes, however
                // many candidates triggered it.
                if (blIncludedAnyProhibitions == true) {
                    results.AddWarnings(new string[] {"Warning: The results contain combinations with one or more prohibitions."});
                }
                if (blExcludedAnyProhibitions == true) {
                    results.AddWarnings(new string[] {"Warning: Some results contained prohibited combinations and have been automatically filtered out."});
                }

                // Thrown when every candidate was skipped, by exclusion or extrapolation, or when
                // no candidate was built, as in a sequential or parallel run with no ranges. The
                // catch then disposes the result.
                if (results.SensitivityResultCount == 0) {
                    throw new System.Exception("There were no sensitivity results.  It may be that every possible combination contains a prohibited combination or violates an alternative-specific rule.  Please check the scenario, the alternative-specific rules, and prohibitions.");
                }

                // Finish is reached only on the success path, after the last entry has been added.
                results.Finish();
                return results;
            }
            catch {
                if (results != null) {
                    results.Dispose();
                }
                throw;
            }
            finally {
                // Runs whether the analysis succeeds, fails or is cancelled.
                if (progress != null) {
                    progress.End();
                }
            }
        }

        #endregion

        #region Search Analysis

        /// <summary>
        /// Unlike sensitivity analysis, range cells here need no default. Their base cells stay NaN
        /// and the ranges go to the controller separately, which runs the search and returns its
        /// result.
        /// </summary>
        private static SimulationResult SearchAnalysis(IConjointScenario scenario, ScenarioOptionValue[][] optionvalues, IUtilityDataProvider utilities, BRASATEC.Data.Conjoint.IAttributeModel model, double exponent, IConjointExerciseInfo exercise, IPricingEvaluator pricingevaluator, ISegmentationProvider segments, IRespondentWeightingProvider weighting, System.Globalization.CultureInfo locale, BRASATEC.Application.IProgressMeter progress, BRASATEC.Application.IUserInteraction userinteraction)
        {
            Simulator simulator = Simulator.CreateSimulator(exercise);
            MultikeyDictionary<int, ScenarioOptionValue> dynamicfields = new MultikeyDictionary<int, ScenarioOptionValue>(2);
            // The base matrix has the row and column counts of optionvalues and is filled with
            // NaN. A range cell therefore stays NaN in the base and is known only through
            // dynamicfields.
            double[][] baseoptions = CollectionExtensions.AllocateMatrix<double>(optionvalues.RowCount(), optionvalues.ColumnCount());
            CollectionExtensions.Initialize(baseoptions, double.NaN);
            //fixed values go into the base options, ranges become dynamic fields
            for (int ro = 0; ro < optionvalues.RowCount(); ro++) {
                for (int co = 0; co < optionvalues.ColumnCount(); co++) {
                    // Every cell is either a range, which goes to dynamicfields, or fixed, which
                    // goes into baseoptions, never both.
                    if (optionvalues[ro][co].IsRange == true) {
                        dynamicfields[new int[] { ro, co }] = optionvalues[ro][co];
                    }
                    else {
                        baseoptions[ro][co] = optionvalues[ro][co].Value.Value;
                    }
                }
            }
            // utilities goes through an "as" cast, so the controller receives null when they are
            // not individual utilities. A missing segmentation provider is replaced by a
            // DefaultSegmentProvider, and net share info is rebuilt from the scenario.
            return SearchController.Create(simulator, scenario, utilities as IIndividualUtilities, model, scenario.IncludeNoneOption, exercise, pricingevaluator, exponent, segments ?? new DefaultSegmentProvider(), weighting, baseoptions, dynamicfields, NettedShareInfoConverter.CreateInfo(scenario), locale, progress, userinteraction).Run();
        }

        /// <summary>
        /// Controls the conduct of a search analysis.
        /// </summary>
        private partial class SearchController
        {
            private Simulator _sim;
            private IConjointScenario _scenario;
            private ConjointScenarioSettings _settings;
            private IIndividualUtilities _utilities;
            private BRASATEC.Data.Conjoint.IAttributeModel _model;
            private IConjointExerciseInfo _exercise;
            private IPricingEvaluator _pricingevaluator;
            private DesignConstraintsManager _designconstraints;
            private ISegmentationProvider _segments;
            private IRespondentWeightingProvider _weighting;
            private INettedShareInfo _netshareinfo;
            private BRASATEC.Application.IProgressMeter _progress;

            /// <summary>
            /// These initializers give include-none true, exponent 1.0 and the invariant culture
            /// until the fields are assigned otherwise.
            /// </summary>
            private bool _includenone = true;
            private double _exponent = 1.0;
            private CultureInfo _locale = CultureInfo.InvariantCulture;

            /// <summary>
            /// Base option matrix from SearchAnalysis, where fixed cells hold numbers and range
            /// cells hold NaN.
            /// </summary>
            private double[][] _baseoptions;

            /// <summary>
            /// Range cells keyed by {option row, attribute column}, as built in SearchAnalysis.
            /// </summary>
            private MultikeyDictionary<int, ScenarioOptionValue> _dynamicfields;
            private int[] _dynamicproducts;
            private int[] _scoredproducts;

            /// <summary>
            /// Four dictionaries keyed by objective function, holding per-unit and total minimum
            /// and maximum values. All of them start empty.
            /// </summary>
            private Dictionary<ObjectiveFunction, double> _perunitminimums = new Dictionary<ObjectiveFunction, double>();
            private Dictionary<ObjectiveFunction, double> _perunitmaximums = new Dictionary<ObjectiveFunction, double>();
            private Dictionary<ObjectiveFunction, double> _totalminimums = new Dictionary<ObjectiveFunction, double>();
            private Dictionary<ObjectiveFunction, double> _totalmaximums = new Dictionary<ObjectiveFunction, double>();

            private SearchEngineSettings.ObjectiveLimit[] _perunitlimits;
            private SearchEngineSettings.ObjectiveLimit[] _totallimits;

            private int[] _priceattributes;
            private bool _haspricetables;
            private int[] _continuousattributes;

            private AlternativeSpecificModifierHandler _alternativeSpecificModifier;
            private ValidationPreSimCheckHandler _validationPreSimCheck;
            private ValidationPostSimCheckHandler _validationPostSimCheck;
            private TargetedValidationPreSimCheckHandler _targetedValidationPreSimCheck;
            private TargetedValidationPostSimCheckHandler _targetedValidationPostSimCheck;
            private ScoringHandler _toScore;
            private TargetedScoringHandler _targetedToScore;

            /// <summary>
            /// The private constructor means instances can only be created by SearchController's
            /// own members, such as the Create factory called from SearchAnalysis.
            /// </summary>
            private SearchController() { }
        }

        #endregion
    }
}

/*
 * Holds the outcome of one simulation, sensitivity, search or solver run: the scenario's labels
 * and option values, per-segment shares with standard errors, derived cost, revenue, profit and
 * volume objectives, and the warnings and summary info gathered along the way. Instances come from
 * Create or Fail, and InitializeScenarioProperties has to run before any Set or Add method,
 * because those read OptionLabels, HasNoneOption, ReportObjectives and _originaloptions. Each
 * results method first copies shares per segment and label. When a pricing evaluator is given and
 * pricing objectives are requested, a second pass prices every option, then sums netted shares and
 * adds none volume. Simulation and sensitivity values go into the Results provider under keys of
 * segment, optional run ID and label; search runs go into a SearchResultList that
 * InitializeSearchResults creates and that then backs Results. Serialize and Deserialize carry the
 * whole state through a protobuf contract.
 */
using BRASATEC.Analysis.Simulation;
using BRASATEC.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
        // An object to store the simulation – manage output, warnings and scenario information
        //  (requires all the associated multithreaded protections for writes)
        public class SimulationResult : IDisposable
        {
                /// <summary>
                /// One row per scenario option and one value per attribute position, built by
                /// InitializeScenarioProperties. A range value keeps its default, or 0.0 when it
                /// has none. Each row is what the pricing evaluator receives as the option's
                /// attribute values. Sensitivity and search runs copy a row before overwriting the
                /// tested variables, so these rows stay at the scenario's starting values across
                /// runs.
                /// </summary>
                private double[][] _originaloptions;
                /// <summary>
                /// Maps each netted share label to the option indices it combines, and an option
                /// index back to its netted share. It is null when the scenario has no netted
                /// shares. In that case NettedShareLabels is an empty array, which is why every use
                /// of this field sits behind a loop over, or a count of, NettedShareLabels.
                /// </summary>
                private INettedShareInfo _nettedshareinfo;
                /// <summary>
                /// Passed to SimulationMethodFactory to decide whether volume stays among the
                /// report objectives and whether pricing passes use the real share or a unit share.
                /// </summary>
                private SimulationMethod _simmethod;
                /// <summary>
                /// Respondent-level shares handed over by SetSimulationResults or restored by
                /// deserialization. It stays null for other run types, which IndividualResultCount
                /// reports as 0.
                /// </summary>
                private ProtocolBufferList<IndividualShareInfo> _individualResults;
                /// <summary>
                /// Maps the respondent index that callers pass to GetIndividualResult onto a
                /// position in _individualResults. A respondent index that is not a key makes
                /// GetIndividualResult throw.
                /// </summary>
                private Dictionary<int, int> _individualIndices;
                /// <summary>
                /// Read once from ExperimentalOptions in the constructor, so later changes to those
                /// options do not affect this result. The simulation flag is used by
                /// GetIndividualResult and SetSimulationResults.
                /// </summary>
                private bool _useIncrementalPricingInSimulation;

                /// <summary>
                /// One entry per AddSensitivityResult call, in call order. The position is the idx
                /// accepted by GetSensitivityRunInfo and GetSensitivityResultsBySegment. The list
                /// is created on the first call and disposed by Dispose.
                /// </summary>
                private ProtocolBufferList<SensitivityRunInfo> _sensitivityRuns;
                /// <summary>
                /// Used only by AddSensitivityResult. Search runs pass false to the pricing
                /// evaluator instead of either flag.
                /// </summary>
                private bool _useIncrementalPricingInSensitivity;

                /// <summary>
                /// Created by InitializeSearchResults or by deserialization from the search
                /// objectives, the expected count, the result limit and the segment labels.
                /// AddSearchResult appends to it under _lockobj.
                /// </summary>
                private SearchResultList _searchRuns;

                // search/sensitivity can be long, so these are private collections, not properties; AddWarnings() is the way to set
                private ConcurrentBag<string> _warnings = new ConcurrentBag<string>();
                /// <summary>
                /// ToSerializedResult accepts only string, double and int values here and throws on
                /// any other type. Anything stored through SummaryInfo must keep to those three
                /// types if the result is to be serialized.
                /// </summary>
                private Dictionary<string, object> _summaryinfo = new Dictionary<string, object>();

                /// <summary>
                /// Stays 1 unless the utility provider reports individual-level utilities. It is
                /// passed to pricing as Reserved_Respcount_Value.
                /// </summary>
                public int RespondentCount { get; private set; } = 1;
                /// <summary>
                /// Key for the none option in Results and MainReportLabels. Queries for revenue,
                /// cost or profit leave this label out, because no price is ever evaluated for it.
                /// </summary>
                public string NoneLabel { get; private set; } = "None";
                /// <summary>
                /// Stays 1.0 until a pricing pass asks the evaluator for it. Every pass overwrites
                /// it, so after several runs it holds the last value evaluated.
                /// </summary>
                public double MarketSize { get; private set; } = 1.0;

                // private list without a setter
                private List<Tuple<double, double>> _withinterpolatedvalues = new List<Tuple<double, double>>();

                // sim results
                public ConcurrentDictionary<string, int> SegmentCounts { get; private set; } = new ConcurrentDictionary<string, int>();
                /// <summary>
                /// Like SegmentCounts, these are keyed by segment label and overwritten on every
                /// results call. After several sensitivity or search runs they hold the last run's
                /// figures for each segment.
                /// </summary>
                public ConcurrentDictionary<string, double> SegmentWeights { get; private set; } = new ConcurrentDictionary<string, double>();
                public ConcurrentDictionary<string, double> SegmentESS { get; private set; } = new ConcurrentDictionary<string, double>();
                /// <summary>
                /// -1 means no limit. InitializeScenarioProperties sets it to SetsToReport only
                /// when the scenario limits search results, and it is passed to
                /// SearchResultList.Create.
                /// </summary>
                private int _searchresultlimit = -1;

                // sensitivity items
                private Dictionary<string, int> _sensitivityIDLookup = new Dictionary<string, int>();

                // search items
                private object _lockobj = new object();
                /// <summary>
                /// -1 until InitializeSearchResults stores the caller's expected number of search
                /// runs. It is also used when a serialized search list is rebuilt.
                /// </summary>
                private int _expectedsearchresultcount = -1;

                /// <summary>
                /// Starts as a DefaultObjectiveResultProvider filled by simulation and sensitivity
                /// calls. InitializeSearchResults and deserialization of search results swap in a
                /// provider over the search list. ToSerializedResult picks which form to write by
                /// checking this provider's type.
                /// </summary>
                public IObjectiveResultProvider Results { get; private set; } = new DefaultObjectiveResultProvider();
                /// <summary>
                /// Cache of domination ranks by run ID, filled by GetSearchDominationRanks under a
                /// key built from the segment and the objective list.
                /// </summary>
                private Dictionary<string, Dictionary<string, int>> _dominationranksbysegment = new Dictionary<string, Dictionary<string, int>>();

                /// <summary>
                /// Private, so instances only come from Create, Fail and FromSerializedResult. Each
                /// of these starts with Success true and current experimental flags; Fail then sets
                /// Success to false.
                /// </summary>
                private SimulationResult()
                {
                        Success = true;

                        _useIncrementalPricingInSimulation = ExperimentalOptions.UseIncrementalPricingInSimulation;
                        _useIncrementalPricingInSensitivity = ExperimentalOptions.UseIncrementalPricingInSensitivity;
                }

                /// <summary>
                /// Calls Dispose when the object is collected, which disposes the sensitivity and
                /// search lists if the caller did not.
                /// </summary>
                ~SimulationResult()
                {
                        Dispose();
                }

                /// <summary>
                /// StartTime is stamped here and FinishTime by Finish. ResultType must be
                /// "Simulation" for SetSimulationResults to accept output.
                /// </summary>
                public static SimulationResult Create(string resulttype)
                {
                        return new SimulationResult() { ResultType = resulttype, StartTime = DateTime.Now };
                }

                /// <summary>
                /// A failed result carries only the error: no StartTime, no labels and no
                /// objectives. Callers should check Success before reading anything else.
                /// </summary>
                public static SimulationResult Fail(string error)
                {
                        return new SimulationResult() { Success = false, ErrorMessage = error };
                }

                /// <summary>
                /// SetSolverResults overwrites this with "Solver", a value outside the list given
                /// beside it.
                /// </summary>
                public string ResultType { get; private set; }	// Simulation, Sensitivity, Search
                public bool Success { get; private set; }
                public string ErrorMessage { get; private set; }
                public IEnumerable<string> Warnings { get { return _warnings; } }
                /// <summary>
                /// Reads return the live dictionary, which AddSensitivityResult and AddSearchResult
                /// write into key by key. Assigning a null or empty value is ignored, and the
                /// existing entries stay. Any other value replaces all entries with a copy rather
                /// than merging.
                /// </summary>
                public IDictionary<string, object> SummaryInfo
                {
                        get { return _summaryinfo; }
                        set
                        {
                                // to avoid the enumeration changed issue, have to create a new collection and copy over items
                                if (value != null && value.Count > 0)
                                        _summaryinfo = new Dictionary<string, object>(value);
                        }
                }
                /// <summary>
                /// Both come from DateTime.Now, so they are local times. If Finish is never called,
                /// FinishTime stays at DateTime.MinValue and ElapsedTime comes out as a large
                /// negative span.
                /// </summary>
                public DateTime StartTime { get; private set; }
                public DateTime FinishTime { get; private set; }
                public TimeSpan ElapsedTime { get { return FinishTime - StartTime; } }
                /// <summary>
                /// Null and empty strings are dropped. The ConcurrentBag lets parallel search runs
                /// add warnings without a lock, but it does not keep insertion order. The sequence
                /// itself must not be null.
                /// </summary>
                public void AddWarnings(IEnumerable<string> warnings)
                {
                        foreach (var w in warnings.Where(w => !string.IsNullOrEmpty(w)))
                                _warnings.Add(w);
                }
                /// <summary>
                /// The cast sends the call to the sequence overload instead of back into this one.
                /// </summary>
                public void AddWarnings(params string[] warnings) { AddWarnings((IEnumerable<string>)warnings); }
                public void Finish()
                {
                        FinishTime = DateTime.Now;
                }

                /// <summary>
                /// These scenario properties stay null or false until InitializeScenarioProperties
                /// or deserialization sets them.
                /// </summary>
                public UtilityType UtilityType { get; private set; }
                public IEnumerable<string> OptionLabels { get; private set; }
                public IEnumerable<string> NettedShareLabels { get; private set; }
                public IEnumerable<string> MainReportLabels { get; private set; }
                public bool HasNoneOption { get; private set; }
                /// <summary>
                /// Pairs of option index and attribute index, stored as doubles, for range values
                /// that include a number that is not one of the attribute's levels.
                /// </summary>
                public IEnumerable<Tuple<double, double>> OptionVariablesWithInterpolatedValues { get { return _withinterpolatedvalues; } }
                /// <summary>
                /// ReportObjectives decides which derived values the pricing passes add.
                /// SearchObjectives decides which objectives a search list scores and ranks.
                /// </summary>
                public ObjectiveFunction[] ReportObjectives { get; private set; }
                public ObjectiveFunction[] SearchObjectives { get; private set; }

                /// <summary>
                /// Initializes the scenario-dependent properties
                /// </summary>
                /// <param name="utilprovider"></param>
                /// <param name="exercise"></param>
                /// <param name="scenario"></param>
                /// <param name="nettedshareinfo"></param>
                /// <param name="locale"></param>
                internal void InitializeScenarioProperties(IUtilityDataProvider utilprovider, IConjointExerciseInfo exercise, IConjointScenario scenario, INettedShareInfo nettedshareinfo, CultureInfo locale)
                {
                        // utility type and respondent count
                        UtilityType = utilprovider.UtilityType;
                        // Only providers of individual utilities report a respondent count; any
                        // other provider leaves the default of 1.
                        if (utilprovider is IIndividualUtilities)
                                RespondentCount = ((IIndividualUtilities)utilprovider).RespondentCount;

                        // initialize option labels using the option labels of the scenario
                        OptionLabels = scenario.Options.Select(o => o.Label).ToArray();
                        _nettedshareinfo = nettedshareinfo;
                        // An absent netted share info becomes an empty array, so the later loops
                        // and counts over NettedShareLabels need no null check.
                        NettedShareLabels = nettedshareinfo == null ? new string[] { } : nettedshareinfo.Keys.ToArray();
                        _simmethod = scenario.Settings.SimulationMethod;

                        // The limit is taken only when the scenario asks for limited results;
                        // otherwise it stays -1.
                        if (scenario.Settings.SearchSettings.LimitResults)
                                _searchresultlimit = scenario.Settings.SearchSettings.SetsToReport;


                        // upon initialization, the main report labels still think there's no none option
                        // re-order if not with none; put it at the end
                        var modelprovider = utilprovider as IUtilityAttributeModelProvider;
                        // The utility provider is expected to implement
                        // IUtilityAttributeModelProvider. None is reported only when the model has
                        // a none parameter and the scenario includes the none option.
                        HasNoneOption = modelprovider.ContainsNoneParameter && scenario.IncludeNoneOption;
                        // The main report starts as the options in scenario order, with the none
                        // label appended last when present.
                        var mainlbl = OptionLabels.ToList();
                        if (HasNoneOption)
                                mainlbl.Add(NoneLabel);
                        // Netted shares regroup the main report only for share-based methods.
                        // Purchase likelihood and total utility keep every option as its own
                        // report label.
                        if (NettedShareLabels != null && scenario.Settings.SimulationMethod != SimulationMethod.PurchaseLikelihood && scenario.Settings.SimulationMethod != SimulationMethod.TotalUtility)
                        {
                                // Collects option positions across all accepted netted shares.
                                // Each position is then removed from mainlbl only once, highest
                                // first, so that earlier removals do not shift the later
                                // positions.
                                var idxs = new HashSet<int>();
                                foreach (var n in NettedShareLabels)
                                {
                                        string[] opts = scenario.Settings.NettedShareVariables[n];
                                        // A netted share needs at least two option labels to be
                                        // considered.
                                        if (opts != null && opts.Length >= 2)
                                        {
                                                // IndicesOf gives the positions in OptionLabels
                                                // whose label is among the netted share's options.
                                                // The share is accepted only if at least one matches
                                                // and no position repeats. An accepted share's label
                                                // is appended after the options and none.
                                                var indices = OptionLabels.IndicesOf(x => opts.Contains(x));
                                                if (indices != null && indices.Count() > 0 && indices.Count() == indices.Distinct().Count())
                                                {
                                                        mainlbl.Add(n);
                                                        idxs.UnionWith(indices);
                                                }
                                        }
                                }
                                // remove the option indices within the netted share from the main reporting option set; but only do it once. e.g. could add multiple nested shares
                                foreach (var i in idxs.OrderByDescending(x => x))
                                        mainlbl.RemoveAt(i);
                                // Appending netted labels leaves none in the middle, so it is
                                // moved to the end. For example, with options A,B,C,D, none and
                                // netted share N over B and C, the list is [A,B,C,D,None,N];
                                // removing positions 2 and 1 gives [A,D,None,N]; noneindex = 4 - 2
                                // = 2 picks None, and the result is [A,D,N,None]. If no share was
                                // accepted, idxs is empty, noneindex is 4, and None is removed and
                                // re-added at the end it already held.
                                if (HasNoneOption && NettedShareLabels.Count() > 0)
                                {
                                        int noneindex = OptionLabels.Count() - idxs.Count();
                                        var none = mainlbl[noneindex];
                                        mainlbl.RemoveAt(noneindex);
                                        mainlbl.Add(none);
                                }
                        }
                        // MainReportLabels is the default label set for the GetSimulation,
                        // GetSensitivity and GetSearch results methods.
                        MainReportLabels = mainlbl.ToArray();

                        // Each option's values come back per attribute. A value is either a range,
                        // with a Default and its Values, or a single number.
                        var optionvals = scenario.Options.Select(s => s.ToOptionValues(exercise, locale, false).ToArray()).ToArray();
                        _originaloptions = new double[optionvals.Length][];
                        for (int i = 0; i < scenario.Options.Length; i++)
                        {
                                _originaloptions[i] = new double[optionvals[i].Length];
                                for (int j = 0; j < optionvals[i].Length; j++)
                                {
                                        // A range without a default leaves 0.0 in the row, because
                                        // the array is freshly allocated.
                                        if (optionvals[i][j].IsRange)
                                        {
                                                if (optionvals[i][j].Default != null)
                                                        _originaloptions[i][j] = optionvals[i][j].Default.Value;
                                                // A range containing any value outside the
                                                // attribute's levels at position j is marked as
                                                // interpolated. The (option, attribute) pair is
                                                // recorded as (i, j), so the value positions are
                                                // taken to line up with attribute indices.
                                                if (optionvals[i][j].Values.Except(exercise.AttributeInfo.GetAttributeLevelValues(j, false)).Count() > 0)
                                                        _withinterpolatedvalues.Add(new Tuple<double, double>(i, j));
                                        }
                                        else
                                                _originaloptions[i][j] = optionvals[i][j].Value.Value;

                                }
                        }


                        // copy the objectives
                        ReportObjectives = scenario.Settings.ReportObjectives;
                        // The search objectives are copied as given; only the report objectives
                        // lose Volume below.
                        SearchObjectives = scenario.Settings.SearchSettings.Objectives;

                        // remove volume functions if not in the correct simulation method type
                        if (!SimulationMethodFactory.AllowsVolume(_simmethod))
                        {
                                // Once Volume is removed, no pricing pass produces volume for
                                // report purposes under methods that do not allow it.
                                ReportObjectives = ReportObjectives.Except(new ObjectiveFunction[] { ObjectiveFunction.Volume }).AsArray();
                        }
                }

                /// <summary>
                /// Replaced with the segment keys of each output handled. After several runs it
                /// lists the last run's segments.
                /// </summary>
                public IEnumerable<string> SegmentLabels { get; private set; }
                /// <summary>
                /// Combined with OR across segments and calls, so once any segment used respondent
                /// weights this stays true.
                /// </summary>
                public bool UsingRespondentWeights { get; private set; }

                #region --- Individual level results ---

                /// <summary>
                /// Returns the number of stored individual results
                /// </summary>
                public int IndividualResultCount
                {
                        get
                        {
                                if (_individualResults == null)
                                        return 0;
                                return _individualResults.Count;
                        }
                }

                /// <summary>
                /// Returns the individual results pertaining to the respondent index
                /// </summary>
                /// <param name="idx"></param>
                /// <param name="exercise"></param>
                /// <param name="pricingeval"></param>
                /// <param name="locale"></param>
                /// <param name="id"></param>
                /// <param name="segmentmembership"></param>
                /// <param name="results"></param>
                public void GetIndividualResult(int idx, IConjointExerciseInfo exercise, IPricingEvaluator pricingeval, CultureInfo locale, ref string id, ref bool[] segmentmembership, ref Dictionary<string, ObjectivesResultItem> results)
                {
                        // error checking
                        if (!_individualIndices.ContainsKey(idx))
                                throw new Exception("The respondent index does not exist.");

                        // initialize the simple output
                        var simple = _individualResults[_individualIndices[idx]];

                        // fill the basic structures
                        id = simple.ID;
                        // Membership and shares come from the stored respondent record.
                        // Per-respondent shares carry no standard errors, so double.Epsilon is
                        // recorded as the error. Throughout this class an Epsilon error is passed
                        // through unscaled rather than multiplied.
                        segmentmembership = simple.SegmentMembership;
                        var shares = simple.Shares;
                        // A new dictionary keyed by report label replaces whatever the caller
                        // passed in.
                        results = new Dictionary<string, ObjectivesResultItem>();

                        // do the basics first; copy shares, but don't bother with the errors
                        var optionlabels = OptionLabels.ToArray();	// save off so we don't re-calculate this in the loop
                        // Shares are indexed by option position. When HasNoneOption is true, one
                        // more entry for none follows the options.
                        for (int j = 0; j < optionlabels.Count(); j++)
                        {
                                var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shares[j], double.Epsilon } };
                                results[optionlabels[j]] = res;
                        }

                        // fill the none pct value
                        if (HasNoneOption)
                        {
                                // The none share is the last element of the respondent's share
                                // array.
                                var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shares.Last(), double.Epsilon } };
                                results[NoneLabel] = res;
                        }

                        // also copy shares for the netted shares
                        foreach (var nsl in NettedShareLabels)
                        {
                                // A netted share here is the plain sum of its member options'
                                // shares. For example, shares [0.2, 0.3, 0.1, 0.4] with members
                                // {1, 2} give 0.4. Simulation results instead take the netted
                                // value from the simulator output.
                                var options = _nettedshareinfo[nsl];
                                var sum = (from s in shares.Where((x, i) => options.Contains(i))
                                           select s).Sum();
                                var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, sum, double.Epsilon } };
                                results[nsl] = res;
                        }

                        // costs and revenues also need a second round as they use market size and shares as parameters
                        if (pricingeval != null && ReportObjectives.ContainsAny(new ObjectiveFunction[] { ObjectiveFunction.Cost, ObjectiveFunction.Revenue, ObjectiveFunction.Profit, ObjectiveFunction.Volume }))
                        {
                                // The market size is re-evaluated on every call and overwrites the
                                // stored value.
                                MarketSize = pricingeval.EvaluateMarketSize(locale);

                                // Only real options are priced here; netted labels and none get
                                // their values after this loop.
                                for (int i = 0; i < _originaloptions.Count(); i++)
                                {
                                        double[] test = _originaloptions[i];
                                        var opt = optionlabels[i];
                                        var s = results[opt][ObjectiveFunction.Share];
                                        // Without pricing support the option counts as a unit
                                        // share, so its cost becomes MarketSize times cost alone.
                                        if (!SimulationMethodFactory.AllowsPricing(_simmethod))
                                                s = new ValueErrorPair() { Value = 1, Error = 1 };

                                        // The pricing formula sees the option's own share and, if
                                        // the option belongs to a netted share, that group's total
                                        // share; otherwise both reserved values are the same.
                                        double shareval = s.Value;

                                        // inject some reserved variables (e.g. reference the share variable called 'p_option_share')
                                        if (NettedShareLabels.Count() > 0)
                                        {
                                                // crash risk
                                                var n = _nettedshareinfo.GetNettedShareFromOptionIndex(i);
                                                if (!string.IsNullOrEmpty(n))
                                                        shareval = results[n][ObjectiveFunction.Share].Value;
                                        }
                                        // These reserved names are the variables the pricing
                                        // evaluator can read. EvaluateSingle returns unit cost and
                                        // price through the ref arguments.
                                        var res = new Dictionary<string, double>()
                                        {
                                                {"Reserved_Share_Value", s.Value},
                                                {"Reserved_Netted_Share_Value", shareval},
                                                {"Reserved_Respcount_Value", RespondentCount}
                                        };

                                        var cost = 0.0;
                                        var price = 0.0;
                                        pricingeval.EvaluateSingle(test, res, exercise, _useIncrementalPricingInSimulation, locale, ref cost, ref price);

                                        // Worked case: MarketSize 1000, share 0.25, price 4, cost
                                        // 3 gives revenue 1000, cost 750, profit 250 and volume
                                        // 250. Share and any other objective fall through the
                                        // switch.
                                        foreach (var f in ReportObjectives)
                                        {
                                                switch (f)
                                                {
                                                        case ObjectiveFunction.Cost:
                                                                results[opt].Add(f, MarketSize * cost * s.Value, double.Epsilon);
                                                                break;
                                                        case ObjectiveFunction.Revenue:
                                                                results[opt].Add(f, MarketSize * price * s.Value, double.Epsilon);
                                                                break;
                                                        case ObjectiveFunction.Profit:
                                                                results[opt].Add(f, MarketSize * (price - cost) * s.Value, double.Epsilon);
                                                                break;
                                                        case ObjectiveFunction.Volume:
                                                                results[opt].Add(f, MarketSize * s.Value, double.Epsilon);
                                                                break;
                                                }
                                        }
                                }
                                // Netted totals are the sums of their members' values computed
                                // above, for each report objective other than Share.
                                foreach (var nsl in NettedShareLabels)
                                {
                                        var options = _nettedshareinfo[nsl];
                                        foreach (var f in ReportObjectives.Where(x => x != ObjectiveFunction.Share))
                                        {
                                                var sum = 0.0;
                                                foreach (var opt in options.Select(x => optionlabels[x]))
                                                        sum += results[opt][f].Value;
                                                results[nsl].Add(f, sum, double.Epsilon);
                                        }
                                }
                                // None has no price, so volume is the only derived value it
                                // receives.
                                if (HasNoneOption && ReportObjectives.Contains(ObjectiveFunction.Volume))
                                {
                                        var p = results[NoneLabel][ObjectiveFunction.Share];
                                        results[NoneLabel].Add(ObjectiveFunction.Volume, p.Value * MarketSize, p.Error != double.Epsilon ? p.Error * MarketSize : double.Epsilon);
                                }
                        }
                }

                #endregion


                #region --- Simulation Results ---

                /// <summary>
                /// Writes simulation values into Results under {segment, label} keys. It throws if
                /// the output failed or if this result was not created as "Simulation".
                /// InitializeScenarioProperties must have run first.
                /// </summary>
                internal void SetSimulationResults(SimulatorOutput output, IConjointExerciseInfo exercise, CultureInfo locale, IPricingEvaluator pricingeval = null)
                {
                        if (!output.Success)
                                throw new Exception(output.ErrorMessage);
                        if (ResultType != "Simulation")
                                throw new Exception("This should not be called for sensitivity or searches");

                        // The respondent-level results are kept here for GetIndividualResult.
                        _individualResults = output.IndividualResults;
                        _individualIndices = output.IndividualIndices;

                        // capture any warnings/summary info
                        SummaryInfo = output.SummaryInfo;
                        // Summary info above replaces the current entries as a whole. Warnings are
                        // added to any already present.
                        AddWarnings(output.Warnings);

                        var optionlabels = OptionLabels.ToArray();	// save off so we don't re-calculate this in the loop

                        // Segment labels, counts, weights and effective sample sizes are taken
                        // from this output. Repeated calls overwrite entries for the same segment.
                        SegmentLabels = output.SharesBySegment.Keys;
                        foreach (var s in SegmentLabels)
                        {
                                var shareinfo = output.SharesBySegment[s];
                                SegmentCounts[s] = shareinfo.Count;
                                SegmentWeights[s] = shareinfo.SumWeights;
                                SegmentESS[s] = shareinfo.EffectiveSampleSize;
                                UsingRespondentWeights |= shareinfo.UsingRespondentWeights;

                                // do the basics first; copy shares and standard errors
                                for (int j = 0; j < optionlabels.Count(); j++)
                                {
                                        // Shares and StandardErrors are indexed by option
                                        // position, in the same order as OptionLabels.
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shareinfo.Shares[j], shareinfo.StandardErrors[j] } };
                                        Results[new[] { s, optionlabels[j] }] = res;	// main indexer for all report labels, because none could be included
                                }

                                // also copy shares and standard errors for the none option
                                if (HasNoneOption)
                                {
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shareinfo.Shares.Last(), shareinfo.StandardErrors.Last() } };
                                        Results[new[] { s, NoneLabel }] = res;
                                }

                                // also copy shares and standard errors for the netted share options
                                foreach (var nsl in shareinfo.NettedShareLabels)
                                {
                                        var share = 0.0;
                                        var se = 0.0;
                                        // The netted share and its error come from the simulator
                                        // output, which iterates its own netted share labels
                                        // rather than this object's.
                                        shareinfo.GetNetShareResult(nsl, ref share, ref se);
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, share, se } };
                                        Results[new[] { s, nsl }] = res;
                                }
                        }

                        // costs and revenues also need a second round as they use market size and shares as parameters
                        if (pricingeval != null && ReportObjectives.ContainsAny(new ObjectiveFunction[] { ObjectiveFunction.Cost, ObjectiveFunction.Revenue, ObjectiveFunction.Profit, ObjectiveFunction.Volume }))
                        {
                                // The market size is evaluated once and used for every segment and
                                // option below.
                                MarketSize = pricingeval.EvaluateMarketSize(locale);

                                // update default pricing segment known private variables
                                foreach (var s in SegmentLabels)
                                {
                                        for (int i = 0; i < _originaloptions.Count(); i++)
                                        {
                                                double[] test = _originaloptions[i];
                                                var opt = optionlabels[i];
                                                var sr = Results[new[] { s, opt }][ObjectiveFunction.Share];
                                                // An option whose share is exactly double.Epsilon is
                                                // skipped and receives no cost, revenue, profit or
                                                // volume entries.
                                                if (sr.Value == double.Epsilon)
                                                        continue;	// irrelevant

                                                // Methods without pricing substitute a unit share
                                                // and unit error, so cost, revenue and profit become
                                                // per-unit values scaled only by market size and the
                                                // unit cost and price.
                                                if (!SimulationMethodFactory.AllowsPricing(_simmethod))
                                                        sr = new ValueErrorPair() { Value = 1, Error = 1 };

                                                // This defaults to the option's own share and is
                                                // replaced by its netted group's share when it has
                                                // one.
                                                double shareval = sr.Value;

                                                // inject some reserved variables (e.g. reference the share variable called 'p_option_share')
                                                if (NettedShareLabels.Count() > 0)
                                                {
                                                        // crash risk
                                                        var n = _nettedshareinfo.GetNettedShareFromOptionIndex(i);
                                                        if (!string.IsNullOrEmpty(n))
                                                                shareval = Results[new[] { s, n }][ObjectiveFunction.Share].Value;
                                                }
                                                var res = new Dictionary<string, double>()
                                                {
                                                        {"Reserved_Share_Value", sr.Value},
                                                        {"Reserved_Netted_Share_Value", shareval},
                                                        {"Reserved_Respcount_Value", RespondentCount}
                                                };

                                                var cost = 0.0;
                                                var price = 0.0;
                                                // The simulation flag decides whether pricing is
                                                // incremental in this pass.
                                                pricingeval.EvaluateSingle(test, res, exercise, _useIncrementalPricingInSimulation, locale, ref cost, ref price);

                                                // cost, revenue and profit each have shares / se attached so these need two extrapolation steps with the standard error
                                                foreach (var f in ReportObjectives)
                                                {
                                                        switch (f)
                                                        {
                                                                case ObjectiveFunction.Cost:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, opt }].Add(f, MarketSize * cost * sr.Value, sr.Error != double.Epsilon ? MarketSize * cost * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Revenue:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, opt }].Add(f, MarketSize * price * sr.Value, sr.Error != double.Epsilon ? MarketSize * price * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Profit:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, opt }].Add(f, MarketSize * (price - cost) * sr.Value, sr.Error != double.Epsilon ? MarketSize * (price - cost) * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Volume:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, opt }].Add(f, MarketSize * sr.Value, sr.Error != double.Epsilon ? MarketSize * sr.Error : double.Epsilon);
                                                                        break;
                                                        }
                                                }
                                        }

                                        // netted shares
                                        foreach (var nsl in NettedShareLabels)
                                        {
                                                var options = _nettedshareinfo[nsl];
                                                var snl = Results[new[] { s, nsl }][ObjectiveFunction.Share];
                                                // A netted share exactly equal to double.Epsilon
                                                // gets no derived values.
                                                if (snl.Value == double.Epsilon)
                                                        continue;

                                                // Under a unit share the netted error is 1, so the
                                                // netted error below becomes the plain sum of the
                                                // per-unit factors.
                                                if (!SimulationMethodFactory.AllowsPricing(_simmethod))
                                                        snl = new ValueErrorPair() { Value = 1, Error = 1 };

                                                foreach (var f in ReportObjectives.Where(x => x != ObjectiveFunction.Share))
                                                {
                                                        var res = 0.0;
                                                        var se = 0.0;
                                                        foreach (var opt in options.Select(x => optionlabels[x]))
                                                        {
                                                                var val = Results[new[] { s, opt }][f].Value;
                                                                res += val;
                                                                var optshare = Results[new[] { s, opt }][ObjectiveFunction.Share].Value;
                                                                // Dividing each summed value by its option share
                                                                // recovers the per-unit factor (MarketSize × cost or price),
                                                                // and the netted error is that factor sum times the
                                                                // netted share's error. Zero-share options are
                                                                // skipped to avoid division by zero.
                                                                if (optshare != 0)
                                                                        se += val / optshare;
                                                        }
                                                        // Worked case: members with revenue 1000 at share
                                                        // 0.25 and 600 at share 0.15 each give the factor
                                                        // 4000, so se is 8000. With a netted share error of
                                                        // 0.03, the netted revenue is 1600 with error 240.
                                                        Results[new[] { s, nsl }].Add(f, res, snl.Error != double.Epsilon ? se * snl.Error : double.Epsilon);
                                                }
                                        }
                                        // None again receives only volume: share times market
                                        // size, with its error scaled the same way.
                                        if (HasNoneOption && ReportObjectives.Contains(ObjectiveFunction.Volume))
                                        {
                                                var n = Results[new[] { s, NoneLabel }][ObjectiveFunction.Share];
                                                Results[new[] { s, NoneLabel }].Add(ObjectiveFunction.Volume, n.Value * MarketSize, n.Error != double.Epsilon ? n.Error * MarketSize : double.Epsilon);
                                        }
                                }
                        }
                }

                #endregion

                #region --- Solver Results ---

                /// <summary>
                /// Set the solver results; we don't need to save each simulation for every iteration, we just need to indicate what worked the best
                /// </summary>
                /// <param name="solverproduct"></param>
                /// <param name="solveratt"></param>
                /// <param name="solvervalue"></param>
                internal void SetSolverResults(int solverproduct, int solveratt, double solvervalue)
                {
                        // The run type is overwritten to "Solver". Only these three numbers record
                        // the outcome, and they stay 0 on every other kind of result.
                        ResultType = "Solver";
                        SolverProduct = solverproduct;
                        SolverAttribute = solveratt;
                        SolverValue = solvervalue;
                }

                /// <summary>
                /// Returns the solved product for a solver
                /// </summary>
                public int SolverProduct { get; private set; }

                /// <summary>
                /// Returns the solved attribute for a solver
                /// </summary>
                public int SolverAttribute { get; private set; }

                /// <summary>
                /// Returns the solved value for a solver
                /// </summary>
                public double SolverValue { get; private set; }

                #endregion



                #region --- Access simulation results ---

                /// <summary>
                /// Returns one value and error pair per label, in label order, for a segment, using
                /// {segment, label} keys. Revenue, cost and profit drop the none label, because
                /// none is never priced; volume and share keep it.
                /// </summary>
                public ValueErrorPair[] GetSimulationResultsBySegment(string segment, ObjectiveFunction function = ObjectiveFunction.Share, IEnumerable<string> optionlabels = null)
                {
                        // don't output beyond the last option for pricing outputs
                        if (optionlabels == null)
                                optionlabels = MainReportLabels;
                        if (function.IsOneOf(ObjectiveFunction.Revenue, ObjectiveFunction.Cost, ObjectiveFunction.Profit))
                                optionlabels = optionlabels.Except(new string[] { NoneLabel });
                        return optionlabels.Select(option => Results[new[] { segment, option }][function]).ToArray();
                }

                /// <summary>
                /// The same lookup as GetSimulationResultsBySegment, keeping only the values and
                /// dropping the errors.
                /// </summary>
                public double[] GetSimulationObjectivesBySegment(string segment, ObjectiveFunction function = ObjectiveFunction.Share, IEnumerable<string> optionlabels = null)
                {
                        return GetSimulationResultsBySegment(segment, function, optionlabels).Select(x => x.Value).ToArray();
                }

                #endregion

                #region --- Sensitivity Results ---

                /// <summary>
                /// 0 until the first AddSensitivityResult call creates the list.
                /// </summary>
                public int SensitivityResultCount
                {
                        get
                        {
                                if (_sensitivityRuns == null)
                                        return 0;
                                return _sensitivityRuns.Count;
                        }
                }

                /// <summary>
                /// Add a sensitivity result to the array.
                /// </summary>
                /// <param name="output"></param>
                /// <param name="exercise"></param>
                /// <param name="tuples"></param>
                /// <param name="prohibitedconcepts"></param>
                /// <param name="locale"></param>
                /// <param name="pricingeval"></param>
                internal void AddSensitivityResult(SimulatorOutput output, IConjointExerciseInfo exercise, IEnumerable<OptionVariableValueTuple> tuples, IEnumerable<int> prohibitedconcepts, CultureInfo locale, IPricingEvaluator pricingeval = null)
                {
                        // A failed simulator output throws before anything is recorded, so no run
                        // entry is added for it.
                        if (!output.Success)
                                throw new Exception(output.ErrorMessage);

                        // save off a run lookup so we can grab the objects again
                        var runinfo = new SensitivityRunInfo() { OptionVariableValues = tuples.AsArray(), ProhibitedConcepts = prohibitedconcepts.AsArray() };
                        // The lookup entry is written before Add, so Count is the new run's
                        // position; the first run maps its ID to 0, the second to 1.
                        if (_sensitivityRuns == null)
                                _sensitivityRuns = new ProtocolBufferList<SensitivityRunInfo>();
                        _sensitivityIDLookup[runinfo.ID] = _sensitivityRuns.Count;
                        _sensitivityRuns.Add(runinfo);

                        // warning checks
                        if (tuples.Select(t => t.Variable).Distinct().Count() == 1)
                        {
                                // When every tuple varies the same attribute, each warning is
                                // prefixed with that attribute's label and loses its "Warning: "
                                // prefix. Mixed attributes pass the warnings on as they are.
                                var att = tuples.Select(t => t.Variable).Distinct().Single();
                                var attlabel = exercise.AttributeInfo.GetAttributeLabel(att);
                                foreach (var w in output.Warnings)
                                        AddWarnings("Warning for attribute '" + attlabel + "': " + w.Replace("Warning: ", ""));
                        }
                        else
                                AddWarnings(output.Warnings);

                        // capture any additional summary info
                        foreach (var k in output.SummaryInfo.Keys)
                                SummaryInfo[k] = output.SummaryInfo[k];

                        // Unlike SetSimulationResults, the summary entries above are merged key by
                        // key, so a later run overwrites equal keys and keeps the others.
                        var optionlabels = OptionLabels.ToArray();	// save off so we don't re-calculate this in the loop
                        // Segment labels are replaced with this run's keys; counts and weights per
                        // segment take this run's values.
                        SegmentLabels = output.SharesBySegment.Keys;

                        foreach (var s in output.SharesBySegment.Keys)
                        {
                                var shareinfo = output.SharesBySegment[s];
                                SegmentCounts[s] = shareinfo.Count;
                                SegmentWeights[s] = shareinfo.SumWeights;
                                SegmentESS[s] = shareinfo.EffectiveSampleSize;
                                UsingRespondentWeights |= shareinfo.UsingRespondentWeights;

                                // do the basics first; copy shares and standard errors
                                for (int j = 0; j < optionlabels.Count(); j++)
                                {
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shareinfo.Shares[j], shareinfo.StandardErrors[j] } };
                                        // The run ID sits between segment and label, so each
                                        // sensitivity run has its own entries in the shared
                                        // Results provider.
                                        Results[new[] { s, runinfo.ID, optionlabels[j] }] = res;	// main indexer for all report labels, because none could be included
                                }

                                // fill the none pct value
                                if (HasNoneOption)
                                {
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shareinfo.Shares.Last(), shareinfo.StandardErrors.Last() } };
                                        Results[new[] { s, runinfo.ID, NoneLabel }] = res;
                                }

                                // also copy shares and standard errors for the netted share options
                                foreach (var nsl in shareinfo.NettedShareLabels)
                                {
                                        var share = 0.0;
                                        var se = 0.0;
                                        shareinfo.GetNetShareResult(nsl, ref share, ref se);
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, share, se } };
                                        Results[new[] { s, runinfo.ID, nsl }] = res;
                                }
                        }

                        // costs and revenues also need a second round as they use market size and shares as parameters
                        if (pricingeval != null && ReportObjectives.ContainsAny(new ObjectiveFunction[] { ObjectiveFunction.Cost, ObjectiveFunction.Revenue, ObjectiveFunction.Profit, ObjectiveFunction.Volume }))
                        {
                                // MarketSize is re-evaluated for every sensitivity run.
                                MarketSize = pricingeval.EvaluateMarketSize(locale);

                                // update default pricing segment known private variables
                                foreach (var s in SegmentLabels)
                                {
                                        for (int i = 0; i < _originaloptions.Count(); i++)
                                        {
                                                // Each tuple aimed at option i overwrites attribute
                                                // Variable with Value. For example, the row [1, 3,
                                                // 2.5] with tuple (Option 0, Variable 2, Value 3.0)
                                                // is priced as [1, 3, 3.0]. Copying keeps the stored
                                                // row unchanged for later runs.
                                                double[] test = _originaloptions[i].Copy();	// need to copy here
                                                foreach (var tuple in tuples)
                                                {
                                                        if (tuple.Option == i)
                                                                test[tuple.Variable] = tuple.Value;	// changes the original values to the sensitivity test values
                                                }

                                                var opt = optionlabels[i];
                                                var sr = Results[new[] { s, runinfo.ID, opt }][ObjectiveFunction.Share];
                                                if (sr.Value == double.Epsilon)
                                                        continue;	// irrelevant

                                                if (!SimulationMethodFactory.AllowsPricing(_simmethod))
                                                        sr = new ValueErrorPair() { Value = 1, Error = 1 };

                                                double shareval = sr.Value;

                                                // inject some reserved variables (e.g. reference the share variable called 'p_option_share')
                                                if (NettedShareLabels.Count() > 0)
                                                {
                                                        // crash risk
                                                        var n = _nettedshareinfo.GetNettedShareFromOptionIndex(i);
                                                        if (!string.IsNullOrEmpty(n))
                                                                shareval = Results[new[] { s, runinfo.ID, n }][ObjectiveFunction.Share].Value;
                                                }
                                                var res = new Dictionary<string, double>()
                                                {
                                                        {"Reserved_Share_Value", sr.Value},
                                                        {"Reserved_Netted_Share_Value", shareval},
                                                        {"Reserved_Respcount_Value", RespondentCount}
                                                };

                                                var cost = 0.0;
                                                var price = 0.0;
                                                // Sensitivity pricing uses its own incremental flag
                                                // rather than the simulation flag.
                                                pricingeval.EvaluateSingle(test, res, exercise, _useIncrementalPricingInSensitivity, locale, ref cost, ref price);

                                                foreach (var f in ReportObjectives)
                                                {
                                                        switch (f)
                                                        {
                                                                case ObjectiveFunction.Cost:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, runinfo.ID, opt }].Add(f, MarketSize * cost * sr.Value, sr.Error != double.Epsilon ? MarketSize * cost * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Revenue:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, runinfo.ID, opt }].Add(f, MarketSize * price * sr.Value, sr.Error != double.Epsilon ? MarketSize * price * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Profit:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, runinfo.ID, opt }].Add(f, MarketSize * (price - cost) * sr.Value, sr.Error != double.Epsilon ? MarketSize * (price - cost) * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Volume:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        Results[new[] { s, runinfo.ID, opt }].Add(f, MarketSize * sr.Value, sr.Error != double.Epsilon ? MarketSize * sr.Error : double.Epsilon);
                                                                        break;
                                                        }
                                                }
                                        }

                                        // netted shares
                                        foreach (var nsl in NettedShareLabels)
                                        {
                                                var options = _nettedshareinfo[nsl];
                                                var snl = Results[new[] { s, runinfo.ID, nsl }][ObjectiveFunction.Share];
                                                if (snl.Value == double.Epsilon)
                                                        continue;

                                                if (!SimulationMethodFactory.AllowsPricing(_simmethod))
                                                        snl = new ValueErrorPair() { Value = 1, Error = 1 };

                                                foreach (var f in ReportObjectives.Where(x => x != ObjectiveFunction.Share))
                                                {
                                                        var res = 0.0;
                                                        var se = 0.0;
                                                        foreach (var opt in options.Select(x => optionlabels[x]))
                                                        {
                                                                var val = Results[new[] { s, runinfo.ID, opt }][f].Value;
                                                                res += val;
                                                                var optshare = Results[new[] { s, runinfo.ID, opt }][ObjectiveFunction.Share].Value;
                                                                if (optshare != 0)
                                                                        se += val / optshare;
                                                        }

                                                        // The netted error combines the summed per-unit
                                                        // factors with the netted share's error, as in
                                                        // SetSimulationResults.
                                                        Results[new[] { s, runinfo.ID, nsl }].Add(f, res, snl.Error != double.Epsilon ? se * snl.Error : double.Epsilon);
                                                }
                                        }
                                        if (HasNoneOption && ReportObjectives.Contains(ObjectiveFunction.Volume))
                                        {
                                                var n = Results[new[] { s, runinfo.ID, NoneLabel }][ObjectiveFunction.Share];
                                                Results[new[] { s, runinfo.ID, NoneLabel }].Add(ObjectiveFunction.Volume, n.Value * MarketSize, n.Error != double.Epsilon ? n.Error * MarketSize : double.Epsilon);
                                        }
                                }
                        }
                }

                /// <summary>
                /// returns run info for the sensitivity result, so we can associate it with a pair of tuples.
                /// </summary>
                /// <param name="idx"></param>
                /// <returns></returns>
                public SensitivityRunInfo GetSensitivityRunInfo(int idx)
                {
                        // idx is the run's position in call order; the returned record links it to
                        // its tuples and ID.
                        return _sensitivityRuns[idx];
                }

                /// <summary>
                /// Looks up the run's ID first and then reads {segment, run ID, label} for each
                /// label, with the same none exclusion as the simulation lookup.
                /// </summary>
                public ValueErrorPair[] GetSensitivityResultsBySegment(int idx, string segment, ObjectiveFunction function = ObjectiveFunction.Share, IEnumerable<string> optionlabels = null)
                {
                        if (optionlabels == null)
                                optionlabels = MainReportLabels;
                        if (function.IsOneOf(ObjectiveFunction.Revenue, ObjectiveFunction.Cost, ObjectiveFunction.Profit))
                                optionlabels = optionlabels.Except(new string[] { NoneLabel });
                        var runinfo = _sensitivityRuns[idx];
                        return optionlabels.Select(option => Results[new[] { segment, runinfo.ID, option }][function]).ToArray();
                }

                public double[] GetSensitivityObjectivesBySegment(int idx, string segment, ObjectiveFunction function = ObjectiveFunction.Share, IEnumerable<string> optionlabels = null)
                {
                        return GetSensitivityResultsBySegment(idx, segment, function, optionlabels).Select(x => x.Value).ToArray();
                }

                #endregion

                #region --- Search Results ---

                /// <summary>
                /// 0 until InitializeSearchResults or deserialization creates the search list.
                /// </summary>
                public int SearchResultCount
                {
                        get
                        {
                                if (_searchRuns == null)
                                        return 0;
                                return _searchRuns.Count;
                        }
                }


                /// <summary>
                /// Must run before any AddSearchResult call. It also replaces Results, so label
                /// lookups go through the search list from then on.
                /// </summary>
                internal void InitializeSearchResults(int expectedcount, IEnumerable<string> segmentlabels)
                {
                        _expectedsearchresultcount = expectedcount;
                        _searchRuns = SearchResultList.Create(SearchObjectives, _expectedsearchresultcount, _searchresultlimit, segmentlabels);
                        Results = new SearchResultListResultProvider(_searchRuns);
                }

                /// <summary>
                /// Builds one run's results in a local store and adds them to the search list in a
                /// single locked step at the end. idx is stored as Index idx + 1. Pricing uses the
                /// report and search objectives together, and SummaryInfo is merged under _lockobj.
                /// </summary>
                internal void AddSearchResult(int idx, SimulatorOutput output, IConjointExerciseInfo exercise, IEnumerable<OptionVariableValueTuple> tuples, IDictionary<string, double[]> objectivescores, CultureInfo locale, IPricingEvaluator pricingeval = null)
                {
                        if (!output.Success)
                                throw new Exception(output.ErrorMessage);

                        // save off a run lookup so we can grab the objects again
                        var runinfo = new SearchResultList.SearchResultListItem() { Index = idx + 1, OptionVariableValues = tuples.AsArray() };
                        // Warnings go to the ConcurrentBag, so this step takes no lock.
                        AddWarnings(output.Warnings);

                        // fill objective scores as well
                        foreach (var k in objectivescores.Keys)
                                runinfo.ObjectiveScores[k] = objectivescores[k];

                        // capture any additional summary info
                        lock (_lockobj)
                        {
                                // Summary entries are merged key by key under the lock, since
                                // several search runs may write at once.
                                foreach (var k in output.SummaryInfo.Keys)
                                        SummaryInfo[k] = output.SummaryInfo[k];
                        }


                        // mainres needs no run ID in its key, because each run owns its own store.
                        var optionlabels = OptionLabels.ToArray();	// save off so we don't re-calculate this in the loop

                        // main results
                        var mainres = new MultikeyDictionary<string, ObjectivesResultItem>();
                        SegmentLabels = output.SharesBySegment.Keys;

                        foreach (var s in output.SharesBySegment.Keys)
                        {
                                var shareinfo = output.SharesBySegment[s];
                                SegmentCounts[s] = shareinfo.Count;
                                SegmentWeights[s] = shareinfo.SumWeights;
                                SegmentESS[s] = shareinfo.EffectiveSampleSize;
                                UsingRespondentWeights |= shareinfo.UsingRespondentWeights;

                                // do the basics first; copy shares and standard errors
                                for (int j = 0; j < optionlabels.Count(); j++)
                                {
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shareinfo.Shares[j], shareinfo.StandardErrors[j] } };
                                        mainres[s, optionlabels[j]] = res;	// main indexer for all report labels, because none could be included
                                }

                                // fill the none pct value
                                if (HasNoneOption)
                                {
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, shareinfo.Shares.Last(), shareinfo.StandardErrors.Last() } };
                                        mainres[s, NoneLabel] = res;
                                }

                                // also copy shares and standard errors for the netted share options
                                foreach (var nsl in shareinfo.NettedShareLabels)
                                {
                                        var share = 0.0;
                                        var se = 0.0;
                                        shareinfo.GetNetShareResult(nsl, ref share, ref se);
                                        var res = new ObjectivesResultItem() { { ObjectiveFunction.Share, share, se } };
                                        mainres[s, nsl] = res;
                                }
                        }

                        // costs and revenues also need a second round as they use market size which requires the uncalculated share results above
                        bool reportneedspricing = ReportObjectives.ContainsAny(new ObjectiveFunction[] { ObjectiveFunction.Cost, ObjectiveFunction.Revenue, ObjectiveFunction.Profit, ObjectiveFunction.Volume });
                        // Volume in the search objectives alone does not start the pricing pass;
                        // only cost, revenue or profit do. Report objectives include volume.
                        bool searchneedspricing = SearchObjectives.ContainsAny(new ObjectiveFunction[] { ObjectiveFunction.Cost, ObjectiveFunction.Revenue, ObjectiveFunction.Profit });
                        if (pricingeval != null && (reportneedspricing || searchneedspricing))
                        {
                                // fns combines report and search objectives, so values needed only
                                // for scoring are also computed.
                                var fns = ReportObjectives.Join(SearchObjectives, true).ToArray();
                                MarketSize = pricingeval.EvaluateMarketSize(locale);

                                // update default pricing segment known private variables
                                foreach (var s in SegmentLabels)
                                {
                                        for (int i = 0; i < _originaloptions.Count(); i++)
                                        {
                                                // As in the sensitivity path, the copied row takes
                                                // this run's tested values for option i.
                                                double[] test = _originaloptions[i].Copy();	// need to copy here
                                                foreach (var tuple in tuples)
                                                {
                                                        if (tuple.Option == i)
                                                                test[tuple.Variable] = tuple.Value;	// changes the original values to the search test values
                                                }

                                                var opt = optionlabels[i];
                                                var sr = mainres[s, opt][ObjectiveFunction.Share];
                                                if (sr.Value == double.Epsilon)
                                                        continue;	// irrelevant

                                                if (!SimulationMethodFactory.AllowsPricing(_simmethod))
                                                        sr = new ValueErrorPair() { Value = 1, Error = 1 };

                                                double shareval = sr.Value;

                                                // inject some reserved variables (e.g. reference the share variable called 'p_option_share')
                                                if (NettedShareLabels.Count() > 0)
                                                {
                                                        // crash risk
                                                        var n = _nettedshareinfo.GetNettedShareFromOptionIndex(i);
                                                        if (!string.IsNullOrEmpty(n))
                                                                shareval = mainres[s, n][ObjectiveFunction.Share].Value;
                                                }
                                                var res = new Dictionary<string, double>()
                                                {
                                                        {"Reserved_Share_Value", sr.Value},
                                                        {"Reserved_Netted_Share_Value", shareval},
                                                        {"Reserved_Respcount_Value", RespondentCount}
                                                };

                                                var cost = 0.0;
                                                var price = 0.0;
                                                // Search pricing always passes false for incremental
                                                // pricing, whatever the experimental options say.
                                                pricingeval.EvaluateSingle(test, res, exercise, false, locale, ref cost, ref price);

                                                foreach (var f in fns)
                                                {
                                                        switch (f)
                                                        {
                                                                case ObjectiveFunction.Cost:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        mainres[s, opt].Add(f, MarketSize * cost * sr.Value, sr.Error != double.Epsilon ? MarketSize * cost * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Revenue:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        mainres[s, opt].Add(f, MarketSize * price * sr.Value, sr.Error != double.Epsilon ? MarketSize * price * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Profit:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        mainres[s, opt].Add(f, MarketSize * (price - cost) * sr.Value, sr.Error != double.Epsilon ? MarketSize * (price - cost) * sr.Error : double.Epsilon);
                                                                        break;
                                                                case ObjectiveFunction.Volume:
                                                                        // this data is available in two parts, uses the marketsize
                                                                        mainres[s, opt].Add(f, MarketSize * sr.Value, sr.Error != double.Epsilon ? MarketSize * sr.Error : double.Epsilon);
                                                                        break;
                                                        }
                                                }
                                        }

                                        // netted shares
                                        foreach (var nsl in NettedShareLabels)
                                        {
                                                var options = _nettedshareinfo[nsl];
                                                var snl = mainres[s, nsl][ObjectiveFunction.Share];
                                                if (snl.Value == double.Epsilon)
                                                        continue;

                                                if (!SimulationMethodFactory.AllowsPricing(_simmethod))
                                                        snl = new ValueErrorPair() { Value = 1, Error = 1 };

                                                // Netted values and errors are summed over members
                                                // in the same way as in SetSimulationResults.
                                                foreach (var f in fns.Where(x => x != ObjectiveFunction.Share))
                                                {
                                                        var val = 0.0;
                                                        var se = 0.0;
                                                        foreach (var opt in options.Select(x => optionlabels[x]))
                                                        {
                                                                var nsv = mainres[s, opt][f].Value;
                                                                val += nsv;
                                                                var optshare = mainres[s, opt][ObjectiveFunction.Share].Value;
                                                                if (optshare != 0)
                                                                        se += nsv / optshare;
                                                        }
                                                        mainres[s, nsl].Add(f, val, snl.Error != double.Epsilon ? se * snl.Error : double.Epsilon);
                                                }
                                        }
                                        if (HasNoneOption)
                                        {
                                                // None volume is added if either objective list asks
                                                // for volume.
                                                if (ReportObjectives.Contains(ObjectiveFunction.Volume) || SearchObjectives.Contains(ObjectiveFunction.Volume))
                                                {
                                                        var n = mainres[s, NoneLabel][ObjectiveFunction.Share];
                                                        mainres[s, NoneLabel].Add(ObjectiveFunction.Volume, n.Value * MarketSize, n.Error != double.Epsilon ? n.Error * MarketSize : double.Epsilon);
                                                }
                                        }
                                }
                        }

                        // The per-run store is copied into the item, which carries the run's
                        // results.
                        foreach (var key in mainres.Keys)
                                runinfo.OptionResults[key] = mainres[key];

                        // Search runs can be added from several threads; the list insertion and
                        // the summary copy are locked. The segment dictionaries are concurrent, but
                        // SegmentLabels and MarketSize are written here without the lock.
                        lock (_lockobj)
                        {
                                _searchRuns.Add(runinfo);
                        }
                }

                /// <summary>
                /// returns run info for the search result, so we can associate it with a set of tuples.
                /// </summary>
                /// <param name="idx"></param>
                /// <returns></returns>
                public SearchResultList.SearchResultListItem GetSearchRunInfo(int idx)
                {
                        // idx is a position in the search list, not the idx passed to
                        // AddSearchResult. The item's Index holds that value plus one.
                        return _searchRuns[idx];
                }

                public ValueErrorPair[] GetSearchResultsBySegment(int idx, string segment, ObjectiveFunction function = ObjectiveFunction.Share, IEnumerable<string> optionlabels = null)
                {
                        if (optionlabels == null)
                                optionlabels = MainReportLabels;
                        if (function.IsOneOf(ObjectiveFunction.Revenue, ObjectiveFunction.Cost, ObjectiveFunction.Profit))
                                optionlabels = optionlabels.Except(new string[] { NoneLabel });
                        // Results is the search-list provider here, keyed by segment, run ID and
                        // label.
                        var runinfo = _searchRuns[idx];
                        return optionlabels.Select(option => Results[new[] { segment, runinfo.ID, option }][function]).ToArray();
                }

                public double[] GetSearchObjectivesBySegment(int idx, string segment, ObjectiveFunction function = ObjectiveFunction.Share, IEnumerable<string> optionlabels = null)
                {
                        return GetSearchResultsBySegment(idx, segment, function, optionlabels).Select(x => x.Value).ToArray();
                }

                /// <summary>
                /// Returns rank by run ID for a segment and objective list, or null when there are
                /// no runs. The ranks are computed once per key and cached.
                /// </summary>
                internal Dictionary<string, int> GetSearchDominationRanks(string segment, ObjectiveFunction[] objectives)
                {
                        if (_searchRuns == null || _searchRuns.Count() == 0)
                                return null;

                        // Ranks are kept by segment and objective list, since other objectives rank
                        // differently.
                        var cachekey = segment + "|" + string.Join(",", objectives);
                        if (!_dominationranksbysegment.ContainsKey(cachekey))
                        {
                                // Every run must hold objective scores for the requested segment.
                                var scoreinfos = _searchRuns.Select(r => new SimpleObjectiveScoresInfo() { ID = r.ID, ObjectiveScores = r.ObjectiveScores[segment] });

                                // deciding between two optimal approaches - pareto style is much better below n=5k, but does n^2 comparisons. BBOS style then costs a second n^2 comparison.
                                // over n=5k, it's better to switch to BBOS style. To adequately measure the difference, set limit = int.maxvalue (no early rejection) and measure on a gigantic search.
                                if (scoreinfos.Count() < 5e3)
                                        _dominationranksbysegment[cachekey] = DominationRankCalculator.CalculateParetoStyle(scoreinfos, objectives);
                                else
                                        _dominationranksbysegment[cachekey] = DominationRankCalculator.CalculateBBOSStyle(scoreinfos, objectives);
                        }

                        return _dominationranksbysegment[cachekey];
                }

                /// <summary>
                /// Convenience overload that throws away the domination ranks.
                /// </summary>
                public IEnumerable<SearchResultList.SearchResultListItem> GetSortedSearchResults(string segment, ObjectiveFunction[] objectives)
                {
                        Dictionary<string, int> dummy = null;
                        return GetSortedSearchResults(segment, objectives, ref dummy);
                }

                public IEnumerable<SearchResultList.SearchResultListItem> GetSortedSearchResults(string segment, ObjectiveFunction[] objectives, ref Dictionary<string, int> dominationranks)
                {
                        // quickfix for speed, handle single objectives differently
                        var runs = _searchRuns.ToList();
                        // With a single objective, runs are sorted directly on their first score:
                        // ascending for Cost and descending otherwise. dominationranks is not
                        // touched on this path.
                        if (objectives.Count() == 1)
                        {
                                if (objectives[0] == ObjectiveFunction.Cost)
                                        return runs.OrderBy(x => x.ObjectiveScores[segment][0]);
                                return runs.OrderByDescending(x => x.ObjectiveScores[segment][0]);
                        }

                        // slow portion is calculating the domination ranks but leave that.
                        var ranks = GetSearchDominationRanks(segment, objectives);
                        // The computed ranks are handed back to the caller, and may be null when
                        // there are no runs.
                        dominationranks = ranks;

                        var comp = new ObjectivesComparer(objectives);
                        // Rank first, lower is better; ties are broken by the objective scores, best
                        // first. The comparer itself ranks a lower cost higher, so the scores are
                        // compared as stored.
                        return runs
                                .Select((x, i) => new { Object = x, Rank = ranks[x.ID], Score = x.ObjectiveScores[segment] })
                                .OrderBy(x => x.Rank)
                                .ThenByDescending(x => x.Score, comp)
                                .Select(x => x.Object);
                }

                #endregion

                #region helpers / extensions

                /// <summary>
                /// checks whether this simulation result contains a given single-result key.
                /// </summary>
                /// <param name="function"></param>
                /// <param name="key"></param>
                /// <returns></returns>
                public bool ContainsResult(ObjectiveFunction function, params string[] key)
                {
                        // key is the same string array used to store the entry, such as {segment,
                        // label} or {segment, run ID, label}. A missing key or a missing objective
                        // both return false.
                        if (!Results.ContainsKey(key))
                                return false;
                        return Results[key].ContainsKey(function);
                }

                /// <summary>
                /// Disposes the sensitivity and search lists when they exist; the null checks let
                /// it run on results that created neither.
                /// </summary>
                public void Dispose()
                {
                        if (_sensitivityRuns != null)
                                _sensitivityRuns.Dispose();
                        if (_searchRuns != null)
                                _searchRuns.Dispose();
                }

                #endregion

                #region --- Serialization ---

                /// <summary>
                /// Flat protobuf form of the whole result. The member numbers fix each field on the
                /// wire, so changing them stops existing streams from reading back.
                /// </summary>
                [ProtoBuf.ProtoContract]
                internal class SerializedSimulationResult
                {
                        [ProtoBuf.ProtoMember(1)]
                        public string ResultType { get; set; }

                        [ProtoBuf.ProtoMember(2)]
                        public bool Success { get; set; }

                        [ProtoBuf.ProtoMember(3)]
                        public string ErrorMessage { get; set; }

                        [ProtoBuf.ProtoMember(4)]
                        public string[] Warnings { get; set; }

                        /// <summary>
                        /// Summary values are stored as XML text of a string, double or int, and
                        /// are read back by checking the XML prefix.
                        /// </summary>
                        [ProtoBuf.ProtoMember(5)]
                        public Dictionary<string, string> SummaryInfo { get; set; }

                        [ProtoBuf.ProtoMember(6)]
                        public DateTime StartTime { get; set; }

                        [ProtoBuf.ProtoMember(7)]
                        public DateTime FinishTime { get; set; }

                        [ProtoBuf.ProtoMember(8)]
                        public UtilityType UtilityType { get; set; }

                        [ProtoBuf.ProtoMember(9)]
                        public int RespondentCount { get; set; }

                        [ProtoBuf.ProtoMember(10)]
                        public string[] OptionLabels { get; set; }

                        [ProtoBuf.ProtoMember(11)]
                        public string[] NettedShareLabels { get; set; }

                        [ProtoBuf.ProtoMember(12)]
                        public string[] MainReportLabels { get; set; }
                        [ProtoBuf.ProtoMember(13)]
                        public bool HasNoneOption { get; set; }
                        [ProtoBuf.ProtoMember(14)]
                        public string NoneLabel { get; set; }
                        [ProtoBuf.ProtoMember(15)]
                        public double MarketSize { get; set; }

                        [ProtoBuf.ProtoMember(16)]
                        public Tuple<double, double>[] WithInterpolatedValues { get; set; }
                        /// <summary>
                        /// protobuf-net does not serialize jagged arrays directly, so each row of
                        /// _originaloptions is stored under its row index.
                        /// </summary>
                        [ProtoBuf.ProtoMember(17)]
                        public Dictionary<int, double[]> OriginalOptions { get; set; }

                        [ProtoBuf.ProtoMember(18)]
                        public ObjectiveFunction[] ReportObjectives { get; set; }

                        [ProtoBuf.ProtoMember(19)]
                        public ObjectiveFunction[] SearchObjectives { get; set; }
                        /// <summary>
                        /// Netted share label mapped to its member option indices; null when the
                        /// scenario had no netted shares.
                        /// </summary>
                        [ProtoBuf.ProtoMember(20)]
                        public Dictionary<string, int[]> NettedShareInfo { get; set; }

                        [ProtoBuf.ProtoMember(21)]
                        public SimulationMethod SimMethod { get; set; }

                        [ProtoBuf.ProtoMember(22)]
                        public int SearchResultLimit { get; set; }

                        [ProtoBuf.ProtoMember(23)]
                        public string[] SegmentLabels { get; set; }
                        [ProtoBuf.ProtoMember(24)]
                        public Dictionary<string, int> SegmentCounts { get; set; }
                        [ProtoBuf.ProtoMember(25)]
                        public Dictionary<string, double> SegmentWeights { get; set; }
                        [ProtoBuf.ProtoMember(26)]
                        public Dictionary<string, double> SegmentESS { get; set; }
                        [ProtoBuf.ProtoMember(27)]
                        public bool UsingRespondentWeights { get; set; }

                        [ProtoBuf.ProtoMember(28)]
                        public ProtocolBufferList<IndividualShareInfo> IndividualResults { get; set; }
                        [ProtoBuf.ProtoMember(29)]
                        public Dictionary<int, int> IndividualIndices { get; set; }

                        [ProtoBuf.ProtoMember(30)]
                        public ProtocolBufferList<SensitivityRunInfo> SensitivityRuns { get; set; }
                        [ProtoBuf.ProtoMember(31)]
                        public Dictionary<string, int> SensitivityIDLookup { get; set; }

                        [ProtoBuf.ProtoMember(32)]
                        public int ExpectedSearchResultCount { get; set; }

                        /// <summary>
                        /// Only one of StandardResults and SearchResults is written, depending on
                        /// which provider backed Results.
                        /// </summary>
                        [ProtoBuf.ProtoMember(33)]
                        public Dictionary<string[], ObjectivesResultItem> StandardResults { get; set; }

                        [ProtoBuf.ProtoMember(34)]
                        public ProtocolBufferList<SearchResultList.SearchResultListItem> SearchResults { get; set; }

                        [ProtoBuf.ProtoMember(35)]
                        public int SolverProduct { get; set; }

                        [ProtoBuf.ProtoMember(36)]
                        public int SolverAttribute { get; set; }

                        [ProtoBuf.ProtoMember(37)]
                        public double SolverValue { get; set; }
                }

                /// <summary>
                /// Links one sensitivity run's ID to the option variable values it tested.
                /// </summary>
                [ProtoBuf.ProtoContract]
                public class SensitivityRunInfo
                {
                        // use this to associate a result with a list of tuples
                        [ProtoBuf.ProtoMember(1)]
                        public string ID { get; set; } = Guid.NewGuid().ToString();
                        [ProtoBuf.ProtoMember(2)]
                        public OptionVariableValueTuple[] OptionVariableValues { get; set; }

                        /// <summary>
                        /// The prohibited concepts passed to AddSensitivityResult are recorded here
                        /// with the run.
                        /// </summary>
                        [ProtoBuf.ProtoMember(3)]
                        public int[] ProhibitedConcepts { get; set; }
                }


                /// <summary>
                /// Copies the in-memory state into the flat contract. Summary values of any type
                /// other than string, double or int throw.
                /// </summary>
                private SerializedSimulationResult ToSerializedResult()
                {
                        var sr = new SerializedSimulationResult();
                        sr.ResultType = ResultType;
                        sr.Success = Success;
                        sr.ErrorMessage = ErrorMessage;
                        // Warnings come from a ConcurrentBag, so their stored order need not match
                        // the order they were added.
                        sr.Warnings = Warnings.ToArray();
                        sr.SummaryInfo = new Dictionary<string, string>();
                        foreach (var key in _summaryinfo.Keys)
                        {
                                var invalue = _summaryinfo[key];
                                // Each value is written as an XML string whose root element names
                                // its type, and FromSerializedResult uses that root element to
                                // choose the reader.
                                if (invalue is string)
                                {
                                        var val = (string)invalue;
                                        sr.SummaryInfo[key] = XmlSerializer<string>.WriteToString(val, "");
                                }
                                else if (invalue is double)
                                {
                                        var val = (double)invalue;
                                        sr.SummaryInfo[key] = XmlSerializer<double>.WriteToString(val, "");
                                }
                                else if (invalue is int)
                                {
                                        var val = (int)invalue;
                                        sr.SummaryInfo[key] = XmlSerializer<int>.WriteToString(val, "");
                                }
                                else
                                        throw new Exception("Invalid type for this operation.");
                        }

                        sr.StartTime = StartTime;
                        sr.FinishTime = FinishTime;
                        sr.UtilityType = UtilityType;
                        sr.RespondentCount = RespondentCount;
                        sr.OptionLabels = OptionLabels.AsArray();
                        sr.NettedShareLabels = NettedShareLabels.AsArray();
                        sr.MainReportLabels = MainReportLabels.AsArray();
                        sr.HasNoneOption = HasNoneOption;
                        sr.NoneLabel = NoneLabel;
                        sr.MarketSize = MarketSize;
                        sr.WithInterpolatedValues = _withinterpolatedvalues.AsArray();
                        sr.OriginalOptions = new Dictionary<int, double[]>();
                        // Rows are stored by index, in order, so that the reader can rebuild the
                        // jagged array.
                        for (int i = 0; i < _originaloptions.RowCount(); i++)
                                sr.OriginalOptions[i] = _originaloptions[i];
                        sr.ReportObjectives = ReportObjectives;
                        sr.SearchObjectives = SearchObjectives;
                        // Netted share info is flattened to label and indices pairs, or null when
                        // there was none.
                        sr.NettedShareInfo = _nettedshareinfo != null ? _nettedshareinfo.ToDictionary(k => k.Key, v => v.Value) : null;
                        sr.SimMethod = _simmethod;
                        sr.SearchResultLimit = _searchresultlimit;
                        sr.SegmentLabels = SegmentLabels.AsArray();
                        sr.SegmentCounts = SegmentCounts.ToDictionary(k => k.Key, v => v.Value);
                        sr.SegmentWeights = SegmentWeights.ToDictionary(k => k.Key, v => v.Value);
                        sr.SegmentESS = SegmentESS.ToDictionary(k => k.Key, v => v.Value);
                        sr.UsingRespondentWeights = UsingRespondentWeights;
                        // The respondent list, sensitivity list and lookup are assigned to the
                        // contract as they are, not rebuilt.
                        sr.IndividualResults = _individualResults;
                        sr.IndividualIndices = _individualIndices;
                        sr.SensitivityRuns = _sensitivityRuns;
                        sr.SensitivityIDLookup = _sensitivityIDLookup;
                        sr.ExpectedSearchResultCount = _expectedsearchresultcount;
                        // The provider's type decides which of the two result forms is written.
                        if (Results is DefaultObjectiveResultProvider)
                        {
                                var p = Results as DefaultObjectiveResultProvider;
                                sr.StandardResults = p.ToDictionary(k => k.Key, v => v.Value);
                        }
                        else if (Results is SearchResultListResultProvider)
                        {
                                var p = Results as SearchResultListResultProvider;
                                sr.SearchResults = new ProtocolBufferList<SearchResultList.SearchResultListItem>();
                                // Search items are moved into a fresh protobuf list from the
                                // provider's result list.
                                foreach (var r in p.ResultList)
                                        sr.SearchResults.Add(r);
                        }

                        sr.SolverProduct = SolverProduct;
                        sr.SolverAttribute = SolverAttribute;
                        sr.SolverValue = SolverValue;

                        return sr;
                }

                /// <summary>
                /// Rebuilds a result from the contract. Because the private constructor runs, the
                /// incremental pricing flags come from the current ExperimentalOptions, not from
                /// the stream.
                /// </summary>
                private static SimulationResult FromSerializedResult(SerializedSimulationResult serializedresult)
                {
                        // initialize the basic results
                        var simulationresult = new SimulationResult();
                        simulationresult.ResultType = serializedresult.ResultType;
                        simulationresult.Success = serializedresult.Success;
                        simulationresult.ErrorMessage = serializedresult.ErrorMessage;
                        if (serializedresult.Warnings != null)
                                foreach (var w in serializedresult.Warnings)
                                        simulationresult._warnings.Add(w);
                        // An empty SummaryInfo is not written, so it reads back as null.
                        foreach (var key in serializedresult.SummaryInfo?.Keys ?? Enumerable.Empty<string>())
                        {
                                var sval = serializedresult.SummaryInfo[key];
                                // The type is chosen from the exact prefix written by
                                // WriteToString: the XML declaration, CRLF and the root element.
                                // Any other prefix throws.
                                if (sval.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string>"))
                                        simulationresult._summaryinfo[key] = XmlSerializer<string>.ReadFromString(sval, "");
                                else if (sval.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<double>"))
                                        simulationresult._summaryinfo[key] = XmlSerializer<double>.ReadFromString(sval, "");
                                else if (sval.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<int>"))
                                        simulationresult._summaryinfo[key] = XmlSerializer<int>.ReadFromString(sval, "");
                                else
                                        throw new Exception("Invalid type for this operation.");
                        }

                        simulationresult.StartTime = serializedresult.StartTime;
                        simulationresult.FinishTime = serializedresult.FinishTime;
                        simulationresult.UtilityType = serializedresult.UtilityType;
                        simulationresult.RespondentCount = serializedresult.RespondentCount;
                        simulationresult.OptionLabels = serializedresult.OptionLabels;
                        // An empty array reads back as null from the stream, so it is restored as
                        // an empty one for the loops that use it.
                        simulationresult.NettedShareLabels = serializedresult.NettedShareLabels == null ? new string[] { } : serializedresult.NettedShareLabels;
                        simulationresult.MainReportLabels = serializedresult.MainReportLabels;
                        simulationresult.HasNoneOption = serializedresult.HasNoneOption;
                        simulationresult.NoneLabel = serializedresult.NoneLabel;
                        simulationresult.MarketSize = serializedresult.MarketSize;
                        // An absent list is restored as an empty list, as with the netted labels.
                        simulationresult._withinterpolatedvalues = serializedresult.WithInterpolatedValues == null ? new List<Tuple<double, double>>() : serializedresult.WithInterpolatedValues.ToList();
                        // Rows are put back in index order to rebuild the jagged array.
                        simulationresult._originaloptions = serializedresult.OriginalOptions.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();
                        simulationresult.ReportObjectives = serializedresult.ReportObjectives;
                        simulationresult.SearchObjectives = serializedresult.SearchObjectives;
                        simulationresult._nettedshareinfo = DefaultNettedShareInfo.FromDictionary(serializedresult.NettedShareInfo);
                        simulationresult._simmethod = serializedresult.SimMethod;
                        simulationresult._searchresultlimit = serializedresult.SearchResultLimit;
                        simulationresult.SegmentLabels = serializedresult.SegmentLabels;
                        simulationresult.SegmentCounts = new ConcurrentDictionary<string, int>(serializedresult.SegmentCounts);
                        simulationresult.SegmentWeights = new ConcurrentDictionary<string, double>(serializedresult.SegmentWeights);
                        simulationresult.SegmentESS = new ConcurrentDictionary<string, double>(serializedresult.SegmentESS);
                        simulationresult.UsingRespondentWeights = serializedresult.UsingRespondentWeights;
                        simulationresult._individualResults = serializedresult.IndividualResults;
                        simulationresult._individualIndices = serializedresult.IndividualIndices;
                        simulationresult._sensitivityRuns = serializedresult.SensitivityRuns;
                        simulationresult._sensitivityIDLookup = serializedresult.SensitivityIDLookup;
                        simulationresult._expectedsearchresultcount = serializedresult.ExpectedSearchResultCount;
                        // If neither form is present, Results keeps the empty default provider
                        // created by the field initializer.
                        if (serializedresult.StandardResults != null)
                                simulationresult.Results = new DefaultObjectiveResultProvider(serializedresult.StandardResults);
                        else if (serializedresult.SearchResults != null)
                        {
                                // The list is rebuilt with the stored objectives, expected count,
                                // limit and segment labels before the items are added back.
                                simulationresult._searchRuns = SearchResultList.Create(simulationresult.SearchObjectives, simulationresult._expectedsearchresultcount, simulationresult._searchresultlimit, simulationresult.SegmentLabels);
                                foreach (var r in serializedresult.SearchResults)
                                        simulationresult._searchRuns.Add(r);
                                simulationresult.Results = new SearchResultListResultProvider(simulationresult._searchRuns);
                        }
                        simulationresult.SolverProduct = serializedresult.SolverProduct;
                        simulationresult.SolverAttribute = serializedresult.SolverAttribute;
                        simulationresult.SolverValue = serializedresult.SolverValue;

                        return simulationresult;
                }

                /// <summary>
                /// Writes a Base128 length prefix before the message, so several results can follow
                /// each other on one stream and be read back one by one with Deserialize.
                /// </summary>
                public void Serialize(Stream stream)
                {
                        var sr = ToSerializedResult();
                        ProtoBuf.Serializer.SerializeWithLengthPrefix(stream, sr, ProtoBuf.PrefixStyle.Base128);
                }

                public static SimulationResult Deserialize(Stream stream)
                {
                        // Reads exactly one length-prefixed message and leaves the stream
                        // positioned at the next one.
                        var sr = ProtoBuf.Serializer.DeserializeWithLengthPrefix<SerializedSimulationResult>(stream, ProtoBuf.PrefixStyle.Base128);
                        return SimulationResult.FromSerializedResult(sr);
                }

                #endregion
        }

}

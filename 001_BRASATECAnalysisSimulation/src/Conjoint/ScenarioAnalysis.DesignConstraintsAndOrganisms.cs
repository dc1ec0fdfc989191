/*
 * Checks and repairs candidate option sets against a conjoint exercise's alternative-specific
 * rules and prohibited combinations, and defines organism and evaluation types that carry
 * chromosome arrays. An option set holds one row per option and one column per attribute, with
 * double.Epsilon marking a field as N/A. DesignConstraintsManager.Create gathers rules from the
 * exercise's read-only and editable constraint info and binds delegate members to implementations
 * that fit the rule shape. The checking methods first pass the set through ToOptionCodes, which
 * applies conditional pricing and turns raw values into level codes. The Apply methods rewrite raw
 * values and then record the set in a lock-guarded cache of sets already seen.
 * MultiObjectiveEvaluation orders by rank, then crowding distance, then scores, using a static
 * comparer that SetObjectives must install first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BRASATEC;
using BRASATEC.Analysis.Simulation;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static partial class ScenarioAnalysis
    {
        #region DesignConstraintsManager
        private partial class DesignConstraintsManager
        {
            /// <summary>
            /// Result of a violation check: either a hard prohibition, or an allowed set that may
            /// carry a warning text.
            /// </summary>
            public class ViolationResult
            {
                public bool IsProhibited { get; set; }
                public string Warning { get; set; }

                /// <summary>
                /// A prohibited result never carries a warning.
                /// </summary>
                public static ViolationResult Prohibited()
                {
                    return new ViolationResult { IsProhibited = true };
                }

                /// <summary>
                /// An allowed result; a non-null warning flags a permitted but questionable set, as
                /// ViolatesAltSpecRulesImpl does for an N/A field that a rule would fill.
                /// </summary>
                public static ViolationResult NotProhibited(string warning = null)
                {
                    return new ViolationResult { Warning = warning };
                }

                /// <summary>
                /// Converts to IsProhibited; a warning alone converts to false.
                /// </summary>
                public static implicit operator bool(ViolationResult result)
                {
                    // Reading IsProhibited from a null result throws a NullReferenceException.
                    return result.IsProhibited;
                }
            }

            /// <summary>
            /// Receives option rows with 0-based attribute columns.
            /// </summary>
            public delegate ViolationResult HasViolationsHandler(double[][] optionvalues);

            /// <summary>
            /// Rewrites rows under alternative-specific rules and returns whether the resulting set
            /// is new to the cache; the implementations here edit the passed arrays and keep the
            /// same reference.
            /// </summary>
            public delegate bool ApplyModificationHandler(ref double[][] optionvalues);

            /// <summary>
            /// The implementations here yield row indices in ascending order without duplicates.
            /// </summary>
            public delegate IEnumerable<int> FindViolatorsHandler(double[][] optionvalues);

            /// <summary>
            /// Rewrites one row's price slots from the attributes they depend on.
            /// </summary>
            private delegate void ConditionalPriceHandler(ref double[] variablevalues);

            /// <summary>
            /// Builds a manager and binds delegate members according to the rules present; a member
            /// for a rule kind that has no rules is not assigned here. Throws when nested
            /// alternative-specific rules reference each other in a cycle.
            /// </summary>
            public static DesignConstraintsManager Create(IConjointExerciseInfo exercise, IAttributeInfo attinfo)
            {
                DesignConstraintsManager mgr = new DesignConstraintsManager();
                mgr._attinfo = attinfo;
                // Read-only and editable conditional price info feed one coder.
                mgr._condPriceCoder = ConditionalPriceCoder.Create(attinfo,
                    new IConditionalPriceInfo[] { exercise.ReadOnlyConditionalPriceInfo, exercise.ConditionalPriceInfo });
                // Defaults to true when the exercise has no such setting.
                mgr.ExcludeProhibitionsFromSearch = exercise.AdditionalSettings.GetValueAsType<bool>("ExcludeProhibitionsFromSearch", true);

                if (mgr._condPriceCoder.HasInfo)
                {
                    // Bound only when the coder holds info; ToOptionCodes calls this delegate on
                    // every row it converts.
                    mgr.AdjustForConditionalPrice = mgr.HandleConditionalPrice;
                }

                // Pull out alt-spec and prohibition rules.

                if (exercise.ReadOnlyDesignConstraintInfo != null)
                {
                    if (exercise.ReadOnlyDesignConstraintInfo.AlternativeSpecificRuleInfo != null)
                    {
                        mgr._altspecrules.AddRange(exercise.ReadOnlyDesignConstraintInfo.AlternativeSpecificRuleInfo);
                    }
                    if (exercise.ReadOnlyDesignConstraintInfo.ProhibitionInfo != null)
                    {
                        mgr._prohibitions.AddRange(exercise.ReadOnlyDesignConstraintInfo.ProhibitionInfo);
                    }
                }

                // Editable constraints are appended after the read-only ones. Alternative-specific
                // rules defined in both places are kept twice, while prohibitions are collapsed
                // further down.
                if (exercise.DesignConstraintInfo != null)
                {
                    if (exercise.DesignConstraintInfo.AlternativeSpecificRuleInfo != null)
                    {
                        mgr._altspecrules.AddRange(exercise.DesignConstraintInfo.AlternativeSpecificRuleInfo);
                    }
                    if (exercise.DesignConstraintInfo.ProhibitionInfo != null)
                    {
                        mgr._prohibitions.AddRange(exercise.DesignConstraintInfo.ProhibitionInfo);
                    }
                }

                // With the rules extracted, pull out alt-spec modifications and prohibitions. The complications in the code are
                // mostly here to try to make these quicker since they're checked and applied so often.

                if (mgr._altspecrules.Count() > 0)
                {
                    // These checking delegates are shared by every rule shape; only the rewrite
                    // delegate varies.
                    mgr.ViolatesAltSpecRules = mgr.ViolatesAltSpecRulesImpl;
                    mgr.FindAltSpecViolators = mgr.FindAltSpecViolatorsImpl;


                    // The two tests pick one of three rewrite strategies. Basic is used when no
                    // conditional attribute is also a primary and each conditional appears under
                    // only one level. Advanced1 handles nesting alone, and Advanced2 is used
                    // whenever a conditional attribute appears more than once.
                    bool hasnesting = mgr.HasAltSpecNesting();
                    bool hasmultiprimary = mgr.HasMultiplePrimariesForSingleConditional();
                    if (!hasnesting && !hasmultiprimary)
                    {
                        mgr.ApplyAlternativeSpecificRules = mgr.ApplyAlternativeSpecificRulesBasic;
                        // Basic transforms can run in any order because no rule reads an attribute
                        // that another rule blanks.
                        mgr._basicaltspectransforms = new List<Tuple<int, double, int[]>>();

                        // Convert all rules (indices are 1-based) into a set of tuples that store:
                        //      Item1: Index of the primary attribute the rule applies to
                        //      Item2: Value of the primary attribute that triggers the rule
                        //      Item3: Indices of the attributes that are set to N/A when the rule is triggered
                        foreach (AlternativeSpecificRule rule in mgr._altspecrules)
                        {
                            // Example: a rule on primary 2 whose level 3 enables attributes {5, 6}
                            // becomes the tuple (1, value of attribute index 1 at level index 2,
                            // [4, 5]).
                            int attidx = rule.PrimaryAttribute - 1;
                            foreach (int lvl in rule.ConditionalAttsByLevel.Keys)
                            {
                                // The raw level value is stored, not a code, because the Apply
                                // methods compare against uncoded option values.
                                double attval = mgr._attinfo.GetAttributeLevelValue(attidx, lvl - 1, false);
                                mgr._basicaltspectransforms.Add(new Tuple<int, double, int[]>(attidx, attval, 
                                    rule.ConditionalAttsByLevel[lvl].Select(x => x - 1).AsArray())
                                    );
                            }
                        }
                    }
                    else
                    {
                        // Nesting with each conditional listed once.
                        if (!hasmultiprimary)
                        {
                            mgr.ApplyAlternativeSpecificRules = mgr.ApplyAlternativeSpecificRulesAdvanced1;
                        }
                        else
                        {
                            mgr.ApplyAlternativeSpecificRules = mgr.ApplyAlternativeSpecificRulesAdvanced2;
                        }

                        // One tuple per primary, level and conditional, so a conditional listed
                        // under several levels yields several tuples.
                        List<Tuple<int, double, int>> advrules = new List<Tuple<int, double, int>>();

                        // Convert all rules (indices are 1-based) into a set of tuples that store:
                        //      Item1: Index of the primary attribute the rule applies to
                        //      Item2: Value of the primary attribute that triggers the rule
                        //      Item3: Index of an attribute that will be set to N/A when the rule is triggered (0-based)
                        foreach (AlternativeSpecificRule rule in mgr._altspecrules)
                        {
                            int primaryidx = rule.PrimaryAttribute - 1;
                            foreach (int lvl in rule.ConditionalAttsByLevel.Keys)
                            {
                                double primval = mgr._attinfo.GetAttributeLevelValue(primaryidx, lvl - 1, false);
                                foreach (int condatt in rule.ConditionalAttsByLevel[lvl])
                                {
                                    advrules.Add(new Tuple<int, double, int>(primaryidx, primval, condatt - 1));
                                }
                            }
                        }

                        // Orders tuples so that a primary's rules come after every rule that can
                        // blank that primary. This lets an N/A cascade through nested rules in one
                        // pass of Advanced1.
                        List<Tuple<int, double, int>> adjusted = new List<Tuple<int, double, int>>();
                        while (advrules.Count() > 0)
                        {
                            int prevcnt = advrules.Count();
                            // Candidate primaries are scanned in ascending order on each pass.
                            int[] remainingprimaries = advrules.Select(t => t.Item1).Distinct().OrderBy(x => x).ToArray();
                            for (int j = 0; j < remainingprimaries.Length; j++)
                            {
                                int primaryatt = remainingprimaries[j];
                                // A primary moves once no remaining tuple would still blank it.
                                // advrules shrinks during the pass, so a chain can clear in one
                                // pass: with (0,v,2) and (2,w,4), primary 0 moves first, and
                                // primary 2 is then free in the same pass, giving the order 0, 2.
                                if (!advrules.Any(t => t.Item3 == primaryatt))
                                {
                                    adjusted.AddRange(advrules.Where(t => t.Item1 == primaryatt));
                                    advrules.RemoveAll(t => t.Item1 == primaryatt);
                                }
                            }
                            // No progress means every remaining primary is still blanked by some
                            // remaining tuple. Examples are attribute 1 conditional on 3 with 3
                            // conditional on 1, or a primary listed as its own conditional.
                            if (advrules.Count() == prevcnt)
                            {
                                throw new Exception("The alternative-specific rules contain a circular reference.");
                            }
                        }
                        mgr._advancedaltspectransforms = adjusted;
                        // GroupBy keeps keys in the order they first appear in the sorted list and
                        // keeps each group's tuples in that order; Advanced2 walks these groups.
                        mgr._advancedaltspectransformgroups =
                            mgr._advancedaltspectransforms.GroupBy(t => t.Item3).ToList();
                    }
                }

                if (mgr._prohibitions.Count() > 0)
                {
                    // Duplicates, as judged by ProhibitedCombination's own comparer, are dropped
                    // so each combination is scanned once per check.
                    mgr._prohibitions = mgr._prohibitions.Distinct(new ProhibitedCombination()).ToList();
                    mgr.IsProhibited = mgr.IsProhibitedImpl;
                    mgr.FindProhibitedRows = mgr.FindProhibitedRowsImpl;
                }

                return mgr;
            }

            /// <summary>
            /// Create overwrites this initial value from the exercise settings.
            /// </summary>
            public bool ExcludeProhibitionsFromSearch { get; private set; } = true;
            public bool HasAlternativeSpecificRules { get { return _altspecrules.Count() > 0; } }

            /// <param name="optionvalues">Indices are 0-based.</param>
            private ViolationResult ViolatesAltSpecRulesImpl(double[][] optionvalues)
            {
                // Works on level codes, so opts[primaryidx] compares directly with a rule's
                // 1-based level key. A present conditional field with no supporting rule makes the
                // set prohibited at once. An N/A conditional field that some rule enables returns
                // an allowed result with a warning at once. Rows after the first finding are not
                // examined.
                double[][] optioncodes = ToOptionCodes(optionvalues);
                SortedSet<int> primaryatts = new SortedSet<int>(_altspecrules.Select(r => r.PrimaryAttribute - 1));
                // Holds the 0-based indices of every attribute that any rule makes conditional.
                SortedSet<int> conditionalatts = new SortedSet<int>();

                foreach (AlternativeSpecificRule rule in _altspecrules)
                {
                    foreach (int lvl in rule.ConditionalAttsByLevel.Keys)
                    {
                        foreach (int attidx in rule.ConditionalAttsByLevel[lvl])
                        {
                            conditionalatts.Add(attidx - 1);
                        }
                    }
                }

                for (int i = 0; i < optioncodes.RowCount(); i++)
                {
                    double[] opts = optioncodes[i];
                    foreach(int condatt in conditionalatts)
                    {
                        // A present value needs at least one rule whose primary sits at a level
                        // listing this attribute; one such rule is enough. Example: with primary
                        // 2, level 1 enabling {4}, a row with code 1 at index 1 supports index 3,
                        // and a row with code 2 makes the set prohibited.
                        if (opts[condatt] != double.Epsilon)
                        {
                            // This condition should be set to N/A because a question
                            // level somewhere else was hit. Validate for this.
                            bool foundsupportingrule = false;
                            foreach (AlternativeSpecificRule r in _altspecrules)
                            {
                                int primaryidx = r.PrimaryAttribute - 1;
                                foreach (KeyValuePair<int, SortedSet<int>> lvl in r.ConditionalAttsByLevel)
                                {
                                    if (lvl.Value.Contains(condatt + 1) && opts[primaryidx] == lvl.Key)
                                    {
                                        foundsupportingrule = true;
                                    }
                                }
                            }
                            if (foundsupportingrule)
                            {
                                continue;
                            }
                            return ViolationResult.Prohibited();
                        }
                        else
                        {
                            // Condition here is set to N/A, but should it be set to a level?
                            bool foundviolation = false;
                            // A field that is N/A here, yet has a rule whose primary is at the
                            // enabling level, should have held a value.
                            foreach (AlternativeSpecificRule r in _altspecrules)
                            {
                                int primaryidx = r.PrimaryAttribute - 1;
                                foreach (KeyValuePair<int, SortedSet<int>> lvl in r.ConditionalAttsByLevel)
                                {
                                    if (lvl.Value.Contains(condatt + 1) && opts[primaryidx] == lvl.Key)
                                    {
                                        foundviolation = true;
                                    }
                                }
                            }
                            if (foundviolation)
                            {
                                // Returning here ends the whole check, including the remaining
                                // rows.
                                return ViolationResult.NotProhibited("A field has been marked N/A which would normally be " +
                                    "set to a specific level due to alternative-specific rules.");
                            }
                        }
                    }
                }
                // Also reached when there are no rows.
                return ViolationResult.NotProhibited();
            }

            /// <summary>
            /// After clearing, every set passed to an Apply method is reported as new again. The
            /// same lock as the Apply methods keeps a clear from interleaving with a check-and-add.
            /// </summary>
            public void ClearCachedOptionSets()
            {
                lock (_cachedoptionsetlock)
                {
                    _cachedoptionsets.Clear();
                }
            }

            private IEnumerable<int> FindAltSpecViolatorsImpl(double[][] options)
            {
                // Uses the same support test as the present-value branch of
                // ViolatesAltSpecRulesImpl, but records every failing row instead of returning.
                // N/A fields that a rule would fill are not reported.
                double[][] optioncodes = ToOptionCodes(options);
                List<int> violatingrows = new List<int>();
                SortedSet<int> primaryatts = new SortedSet<int>(_altspecrules.Select(r => r.PrimaryAttribute - 1));
                SortedSet<int> conditionalatts = new SortedSet<int>();

                foreach (AlternativeSpecificRule rule in _altspecrules)
                {
                    foreach (int lvl in rule.ConditionalAttsByLevel.Keys)
                    {
                        foreach (int attidx in rule.ConditionalAttsByLevel[lvl])
                        {
                            conditionalatts.Add(attidx - 1);
                        }
                    }
                }

                for (int i = 0; i < optioncodes.RowCount(); i++)
                {
                    double[] opts = optioncodes[i];
                    foreach (int condatt in conditionalatts)
                    {
                        if (opts[condatt] != double.Epsilon)
                        {
                            // This condition should be set to N/A because of a question somewhere else was hit.
                            bool foundsupportingrule = false;
                            foreach (AlternativeSpecificRule r in _altspecrules)
                            {
                                int primaryidx = r.PrimaryAttribute - 1;
                                foreach (KeyValuePair<int, SortedSet<int>> lvl in r.ConditionalAttsByLevel)
                                {
                                    if (lvl.Value.Contains(condatt + 1) && opts[primaryidx] == lvl.Key)
                                    {
                                        foundsupportingrule = true;
                                    }
                                }
                            }
                            if (!foundsupportingrule)
                            {
                                violatingrows.Add(i);
                            }
                        }
                    }
                }
                
                // A row is added once for each unsupported attribute, hence Distinct.
                return violatingrows.Distinct().OrderBy(x => x);
            }

            /// <summary>
            /// Returns false if these options have been explored before.
            /// </summary>
            private bool ApplyAlternativeSpecificRulesBasic(ref double[][] optionvalues)
            {
                // Blanks a rule's conditional attributes in each row whose primary differs from
                // the trigger value, comparing raw values. Example: the tuple (1, 20.0, [4]) and a
                // row holding 30.0 at index 1 set index 4 to double.Epsilon.
                for (int i = 0; i < optionvalues.RowCount(); i++)
                {
                    foreach (Tuple<int, double, int[]> trans in _basicaltspectransforms)
                    {
                        if (optionvalues[i][trans.Item1] != trans.Item2)
                        {
                            foreach (int idx in trans.Item3)
                            {
                                optionvalues[i][idx] = double.Epsilon;
                            }
                        }
                    }
                }
                // The check and the add happen under one lock, so two threads cannot both report
                // the same set as new; true means the set had not been seen.
                bool lookuptableHasOptions = false;
                lock (_cachedoptionsetlock)
                {
                    lookuptableHasOptions = _cachedoptionsets.Contains(optionvalues);
                    if (!lookuptableHasOptions)
                    {
                        _cachedoptionsets.Add(optionvalues);
                    }
                }
                return !lookuptableHasOptions;
            }

            /// <summary>
            /// Applies tuples in the order Create built, one tuple across all rows at a time. A
            /// primary blanked earlier no longer equals its trigger value, so its own conditionals
            /// are blanked too. Example: with (0,v,2) then (2,w,4), a row missing v loses index 2,
            /// and then index 4. The cache result matches the basic version.
            /// </summary>
            private bool ApplyAlternativeSpecificRulesAdvanced1(ref double[][] optionvalues)
            {
                foreach (Tuple<int, double, int> tup in _advancedaltspectransforms)
                {
                    for (int i = 0; i < optionvalues.RowCount(); i++)
                    {
                        if (optionvalues[i][tup.Item1] != tup.Item2)
                        {
                            optionvalues[i][tup.Item3] = double.Epsilon;
                        }
                    }
                }
                bool lookuptableHasOptions = false;
                lock (_cachedoptionsetlock)
                {
                    lookuptableHasOptions = _cachedoptionsets.Contains(optionvalues);
                    if (!lookuptableHasOptions)
                    {
                        _cachedoptionsets.Add(optionvalues);
                    }
                }
                return !lookuptableHasOptions;
            }

            /// <summary>
            /// For each conditional attribute, keeps the value when any tuple in its group matches
            /// and blanks it otherwise, so an attribute enabled by several levels or primaries
            /// stays when any one of them holds. Example: index 3 enabled by values 10 or 20 at
            /// index 1 is kept in a row holding 20 and blanked in a row holding 30.
            /// </summary>
            private bool ApplyAlternativeSpecificRulesAdvanced2(ref double[][] optionvalues)
            {
                foreach (IGrouping<int, Tuple<int, double, int>> group in _advancedaltspectransformgroups)
                {
                    for (int i = 0; i < optionvalues.RowCount(); i++)
                    {
                        bool match = false;
                        foreach(Tuple<int, double, int> tup in group)
                        {
                            match |= (optionvalues[i][tup.Item1] == tup.Item2);
                        }
                        if (!match)
                        {
                            optionvalues[i][group.Key] = double.Epsilon;
                        }
                    }
                }
                bool lookuptableHasOptions = false;
                lock (_cachedoptionsetlock)
                {
                    lookuptableHasOptions = _cachedoptionsets.Contains(optionvalues);
                    if (!lookuptableHasOptions)
                    {
                        _cachedoptionsets.Add(optionvalues);
                    }
                }
                return !lookuptableHasOptions;
            }

            /// <summary>
            /// True when an attribute that some rule makes conditional is also some rule's primary;
            /// both sides use 1-based numbers.
            /// </summary>
            private bool HasAltSpecNesting()
            {
                IEnumerable<int> primaryatts = _altspecrules.Select(r => r.PrimaryAttribute);
                foreach (AlternativeSpecificRule rule in _altspecrules)
                {
                    foreach (SortedSet<int> condatts in rule.ConditionalAttsByLevel.Values)
                    {
                        if (condatts.ContainsAny(primaryatts))
                        {
                            // This is a neat trick! A primary attribute is also set to N/A under a certain condition.
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// True when a conditional attribute is listed twice, under two levels of one rule or
            /// under two rules. Basic tuples would then blank it whenever the row misses either
            /// trigger. Listed under levels 1 and 2 of one primary, it would be blanked in every
            /// row, since the primary equals at most one of them.
            /// </summary>
            private bool HasMultiplePrimariesForSingleConditional()
            {
                List<int> processedatts = new List<int>();
                foreach  (AlternativeSpecificRule rule in _altspecrules)
                {
                    foreach (SortedSet<int> condatts in rule.ConditionalAttsByLevel.Values)
                    {
                        if (condatts.ContainsAny(processedatts))
                        {
                            return true;
                        }
                        processedatts.AddRange(condatts);
                    }
                }
                return false;
            }

            /// <summary>
            /// The set is prohibited if, for some combination, each concept matches its own row.
            /// Within a concept every pair must hold: NA requires the field to be N/A, AllLevels
            /// requires any present value, and any other level must equal the level code.
            /// </summary>
            private ViolationResult IsProhibitedImpl(double[][] optionvalues)
            {
                double[][] optioncodes = ToOptionCodes(optionvalues);
                foreach (ProhibitedCombination prohib in _prohibitions)
                {
                    // Maps each claimed row to the concept that claimed it; rebuilt for each
                    // combination.
                    Dictionary<int, int> rowlookup = new Dictionary<int, int>();
                    for (int i = 0; i < prohib.ConceptCount; i++)
                    {
                        ProhibitedCombination.AttributeLevelPair[] concept = prohib.Concepts[i];
                        for (int j = 0; j < optioncodes.RowCount(); j++)
                        {
                            if (rowlookup.ContainsKey(j))
                            {
                                // This option in this option set has already been hit on another concept.
                                continue;
                            }

                            bool hit = true;
                            foreach (ProhibitedCombination.AttributeLevelPair pair in concept)
                            {
                                // Attribute numbers in the pairs are 1-based.
                                double value = optioncodes[j][pair.Attribute - 1];
                                

                                if (pair.Level == NA && value != double.Epsilon)
                                {
                                    hit = false;
                                    break;
                                }

                                if (pair.Level == AllLevels && value == double.Epsilon)
                                {
                                    hit = false;
                                    break;
                                }

                                if (pair.Level != NA && pair.Level != AllLevels && pair.Level != value)
                                {
                                    hit = false;
                                    break;
                                }
                            }
                            if (hit)
                            {
                                rowlookup[j] = i;
                                // Stopping at the first free match means each concept claims at
                                // most one row.
                                break;
                            }
                        }
                    }
                    // The combination is prohibited once every concept has matched its own row.
                    // Each concept claims its first free matching row, in concept order, so an
                    // earlier concept taking a row that a later concept needed can cause a miss.
                    if (rowlookup.Count() >= prohib.ConceptCount)
                    {
                        // With ConceptCount of zero, the test 0 >= 0 already passes. A concept
                        // with no pairs matches any free row.
                        return ViolationResult.Prohibited();
                    }
                }

                return ViolationResult.NotProhibited();
            }

            /// <summary>
            /// Returns every row that matched any concept of a combination whose concepts each
            /// matched somewhere. Rows are not claimed, so one row may satisfy several concepts.
            /// With two identical concepts and one matching row, that row is reported here, while
            /// IsProhibitedImpl needs two distinct rows.
            /// </summary>
            private IEnumerable<int> FindProhibitedRowsImpl(double[][] options)
            {
                double[][] optioncodes = ToOptionCodes(options);
                List<int> hitrows = new List<int>();
                foreach (ProhibitedCombination prohib in _prohibitions)
                {
                    bool[] hitconcepts = new bool[prohib.ConceptCount];
                    List<int> conceptrows = new List<int>();
                    for (int i = 0; i < prohib.ConceptCount; i++)
                    {
                        ProhibitedCombination.AttributeLevelPair[] concept = prohib.Concepts[i];
                        for (int j=0; j<options.RowCount(); j++)
                        {
                            bool hit = true;
                            foreach(ProhibitedCombination.AttributeLevelPair pair in concept)
                            {
                                double value = optioncodes[j][pair.Attribute - 1];

                                if (pair.Level == NA && value != double.Epsilon)
                                {
                                    hit = false;
                                    break;
                                }

                                if (pair.Level == AllLevels && value == double.Epsilon)
                                {
                                    hit = false;
                                    break;
                                }

                                if (pair.Level != NA && pair.Level != AllLevels && pair.Level != value)
                                {
                                    hit = false;
                                    break;
                                }
                            }
                            // Every matching row is gathered for this concept, not just the first.
                            hitconcepts[i] |= hit;
                            if (hit)
                            {
                                conceptrows.Add(j);
                            }
                        }
                    }
                    if (hitconcepts.All(x => x))
                    {
                        // A combination contributes rows only when every concept has matched.
                        hitrows.AddRange(conceptrows);
                    }
                }
                return hitrows.Distinct().OrderBy(x => x);
            }
            
            /// <summary>
            /// Recomputes each price attribute from the values of its participating attributes and
            /// writes the result into the price slot. Price attributes are handled in the coder's
            /// order, so a later one that reads an earlier price slot sees the new value.
            /// </summary>
            private void HandleConditionalPrice(ref double[] variablevalues)
            {
                foreach (int priceattribute in _condPriceCoder.PriceAttributes)
                {
                    int[] participatingatts = _condPriceCoder.GetParticipatingAttributes(priceattribute);
                    // Where keeps the row's index order, not the order of participatingatts.
                    double[] subvalues = variablevalues.Where(
                        (double v, int i) => participatingatts.Contains(i)).ToArray();
                    variablevalues[priceattribute] = _condPriceCoder.GetPriceValue(priceattribute, subvalues);
                }
            }

            /// <summary>
            ///     For consistency and speed later on, it's better to return "scenario codes" where the non-applicable codes have
            ///     been adjusted.
            /// </summary>
            private double[][] ToOptionCodes(double[][] optionvalues)
            {
                // Edits go into the array returned by Copy. Pricing runs before coding, so the
                // computed price is turned into a level code like any other value.
                double[][] optcodes = optionvalues.Copy<double>();
                for (int i = 0; i < optcodes.RowCount(); i++)
                {
                    // Handle the conditional pricing.
                    AdjustForConditionalPrice(ref optcodes[i]);
                    for (int j = 0; j < _attinfo.AttributeCount; j++)
                    {
                        // N/A stays double.Epsilon, the marker every check tests for.
                        if (optcodes[i][j] != double.Epsilon)
                        {
                            // The resulting code is what rule level keys and prohibition levels
                            // are compared against.
                            optcodes[i][j] = optcodes[i][j].ToLevelCode(_attinfo.GetAttributeLevelValues(j, false));
                        }
                    }
                }
                return optcodes;
            }
        }
        #endregion

        #region OrganismBase
        /// <summary>
        /// Equality and hashing rest on the chromosome array alone; the type serves both as its own
        /// IEquatable and as a comparer for hash collections.
        /// </summary>
        internal abstract class OrganismBase : IEqualityComparer<OrganismBase>, IEquatable<OrganismBase>
        {
            public double[] Chromosomes { get; set; }
            public bool Equals(OrganismBase x, OrganismBase y)
            {
                // Compares element by element; a null Chromosomes array throws.
                return x.Chromosomes.SequenceEqual(y.Chromosomes);
            }
            public int GetHashCode(OrganismBase obj)
            {
                // Equal arrays have equal sums, so equal organisms hash alike; reorderings of the
                // same genes share a hash too. Convert.ToInt32 rounds to nearest with ties to
                // even, so {0.4, 1.3} sums to 1.7 and hashes to 2. A NaN sum or one outside the
                // Int32 range throws OverflowException.
                return Convert.ToInt32(obj.Chromosomes.Sum());
            }
            public bool Equals(OrganismBase other)
            {
                return Equals(this, other);
            }
        }
        #endregion

        #region Organism

        /// <summary>
        /// Adds an evaluation of type T; equality still ignores it and uses only the chromosomes.
        /// </summary>
        internal class Organism<T> : OrganismBase, IEqualityComparer<Organism<T>>, IEquatable<Organism<T>>
        {
            public T Evaluation { get; set; }
            public bool Equals(Organism<T> x, Organism<T> y)
            {
                return base.Equals(x, y);
            }
            public int GetHashCode(Organism<T> obj)
            {
                return base.GetHashCode(obj);
            }
            public bool Equals(Organism<T> other)
            {
                return base.Equals(this, other);
            }
        }

        /// <summary>
        /// Orders organisms by their chromosome arrays through DoubleArrayComparer, ignoring
        /// evaluations.
        /// </summary>
        internal class OrganismComparer : IComparer<OrganismBase>
        {
            public int Compare(OrganismBase x, OrganismBase y)
            {
                return _comparer.Compare(x.Chromosomes, y.Chromosomes);
            }

            private DoubleArrayComparer _comparer = new DoubleArrayComparer();
        }

        /// <summary>
        /// The evaluation is a nullable double.
        /// </summary>
        internal class SingleObjectiveOrganism : Organism<double?>
        {
            
        }

        /// <summary>
        /// Ordered so that the better evaluation compares greater.
        /// </summary>
        internal class MultiObjectiveEvaluation : IComparable<MultiObjectiveEvaluation>
        {
            /// <summary>
            /// The factors are averaged into CrowdingDistance.
            /// </summary>
            private List<double> _crowdingdistancefactors = new List<double>();
            public double[] Scores { get; set; }
            /// <summary>
            /// Stays int.MaxValue until set, so an unranked evaluation compares below any ranked
            /// one.
            /// </summary>
            public int Rank { get; set; } = int.MaxValue;

            /// <summary>
            /// Static, so one comparer is shared by every instance, and SetObjectives replaces it
            /// for all of them.
            /// </summary>
            private static ObjectivesComparer _scorecomparer;

            public static void SetObjectives(IEnumerable<ObjectiveFunction> objectives)
            {
                _scorecomparer = new ObjectivesComparer(objectives);
            }

            /// <summary>
            /// Mean of the added factors, or 0 when none were added; factors 0.2 and 0.6 give 0.4.
            /// </summary>
            public double CrowdingDistance
            {
                get
                {
                    if (_crowdingdistancefactors.Count() == 0)
                    {
                        return 0;
                    }

                    return _crowdingdistancefactors.Average();
                }
            }

            public void AddCrowdingDistanceFactor(double value)
            {
                _crowdingdistancefactors.Add(value);
            }

            public double MatingProbability
            {
                get
                {
                    // Example: crowding 0.4 at rank 2 gives 0.2; an unranked evaluation gives
                    // nearly 0, and Rank 0 gives infinity or NaN by double division.
                    return CrowdingDistance / Rank;
                }
            }

            /// <summary>
            /// A lower Rank wins regardless of crowding, e.g. rank 1 against rank 3 returns 1.
            /// Scores are compared only on a full tie, and by then SetObjectives must have run or a
            /// NullReferenceException follows.
            /// </summary>
            public int CompareTo(MultiObjectiveEvaluation other)
            {
                if (Rank < other.Rank)
                {
                    return 1;
                }

                if (Rank > other.Rank)
                {
                    return -1;
                }

                if (CrowdingDistance > other.CrowdingDistance)
                {
                    return 1;
                }

                if (CrowdingDistance < other.CrowdingDistance)
                {
                    return -1;
                }

                return _scorecomparer.Compare(Scores, other.Scores);
            }
        }

        /// <summary>
        /// Exposes the evaluation's scores for domination ranking.
        /// </summary>
        internal class MultiObjectiveOrganism : Organism<MultiObjectiveEvaluation>, IDominationRankObjectivesProvider
        {
            public double[] ObjectiveScores
            {
                get
                {
                    // The scores cannot be read before an evaluation is assigned.
                    if (Evaluation == null)
                    {
                        throw new Exception("The evaluation is null");
                    }
                    return Evaluation.Scores;
                }
            }
            public override string ToString()
            {
                if (Evaluation == null)
                {
                    return ID ?? "";
                }
                string scorevec = string.Join(",", ObjectiveScores.Select(x => x.ToString("F3")));
                // Produces "id,[s1,s2],rank,crowding" with three decimals, e.g. scores 1.5 and 2
                // at rank 1 with crowding 0.25 give "…,[1.500,2.000],1,0.250".
                return string.Format("{0},[{1}],{2},{3:F3}", ID, scorevec, Evaluation.Rank, Evaluation.CrowdingDistance);
            }

            /// <summary>
            /// Gets a new GUID string per instance, assigned once.
            /// </summary>
            public string ID { get; private set; } = Guid.NewGuid().ToString();
        }
        #endregion

        #region HyperVolumeCalculator
        internal partial class HyperVolumeCalculator
        {
            private double[] _mins;
            private double[] _ranges;
            /// <summary>
            /// Stays -1 unless the constructor assigns it.
            /// </summary>
            private readonly int _costidx = -1;

            public HyperVolumeCalculator(IEnumerable<ObjectiveFunction> objectives)
            {
                // Stores the position of the Cost objective in the order the objectives are
                // enumerated.
                _costidx = objectives.IndexOf(o => o == ObjectiveFunction.Cost);
            }
        }
        #endregion
    }
}

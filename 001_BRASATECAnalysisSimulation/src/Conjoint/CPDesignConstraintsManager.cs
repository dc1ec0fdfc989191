/*
 * Decides, for a candidate design row of attribute levels, whether that row must be hidden. Create
 * gathers the alternative specific rules from both the read-only and the editable design
 * constraints of an exercise. With no rules, HideRow keeps its default of hiding any row that
 * holds the NA level. With rules, HideRow is switched to HideRowImpl, which lets a conditional
 * attribute be NA exactly when no present primary level requires it, and hides it otherwise.
 * Create must build the manager, because HideRowImpl reads the lookup tables that Create fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    //-------------------------------------------------------------------------------------------------
    //-------------------------------------------------------------------------------------------------
    //--  This class is used to manage Alternative Specific Rules
    //--  Usage:  Consolidate any number of IAlternativeSpecificRuleInfo classes into a single manager 
    //-------------------------------------------------------------------------------------------------
    //-------------------------------------------------------------------------------------------------    
    internal class CPDesignConstraintsManager
    {
        /// <summary>
        /// Returns true when a row should be hidden; the row holds one level index per
        /// participating attribute, in the order given to Create.
        /// </summary>
        public delegate bool HideRowHandler(int[] levelindices);

        /// <summary>
        /// Rules from both constraint sources, with the read-only ones first; duplicate rules are
        /// kept.
        /// </summary>
        private readonly List<AlternativeSpecificRule> _altspecrules = new List<AlternativeSpecificRule>();
        /// <summary>
        /// Maps a zero-based attribute number to its position in the levelindices array.
        /// </summary>
        private readonly Dictionary<int, int> _indexlookup = new Dictionary<int, int>();
        /// <summary>
        /// Zero-based attribute numbers in row order; set only when at least one rule exists.
        /// </summary>
        private int[] _participatingatts;
        /// <summary>
        /// Zero-based attributes that any rule names as conditional, sorted and without repeats.
        /// </summary>
        private int[] _conditionalatts;

        /// <summary>
        /// Level index that marks an attribute as not shown in a row.
        /// </summary>
        private const int NA = 0;

        public HideRowHandler HideRow;

        private CPDesignConstraintsManager()
        {
            // Default used when no rules exist: any NA level hides the row, so {2, 0, 1} is hidden
            // and {2, 1, 1} is kept.
            HideRow = (levelindices) => levelindices.Any(x => x == NA);
        }

        public static CPDesignConstraintsManager Create(IConjointExerciseInfo exercise, int[] participatingatts)
        {
            CPDesignConstraintsManager manager = new CPDesignConstraintsManager();

            if (exercise.ReadOnlyDesignConstraintInfo != null && exercise.ReadOnlyDesignConstraintInfo.AlternativeSpecificRuleInfo != null)
            {
                manager._altspecrules.AddRange(exercise.ReadOnlyDesignConstraintInfo.AlternativeSpecificRuleInfo);
            }
            if (exercise.DesignConstraintInfo != null && exercise.DesignConstraintInfo.AlternativeSpecificRuleInfo != null)
            {
                manager._altspecrules.AddRange(exercise.DesignConstraintInfo.AlternativeSpecificRuleInfo);
            }

            // Without rules the remaining fields stay null, which is fine because the default
            // HideRow never reads them.
            if (manager._altspecrules.Any())
            {
                manager.HideRow = manager.HideRowImpl;
                manager._participatingatts = participatingatts;
                for (int i = 0; i < participatingatts.Length; i++)
                {
                    // If an attribute is repeated, the lookup keeps its last position.
                    manager._indexlookup[participatingatts[i]] = i;
                }

                // figure out which atts are conditional
                var condatts = new HashSet<int>();
                foreach (var rule in manager._altspecrules)
                {
                    foreach (var levelcondatts in rule.ConditionalAttsByLevel.Values)
                    {
                        condatts.AddRange(levelcondatts);
                    }
                }
                // Rules number attributes from 1, while participating attributes count from 0, so
                // each one is shifted down by one.
                manager._conditionalatts = condatts.Select(x => x - 1).OrderBy(x => x).ToArray();
            }

            return manager;
        }

        private bool HideRowImpl(int[] levelindices)
        {
            foreach (var att in _participatingatts)
            {
                // An NA level is accepted only on a conditional attribute whose activating primary
                // level is absent from the row.
                if (levelindices[_indexlookup[att]] == NA) // Prohibit "NA" in a design
                {
                    if (!_conditionalatts.Contains(att))
                    {
                        return true;
                    }
                    else
                    {
                        // check for conflict
                        var attlevelpairs = new List<Tuple<int, int>>();

                        // For each rule....
                        foreach (var rule in _altspecrules)
                        {
                            // If the primary att for the rule participates...
                            if (_participatingatts.Contains(rule.PrimaryAttribute - 1))
                            {
                                // and you need not delete rows with respect to this conditional att, then
                                foreach (var kvp in rule.ConditionalAttsByLevel)
                                {
                                    // att + 1 turns the zero-based attribute back into the rule's
                                    // one-based numbering. Each pair records a primary attribute
                                    // and the level of it that requires this attribute.
                                    if (kvp.Value.Contains(att + 1))
                                    {
                                        attlevelpairs.Add(new Tuple<int, int>(rule.PrimaryAttribute - 1, kvp.Key));
                                    }
                                }
                            }
                        }

                        // If no participating primary attribute lists this attribute, its NA level
                        // is accepted. Example: a rule with primary 1 and levels {2: {3}}. A row
                        // with level 2 for attribute 0 and NA for attribute 2 matches the pair (0,
                        // 2) and is hidden; with level 1 for attribute 0 the row stays.
                        if (attlevelpairs.Any())
                        {
                            // if any rule will be violated, delete this row
                            if (attlevelpairs.Any(p => levelindices[_indexlookup[p.Item1]] == p.Item2))
                            {
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    // A shown level on a conditional attribute needs at least one of its
                    // activating primary levels to be present.
                    if (_conditionalatts.Contains(att))
                    {
                        // check for violation
                        var attlevelpairs = new List<Tuple<int, int>>();

                        // For each rule....
                        foreach (var rule in _altspecrules)
                        {
                            // If the primary att for the rule participates...
                            if (_participatingatts.Contains(rule.PrimaryAttribute - 1))
                            {
                                // and you need not delete rows with respect to this conditional att, then
                                foreach (var kvp in rule.ConditionalAttsByLevel)
                                {
                                    if (kvp.Value.Contains(att + 1))
                                    {
                                        attlevelpairs.Add(new Tuple<int, int>(rule.PrimaryAttribute - 1, kvp.Key));
                                    }
                                }
                            }
                        }

                        // With the same rule, a row with level 1 for attribute 0 and level 3 for
                        // attribute 2 matches no pair and is hidden; level 2 for attribute 0 keeps
                        // it.
                        if (attlevelpairs.Any())
                        {
                            // if any rule will be violated, delete this row
                            if (attlevelpairs.All(p => !(levelindices[_indexlookup[p.Item1]] == p.Item2)))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // Every participating attribute passed its check.
            return false;
        }
    }
}

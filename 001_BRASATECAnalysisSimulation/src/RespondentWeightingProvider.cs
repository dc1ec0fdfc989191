/*
 * Reads a weight for each respondent from one demographic variable chosen by its label. Create
 * returns a default provider when no label is given. Otherwise the constructor finds the variable
 * and binds _getweight once to either the continuous reader or the logic reader, so GetWeight
 * forwards to it without checking the type again. Both readers set the weight to 1 before looking
 * anything up and return false when the respondent is missing.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using BRASATEC.Data;

namespace BRASATEC.Analysis.Simulation
{
    /// <summary>
    /// Provides respondent weights from a demographic variable.
    /// Continuous variables are read as numbers from the respondent data; a value that
    /// cannot be read as a number throws an exception.
    /// Logic variables assign the weight given by the label of each matching category.
    /// Respondents without a value get a weight of 1.
    /// </summary>
    public class RespondentWeightingProvider : IRespondentWeightingProvider
    {
        private readonly IDemographicProvider _demographics;
        private readonly string _weightvariable = string.Empty;
        private readonly CultureInfo _locale;
        private readonly DemographicVariable _variable;
        private readonly ConcurrentDictionary<string, double> _cachedweights = new ConcurrentDictionary<string, double>();
        private readonly evaluationHandler _getweight;

        private RespondentWeightingProvider(IDemographicProvider demographics, string weightvariable, CultureInfo locale)
        {
            _demographics = demographics;
            _weightvariable = weightvariable;
            _locale = locale;

            // Single throws when no variable, or more than one, carries this label, so an unknown
            // weight variable fails here at construction.
            _variable = _demographics.DemographicVariables
                .Where(v => v.Label == _weightvariable)
                .Single();

            // Only Continuous and ContinuousLogic are accepted, and any other type throws now
            // rather than at the first GetWeight call.
            if (_variable.VariableType == VariableDataType.Continuous)
            {
                _getweight = this.GetWeightContinuous;
            }
            else if (_variable.VariableType == VariableDataType.ContinuousLogic)
            {
                _getweight = this.GetWeightContinuousLogic;
            }
            else
            {
                throw new Exception("Invalid demographic type for this operation.");
            }
        }


        public static IRespondentWeightingProvider Create(IDemographicProvider demographics, string weightvariable, CultureInfo locale)
        {
            // A null or empty label means no weighting, and in that case demographics and locale
            // are not used.
            if (string.IsNullOrEmpty(weightvariable))
            {
                return new DefaultRespondentWeightingProvider();
            }
            else
            {
                return new RespondentWeightingProvider(demographics, weightvariable, locale);
            }
        }

        public bool GetWeight(string id, ref double weight)
        {
            return _getweight(id, ref weight);
        }

        private bool GetWeightContinuous(string id, ref double weight)
        {
            // Resetting to 1 first means every false return below leaves a neutral weight.
            weight = 1;
            var respondent = _demographics.GetRespondent(id);

            if (respondent == null || !respondent.ContainsKey(_weightvariable))
            {
                return false;
            }
            
            var rawweight = respondent[_weightvariable];

            // A blank value counts as missing, but a non-blank value that is not a number is an
            // error naming both the respondent and the value.
            if (string.IsNullOrWhiteSpace(rawweight))
            {
                return false;
            }
            else if (!rawweight.IsNumber(_locale))
            {
                throw new Exception("Respondent '" + id + "' has a value for the respondent weight that cannot be converted to a number (" + rawweight + ").");
            }
            else
            {
                // The value is parsed with the configured locale, so under a comma-decimal locale
                // "1,5" gives 1.5.
                weight = Convert.ToDouble(rawweight, _locale);
                return true;
            }
        }


        private bool GetWeightContinuousLogic(string id, ref double weight)
        {
            weight = 1;
            var respondent = _demographics.GetRespondent(id);

            if (respondent == null)
            {
                return false;
            }

            // Every category is tested and the last matching one wins. With no match the weight
            // stays 1, yet the method still returns true. The category label is parsed as the
            // weight, so a non-numeric label throws.
            foreach (var c in _variable.Categories)
            {
                if (ScriptLogicEvaluator.IsMatch(respondent, c.Value, _locale))
                {
                    weight = Convert.ToDouble(c.Label, _locale);
                }
            }

            return true;
        }

        /// <summary>
        /// Both readers share this signature so the constructor can pick one of them just once.
        /// </summary>
        private delegate bool evaluationHandler(string id, ref double weight);
    }
}

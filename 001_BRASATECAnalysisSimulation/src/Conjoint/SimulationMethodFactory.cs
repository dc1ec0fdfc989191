/*
 * Maps each SimulationMethod value to its concrete ISimulationMethod and provides capability
 * checks used to decide which options apply. Create passes the exercise, model, none-estimation
 * flag and scenario settings unchanged to whichever constructor matches. The extension methods are
 * pure switches on the enum, some with overloads that read the Type of an existing method object.
 * TotalUtility is barred from pricing and volume, only RandomizedFirstChoice and ShareOfPreference
 * accept an exponent, and RandomizedFirstChoice alone is barred from extrapolation.
 */
using BRASATEC.Data.Conjoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public static class SimulationMethodFactory
    {
        /// <summary>
        /// Lists every enum value, so a newly added SimulationMethod shows up here even before
        /// Create has a case for it.
        /// </summary>
        public static IEnumerable<SimulationMethod> AvailableMethods => EnumerationExtensions.GetValues<SimulationMethod>();
        /// <summary>
        /// Uses the description text of each value, in the same order as AvailableMethods.
        /// </summary>
        public static IEnumerable<string> AvailableMethodNames => EnumerationExtensions.GetValues<SimulationMethod>().Select(m => m.ToDescription());

        public static ISimulationMethod Create(SimulationMethod method, IConjointExerciseInfo exercise, IAttributeModel model, bool estimatenone, ConjointScenarioSettings settings)
        {
            switch (method)
            {
                case SimulationMethod.RandomizedFirstChoice:
                    {
                        return new RandomizedFirstChoiceMethod(exercise, model, estimatenone, settings);
                    }
                case SimulationMethod.ShareOfPreference:
                    {
                        return new ShareOfPreferenceMethod(exercise, model, estimatenone, settings);
                    }
                case SimulationMethod.FirstChoice:
                    {
                        return new FirstChoiceMethod(exercise, model, estimatenone, settings);
                    }
                case SimulationMethod.PurchaseLikelihood:
                    {
                        return new PurchaseLikelihoodMethod(exercise, model, estimatenone, settings);
                    }
                case SimulationMethod.TotalUtility:
                    {
                        return new TotalUtilityMethod(exercise, model, estimatenone, settings);
                    }
            }

            // Reached for any value without a case above, such as an undefined integer cast to
            // SimulationMethod.
            throw new ArgumentOutOfRangeException(nameof(method));
        }

        // Extension Methods
        public static bool AllowsPricing(this SimulationMethod method)
        {
            return method != SimulationMethod.TotalUtility;
        }

        public static bool AllowsVolume(this SimulationMethod method)
        {
            return method != SimulationMethod.TotalUtility;
        }

        public static bool AllowsExponent(this SimulationMethod method)
        {
            return (method == SimulationMethod.RandomizedFirstChoice || method == SimulationMethod.ShareOfPreference);
        }

        /// <summary>
        /// Gives the same answer as the enum overload, applied to the Type of an existing method
        /// object.
        /// </summary>
        public static bool AllowsExponent(this ISimulationMethod method)
        {
            return (method.Type == SimulationMethod.RandomizedFirstChoice || method.Type == SimulationMethod.ShareOfPreference);
        }

        public static bool AllowsExtrapolation(this SimulationMethod method)
        {
            return method != SimulationMethod.RandomizedFirstChoice;
        }

        public static bool AllowsExtrapolation(this ISimulationMethod method)
        {
            return method.Type != SimulationMethod.RandomizedFirstChoice;
        }

        /// <summary>
        /// True only for the three share-producing methods when no none option exists. For example,
        /// FirstChoice with noneoptionpresent false gives true, while PurchaseLikelihood always
        /// gives false.
        /// </summary>
        public static bool RequiresStaticOption(this SimulationMethod method, bool noneoptionpresent)
        {
            return method.IsOneOf(new[] { SimulationMethod.RandomizedFirstChoice, SimulationMethod.ShareOfPreference, SimulationMethod.FirstChoice }) && !noneoptionpresent;
        }

        /// <summary>
        /// PurchaseLikelihood and TotalUtility use their own description as the title; every other
        /// method gets the shares heading, plural unless pluralshares is false, so FirstChoice with
        /// false yields "Share of Preference".
        /// </summary>
        public static string ToReportTitle(this SimulationMethod method, bool pluralshares = true)
        {
            switch (method)
            {
                case SimulationMethod.PurchaseLikelihood:
                case SimulationMethod.TotalUtility:
                    {
                        return method.ToDescription();
                    }
                default:
                    {
                        return pluralshares ? "Shares of Preference" : "Share of Preference";
                    }
            }
        }
    }
}

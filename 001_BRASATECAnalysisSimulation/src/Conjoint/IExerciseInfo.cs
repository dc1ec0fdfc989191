/*
 * Declares the two top-level conjoint contracts. An exercise bundles attribute info, conditional
 * prices, pricing tables, design constraints, holdout tasks, utility runs, scenarios and extra
 * string settings, and it can be cloned. A project holds several exercises, addressed by index or
 * label, and tracks which exercise label is selected. Each exercise reaches its utility data
 * through UtilityManager, and saved results are reached through the project's ResultsProvider.
 */
using System.Collections.Generic;

using BRASATEC.Data.Conjoint;



namespace BRASATEC.Analysis.Simulation.Conjoint
{



    public interface IConjointExerciseInfo : System.ICloneable
    {
        string ExerciseLabel { get; }



        IAttributeInfo AttributeInfo { get; }

        bool NoneParameter { get; }



        /// <summary>
        /// Conditional prices, design constraints and holdout tasks each come as a pair of getters,
        /// a ReadOnly one and an editable one.
        /// </summary>
        IConditionalPriceInfo ReadOnlyConditionalPriceInfo { get; }

        IConditionalPriceInfo ConditionalPriceInfo { get; }



        IPricingInfo PricingInfo { get; }



        IDesignConstraintInfo ReadOnlyDesignConstraintInfo { get; }

        IDesignConstraintInfo DesignConstraintInfo { get; }



        IHoldoutTaskInfo ReadOnlyHoldoutTaskInfo { get; }

        IHoldoutTaskInfo HoldoutTaskInfo { get; }



        IUtilityRunManager UtilityManager { get; }



        /// <summary>
        /// Scenarios has a setter, so the whole sequence can be replaced at once.
        /// </summary>
        IEnumerable<ConjointScenario> Scenarios { get; set; }



        BRASATEC.SerializableDictionary<string, string> AdditionalSettings { get; }

    }



    public interface IConjointProject
    {
        string ProjectLabel { get; set; }



        BRASATEC.Data.IDemographicProvider DemographicProvider { get; }



        int ExerciseCount { get; }



        IEnumerable<string> ExerciseLabels { get; }



        IConjointExerciseInfo GetExercise(int idx);

        IConjointExerciseInfo GetExercise(string label);



        string SelectedExerciseLabel { get; set; }



        BRASATEC.SerializableDictionary<string, string> AdditionalSettings { get; }



        IPersistResultInfo ResultsProvider { get; }
    }

}

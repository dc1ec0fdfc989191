using System.Collections.Generic;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    /// <summary>
    /// The alternative-specific rules of an exercise design.
    /// </summary>
    public interface IAlternativeSpecificRuleInfo : IEnumerable<AlternativeSpecificRule>
    {
    }

    /// <summary>
    /// The prohibited level combinations of an exercise design.
    /// </summary>
    public interface IProhibitedCombinationInfo : IEnumerable<ProhibitedCombination>
    {
    }

    /// <summary>
    /// The holdout tasks of an exercise.
    /// </summary>
    public interface IHoldoutTaskInfo : IReadOnlyList<HoldoutTask>
    {
    }
}

/*
 * Groups three read-only constraint views for a design: alternative-specific rules, prohibited
 * combinations and null-level prohibitions.
 */
namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface IDesignConstraintInfo
    {
        IAlternativeSpecificRuleInfo AlternativeSpecificRuleInfo { get; }

        IProhibitedCombinationInfo ProhibitionInfo { get; }

        INullLevelProhibitionInfo NullLevelProhibitionInfo { get; }
    }

}

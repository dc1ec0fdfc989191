using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    /// <summary>
    /// Whether a utility run holds one utility vector per respondent or one for the whole sample.
    /// The values are stored in saved results, so they must not change.
    /// </summary>
    public enum UtilityType
    {
        Individual = 0,
        Aggregate = 1
    }

    /// <summary>
    /// A utility run handed in by the caller.
    /// </summary>
    public interface IUtilityDataProvider
    {
        UtilityType UtilityType { get; }

        /// <summary>
        /// The number of utilities in each vector.
        /// </summary>
        int UtilityCount { get; }
    }

    /// <summary>
    /// The utility model a run was estimated with.
    /// </summary>
    public interface IUtilityAttributeModelProvider
    {
        /// <summary>
        /// True when the last utility is the none parameter.
        /// </summary>
        bool ContainsNoneParameter { get; }

        IAttributeModel GetAttributeModel();
    }

    /// <summary>
    /// Respondent-level utilities.
    /// </summary>
    public interface IIndividualUtilities : IUtilityDataProvider, IUtilityAttributeModelProvider
    {
        int RespondentCount { get; }

        int AttributeCount { get; }

        /// <summary>
        /// The utilities of the respondent at the 0-based index.
        /// </summary>
        UtilityRecord GetRespondent(int idx);
    }

    /// <summary>
    /// One utility vector for the whole sample.
    /// </summary>
    public interface IAggregateUtilities : IUtilityDataProvider, IUtilityAttributeModelProvider
    {
        double[] Utilities { get; }
    }
}

namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// How an attribute enters the utility model.
    /// </summary>
    public enum AttributeCodingMethod
    {
        CategoricalWithLevelNumbers,
        PiecewiseLinear,
        Linear_MeanDiff,
        Log_MeanDiff,
        Linear_Raw,
        Calculated_Attribute,
        SeparateCoding,
        UnderlyingLinear,
        Dirichlet,
        CategoricalLinear,
        DualResponse,
        PointsAllocation,
        Signed,
        Dummy,
        Effects,
        Single,
        FullProfile,
        LevelsNominal,
        LevelsLessThanZero,
        LevelsLessThanExpZero,
        Band,
        Percent,
        LinearTerm
    }

    /// <summary>
    /// The scales utilities can be rescaled to.
    /// </summary>
    public enum UtilityConversionType
    {
        /// <summary>
        /// Zero-centred differences.
        /// </summary>
        Zero,
        /// <summary>
        /// Zero-centred scale with each attribute's lowest level at zero.
        /// </summary>
        UZeroBased
    }
}

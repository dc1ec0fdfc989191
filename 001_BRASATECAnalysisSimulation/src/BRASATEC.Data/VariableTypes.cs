namespace BRASATEC.Data
{
    /// <summary>
    /// The kind of values a data variable holds.
    /// </summary>
    public enum VariableDataType
    {
        Categorical,
        Continuous,
        Integer,
        Logic,
        ContinuousLogic
    }

    /// <summary>
    /// How the levels of a categorical variable are turned into parameter columns.
    /// </summary>
    public enum VariableCodingMethod
    {
        /// <summary>
        /// One column per level except the reference level.
        /// </summary>
        Dummy,
        /// <summary>
        /// One column per level.
        /// </summary>
        DummyFull,
        /// <summary>
        /// One column per level except the reference level, which is coded -1 in all of them.
        /// </summary>
        EffectsCoding
    }
}

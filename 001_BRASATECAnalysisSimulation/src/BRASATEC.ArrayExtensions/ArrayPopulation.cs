namespace BRASATEC.ArrayExtensions
{
    /// <summary>
    /// Populations of arrays (rows of utilities or option sets) for the targeted search.
    /// </summary>
    public static class ArrayPopulation
    {
        /// <summary>
        /// Share of a row that a new population fills: none.
        /// </summary>
        public const double EmptyShare = 0.0;

        /// <summary>
        /// Share of a row that a new population fills: all of it.
        /// </summary>
        public const double FullShare = 1.0;

        /// <summary>
        /// Lock for console output written from parallel searches.
        /// </summary>
        public static readonly object GENETIC_DispDebugg = new object();

        /// <summary>
        /// count rows of count * share cells, each set to initialvalue; EmptyShare gives empty rows.
        /// </summary>
        public static double[][] CreateArrayPopulation(int count, double share, double initialvalue)
        {
            return CollectionExtensions.AllocateMatrix<double>(count, (int)(count * share)).Initialize(initialvalue);
        }

        /// <summary>
        /// The {option, attribute} cell a mutation changed.
        /// </summary>
        public struct ChangedParameterIndex
        {
            public ChangedParameterIndex(int optionindex, int attributeindex)
            {
                OptionIndex = optionindex;
                AttributeIndex = attributeindex;
            }

            /// <summary>
            /// No cell changed yet.
            /// </summary>
            public static ChangedParameterIndex Null
            {
                get { return new ChangedParameterIndex(-1, -1); }
            }

            public int OptionIndex { get; }

            public int AttributeIndex { get; }
        }
    }
}

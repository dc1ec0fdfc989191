namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// One respondent's utilities.
    /// </summary>
    public class UtilityRecord
    {
        /// <summary>
        /// The respondent's ID.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// The respondent's weight.
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// The utilities, in coded-parameter order.
        /// </summary>
        public double[] Utilities { get; set; }
    }
}

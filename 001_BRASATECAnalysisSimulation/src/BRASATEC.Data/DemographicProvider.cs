using System.Collections.Generic;

namespace BRASATEC.Data
{
    /// <summary>
    /// Gives the demographic variables of a study and each respondent's answers to them.
    /// </summary>
    public interface IDemographicProvider
    {
        /// <summary>
        /// The variables, with their categories.
        /// </summary>
        IEnumerable<DemographicVariable> DemographicVariables { get; }

        /// <summary>
        /// The respondent's values keyed by variable label, or null for an unknown respondent.
        /// </summary>
        Dictionary<string, string> GetRespondent(string id);
    }

    /// <summary>
    /// One demographic variable.
    /// </summary>
    public class DemographicVariable
    {
        /// <summary>
        /// The variable's name.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The kind of values it holds.
        /// </summary>
        public VariableDataType VariableType { get; set; }

        /// <summary>
        /// Its categories, in order.
        /// </summary>
        public IEnumerable<DemographicCategory> Categories { get; set; }
    }

    /// <summary>
    /// One category of a demographic variable.
    /// </summary>
    public class DemographicCategory
    {
        /// <summary>
        /// The category's name.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The value, or the logic script, that marks a respondent as in the category.
        /// </summary>
        public string Value { get; set; }
    }
}

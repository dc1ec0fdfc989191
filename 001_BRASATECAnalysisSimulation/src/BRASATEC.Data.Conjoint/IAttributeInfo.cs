using System.Collections.Generic;

namespace BRASATEC.Data.Conjoint
{
    /// <summary>
    /// The attribute table of an exercise: attributes, their levels, level labels and level values.
    /// Indices are 0-based.
    /// </summary>
    public interface IAttributeInfo
    {
        int AttributeCount { get; }

        string GetAttributeLabel(int attIdx);

        int GetAttributeLevelCount(int attIdx);

        string GetAttributeLevelLabel(int attIdx, int levelIdx);

        double GetAttributeLevelValue(int attIdx, int levelIdx, bool withprice);

        /// <summary>
        /// The level values of the attribute, in level order.
        /// </summary>
        double[] GetAttributeLevelValues(int attIdx, bool withprice = false);

        bool GetAttributeIsPrice(int attIdx);
    }

    /// <summary>
    /// An attribute table with the coding of each attribute and the interactions of a utility model.
    /// </summary>
    public interface IAttributeModel : IAttributeInfo
    {
        int InteractionCount { get; }

        /// <summary>
        /// Fills in the two attributes of an interaction.
        /// </summary>
        void GetInteraction(int idx, ref int attribute1, ref int attribute2);

        AttributeCodingMethod GetAttributeCodingMethod(int attIdx);

        VariableDataType GetAttributeVariableType(int attIdx);

        IEnumerable<string> GetAttributeLevelLabels(int attIdx);

        /// <summary>
        /// The number of utilities the attribute has in the model: one per level value for
        /// level-coded attributes, one for linear ones, none for calculated ones.
        /// </summary>
        int GetAttributeLinearLevelCount(int attIdx, bool withprice);

        /// <summary>
        /// The number of coded parameters: the attribute columns, then the interaction products,
        /// then the none parameter when includenone is set.
        /// </summary>
        int GetCodedParameterCount(VariableCodingMethod method, bool include_final_non_reference, bool includenone);
    }
}

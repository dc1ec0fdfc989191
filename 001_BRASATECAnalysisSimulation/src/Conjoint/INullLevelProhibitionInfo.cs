/*
 * Declares null-level prohibition settings: an enforce flag, integer minimum and maximum, and a
 * map from attribute to level kept in ascending attribute order.
 */
using System.Collections.Generic;



namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface INullLevelProhibitionInfo
    {
        bool Enforce { get; set; }

        int Minimum { get; set; }

        int Maximum { get; set; }

        SortedDictionary<int, int> NullLevelByAttribute { get; set; }
    }

}

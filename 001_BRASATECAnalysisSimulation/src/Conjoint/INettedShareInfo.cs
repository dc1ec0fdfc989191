/*
 * Maps a netted-share label to an int array, and resolves an option index back to its netted-share
 * label.
 */
using System.Collections.Generic;

using BRASATEC.Data.Conjoint;



namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface INettedShareInfo : IDictionary<string, int[]>
    {
        string GetNettedShareFromOptionIndex(int idx);
    }

}

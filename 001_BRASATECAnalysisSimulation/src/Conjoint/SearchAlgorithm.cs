/*
 * Lists search strategies. Description attributes supply display text for Exhaustive, Genetic and
 * Grid, while Sensitivity, Gradient and Stochastic carry none.
 */
using System.ComponentModel;



namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public enum SearchAlgorithm
    {
        Sensitivity,

        [Description("Search (Exhaustive)")]
        Exhaustive,

        Gradient,

        Stochastic,

        [Description("Search (Genetic)")]
        Genetic,

        [Description("Search (Grid)")]
        Grid


    }

}

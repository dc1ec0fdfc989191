/*
 * Lists utility runs by count and label, returns each run as an IUtilityDataProvider by index or
 * label, and keeps one selected run label.
 */
using System.Collections.Generic;



namespace BRASATEC.Analysis.Simulation.Conjoint
{

    public interface IUtilityRunManager
    {
        int RunCount { get; }

        IEnumerable<string> RunLabels { get; }



        string GetLabel(int idx);

        IUtilityDataProvider GetRun(int idx);

        IUtilityDataProvider GetRun(string label);



        string SelectedUtilityRun { get; set; }

    }

}

/*
 * Keeps holdout tasks in a list that can be seeded from another holdout collection; each task
 * holds concept labels, observed shares and none-option settings.
 */
using System.Collections.Generic;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class HoldoutTask
    {
        public bool Include { get; set; }
        public string Label { get; set; }
        public string[][] Concepts { get; set; }
        public double[] Shares { get; set; }
        public bool IncludeNone { get; set; }
        public double NoneShare { get; set; }
    }

    public class HoldoutTaskInfo:List<HoldoutTask>, IHoldoutTaskInfo
    {
        /// <summary>
        /// A null argument gives an empty list; otherwise the given tasks are appended in their
        /// order.
        /// </summary>
        public static HoldoutTaskInfo Create(IHoldoutTaskInfo holdoutinfo = null)
        {
            var result = new HoldoutTaskInfo();
            if (holdoutinfo != null)
                result.AddRange(holdoutinfo);
            return result;
        }
    }
}

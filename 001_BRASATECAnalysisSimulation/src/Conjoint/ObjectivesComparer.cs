using System;
using System.Collections.Generic;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    /// <summary>
    /// Compares, in hierarchical order, two double arrays.
    /// <example>
    ///   Cost-Choice = [0.1,20] and Cost-Share   = [0.1,0.2] where Cost and Choice are minimized
    ///   [0.1,20] will compare greater than [0.1,0.2] because 20 is greater than 0.2 when Choice is minimized
    ///   likewise, [0.1,0.2] will compare greater than [0.1,20] when Choice is to be maximized
    /// </example>
    /// </summary>
    internal class ObjectivesComparer : System.Collections.Generic.IComparer<double[]>
    {
        private ObjectiveFunction[] _objectives;
        private ObjectivesComparer() { }
        public ObjectivesComparer(IEnumerable<ObjectiveFunction> objectives)
        {
            _objectives = objectives.AsArray();
        }
        /// <summary>
        /// Objectives are compared in order and the first unequal one decides, so earlier
        /// objectives outrank later ones.
        /// </summary>
        public int Compare(double[] x, double[] y)
        {
            if (_objectives == null) throw new ArgumentNullException("objectives is null!");
            // Both arrays must hold exactly one value per objective.
            if (_objectives.Length != x.Length || _objectives.Length != y.Length) throw new Exception("objectives/value length mismatch");
            for (int i = 0; i < _objectives.Length; i++)
            {
                //Cost is always minimized because lower cost ==good
                if (_objectives[i] == ObjectiveFunction.Cost)
                {
                    // Cost is reversed, so the lower cost compares greater: with Cost first, [0.1,
                    // 5] ranks above [0.2, 1].
                    if (x[i] > y[i]) return -1;
                    if (x[i] < y[i]) return 1;
                    continue;
                }
                // Every objective other than Cost is maximised, so the larger value compares
                // greater.
                if (x[i] > y[i]) return 1;
                if (x[i] < y[i]) return -1;
            }
            //they are equal
            return 0;
        }

    }
}

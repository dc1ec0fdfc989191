using System;

namespace BRASATEC
{
    /// <summary>
    /// Standard normal draws from a uniform generator, so a seeded generator repeats them. Uses
    /// the Marsaglia polar method, which yields two draws per accepted point.
    /// </summary>
    public class ZigguratGaussianSampler : INormalDistributionSampler
    {
        private readonly IRandomNumberGenerator _generator;
        private double _spare;
        private bool _hasspare;

        public ZigguratGaussianSampler(IRandomNumberGenerator generator)
        {
            _generator = generator;
        }

        public double DrawNormal()
        {
            if (_hasspare)
            {
                _hasspare = false;
                return _spare;
            }
            double u, v, s;
            do
            {
                u = _generator.NextDouble(2.0) - 1.0;
                v = _generator.NextDouble(2.0) - 1.0;
                s = u * u + v * v;
            }
            while (s >= 1.0 || s == 0.0);
            double factor = Math.Sqrt(-2.0 * Math.Log(s) / s);
            _spare = v * factor;
            _hasspare = true;
            return u * factor;
        }
    }
}

/*
 * Holds the per-respondent share vectors of one bucket with their weights and derives weighted
 * mean shares, standard errors and netted shares from them. Callers build an instance with Create
 * or CreateAggregate, feed it with Add, may set multipliers with ApplyMultiplier, then read
 * Shares, StandardErrors or GetNetShareResult. Those results, and SumWeights and
 * EffectiveSampleSize, are worked out on first read and cached; Add and ApplyMultiplier do not
 * reset the caches, so all input must come first. The file also defines protobuf contracts for
 * per-respondent results, option/variable values and objective results.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class SimulationShareInfo
    {
        private int _optioncount;
        private INettedShareInfo _netshareinfo;
        private double[] _externaleffectsmultipliers;

        public int Count { get { return _individuals.Count(); } }
        /// <summary>
        /// True as soon as any respondent was added with a weight other than 1, the default in Add.
        /// </summary>
        public bool UsingRespondentWeights { get { return _individuals.Any(x => x.Weight != 1); } }

        public double SumWeights
        {
            get
            {
                // NaN marks the sum as not yet computed; weights are summed in ascending order so
                // the total does not depend on the order respondents were added, and the same
                // ordering is used for every sum below.
                if (double.IsNaN(_sumweights))
                {
                    _sumweights = _individuals.Select(x => x.Weight).OrderBy(x => x).Sum();
                }
                return _sumweights;
            }
        }

        public double EffectiveSampleSize
        {
            get
            {
                if (double.IsNaN(_effectivesamplesize))
                {
                    // An empty bucket gets 0 without calling the weight extension.
                    if (_individuals.Count() == 0)
                    {
                        _effectivesamplesize = 0;
                    }
                    else
                    {
                        _effectivesamplesize = _individuals.Select(x => x.Weight).EffectiveSampleSize();
                    }
                }
                return _effectivesamplesize;
            }
        }

        private double[] _calculatedshares;

        public double[] Shares
        {
            get
            {
                if (_calculatedshares == null)
                {
                    // If SumWeights is zero or negative the array stays all zeros and is cached as
                    // such.
                    _calculatedshares = new double[_optioncount];

                    if (SumWeights > 0)
                    {
                        for (var i = 0; i < _optioncount; i++)
                        {
                            // Weighted mean per option: weights 1 and 3 with shares 0.2 and 0.6
                            // give (0.2 + 1.8) / 4 = 0.5. Each respondent's Share array needs at
                            // least _optioncount entries.
                            _calculatedshares[i] = _individuals.Select(x => x.Share[i] * x.Weight).OrderBy(x => x).Sum() / SumWeights;
                        }

                        if (_externaleffectsmultipliers != null)
                        {
                            // Each mean is scaled by the multiplier of the same option and the
                            // vector goes through Normalize; the cached result is the adjusted
                            // one.
                            _calculatedshares = _calculatedshares.Select((s, a) => s * _externaleffectsmultipliers[a]).ToArray().Normalize();
                        }
                    }
                }
                return _calculatedshares;
            }
        }

        private double[] _calculatedstandarderrors;

        public double[] StandardErrors
        {
            get
            {
                if (_calculatedstandarderrors == null)
                {
                    // Nothing is cached on this path, so the fallback is rebuilt on every read;
                    // double.Epsilon keeps the error positive rather than zero.
                    if (!_computestandarderrors || _individuals.Count() <= 1)
                    {
                        return Enumerable.Repeat(double.Epsilon, _optioncount).ToArray();
                    }

                    var weightedsums = new double[_optioncount];
                    var weightedsquaresums = new double[_optioncount];
                    for (var i = 0; i < _optioncount; i++)
                    {
                        weightedsums[i] = _individuals.Select(x => x.Share[i] * x.Weight).OrderBy(x => x).Sum();
                        weightedsquaresums[i] = _individuals.Select(x => x.Share[i] * x.Share[i] * x.Weight).OrderBy(x => x).Sum();
                    }

                    var meanweight = _individuals.Select(x => x.Weight).OrderBy(x => x).Average();
                    var stds = new double[_optioncount];
                    for (var i = 0; i < _optioncount; i++)
                    {
                        // use central limit theorem
                        var swr = (weightedsums[i] * weightedsums[i]) / SumWeights;
                        // Weighted variance (Σw·x² − (Σw·x)²/W) / (W − mean weight). With weights
                        // 1 and shares 0.2 and 0.6: Σx = 0.8, Σx² = 0.4, 0.4 − 0.64 / 2 = 0.08, W
                        // − 1 = 1, so the variance is 0.08 and the deviation about 0.283.
                        stds[i] = (weightedsquaresums[i] - swr) / (SumWeights - meanweight);
                        if (stds[i] > 0)
                        {
                            stds[i] = Math.Sqrt(stds[i]);
                        }
                        else
                        {
                            // Zero or negative variance, such as identical shares for all
                            // respondents, is replaced by double.Epsilon instead of taking a
                            // square root.
                            stds[i] = double.Epsilon;
                        }
                    }
                    // Each deviation becomes a standard error by dividing by the square root of
                    // the effective sample size rather than the raw count.
                    _calculatedstandarderrors = stds.Select(s => s / Math.Sqrt(EffectiveSampleSize)).ToArray();

                    if (_externaleffectsmultipliers != null)
                    {
                        // The means are recomputed without multipliers because Shares holds only
                        // the adjusted values.
                        var unadjustedshares = new double[_optioncount];
                        for (var i = 0; i < _optioncount; i++)
                        {
                            unadjustedshares[i] = _individuals.Select(x => x.Share[i] * x.Weight).OrderBy(x => x).Sum() / SumWeights;
                        }
                        var shares = Shares;
                        for (var i = 0; i < _calculatedstandarderrors.Length; i++)
                        {
                            // Scales by the ratio of binomial deviations of adjusted share p and
                            // unadjusted share q: q = 0.5 and p = 0.4 give sqrt(0.24 / 0.25) ≈
                            // 0.98.
                            _calculatedstandarderrors[i] *= Math.Sqrt(shares[i] * (1 - shares[i]) / (unadjustedshares[i] * (1 - unadjustedshares[i])));
                        }
                    }
                }
                return _calculatedstandarderrors;
            }
        }

        private bool _computestandarderrors = true;

        public IEnumerable<string> NettedShareLabels { get; private set; }

        /// <summary>
        /// Netted labels come from the keys of netshares; with none given the labels are empty and
        /// no net lookup table is kept, so GetNetShareResult needs netted shares passed here.
        /// </summary>
        public static SimulationShareInfo Create(int optioncount, INettedShareInfo netshares, bool computestandarderrors = true)
        {
            var shareinfo = new SimulationShareInfo
            {
                _optioncount = optioncount,
                _computestandarderrors = computestandarderrors,
                _externaleffectsmultipliers = null
            };

            if (netshares != null && netshares.Count() > 0)
            {
                shareinfo._netshareinfo = netshares;
                shareinfo.NettedShareLabels = netshares.Keys;
            }
            else
            {
                shareinfo.NettedShareLabels = new string[0];
            }
            return shareinfo;
        }

        public static SimulationShareInfo CreateAggregate(double[] shares, INettedShareInfo netshares)
        {
            // A single record with weight 1 and standard errors turned off, so Shares returns the
            // given values (times any multipliers) and every error is double.Epsilon.
            var shareinfo = Create(shares.Length, netshares, false);
            shareinfo.Add(shares);
            return shareinfo;
        }

        public void Add(double[] shares, double weight = 1)
        {
            // The array is stored by reference, so later changes to it by the caller show up in
            // any result not yet cached.
            _individuals.Add((weight, shares));
        }

        public void ApplyMultiplier(double[] adjustments)
        {
            // Indexed by option, so it needs one entry per option; it only affects results not yet
            // cached.
            _externaleffectsmultipliers = adjustments;
        }

        private List<(double Weight, double[] Share)> _individuals = new List<(double, double[])>();
        private double _sumweights = double.NaN;
        private double _effectivesamplesize = double.NaN;

        public void GetNetShareResult(string variable, ref double share, ref double stderr)
        {
            // The net's option indices; its share is the sum of the adjusted Shares at those
            // indices.
            var options = _netshareinfo[variable];
            share = Shares.Where((x, i) => options.Contains(i)).Sum();

            if (_computestandarderrors && _individuals.Count() > 1)
            {
                var sum = new List<double>();
                var sumsq = new List<double>();
                for (var i = 0; i < _individuals.Count(); i++)
                {
                    var val = 0.0;
                    foreach (var o in options)
                    {
                        // Each respondent's unadjusted shares of the net's options are summed
                        // first, so the variance below is of the net total, not a sum of
                        // per-option variances.
                        val += _individuals[i].Share[o];
                    }
                    sum.Add(val * _individuals[i].Weight);
                    sumsq.Add(val * val * _individuals[i].Weight);
                }
                var s = sum.OrderBy(x => x).Sum();
                var sq = sumsq.OrderBy(x => x).Sum();
                var meanweight = _individuals.Select(x => x.Weight).OrderBy(x => x).Average();
                var std = (sq - (s * s) / SumWeights) / (SumWeights - meanweight);
                if (std > 0)
                {
                    std = Math.Sqrt(std);
                }
                else
                {
                    std = double.Epsilon;
                }
                // Same variance, Epsilon floor and effective-sample-size scaling as
                // StandardErrors, applied to the netted values; the multiplier correction compares
                // the adjusted net share with the unadjusted s / W.
                stderr = std / Math.Sqrt(EffectiveSampleSize);
                if (_externaleffectsmultipliers != null)
                {
                    var unadjusted = s / SumWeights;
                    stderr *= Math.Sqrt(share * (1 - share) / (unadjusted * (1 - unadjusted)));
                }
            }
            else
            {
                stderr = double.Epsilon;
            }
        }
    }

    /// <summary>
    /// Serialized with protobuf-net; the ProtoMember numbers are the wire tags, so changing them
    /// breaks reading data already written.
    /// </summary>
    [ProtoContract]
    class IndividualShareInfo
    {
        [ProtoMember(1)]
        public string ID { get; set; }

        [ProtoMember(2)]
        public bool[] SegmentMembership { get; set; }

        [ProtoMember(3)]
        public double[] Shares { get; set; }
    }

    [ProtoContract]
    public class OptionVariableValueTuple
    {
        [ProtoMember(1)]
        public int Option { get; set; }

        [ProtoMember(2)]
        public int Variable { get; set; }

        [ProtoMember(3)]
        public double Value { get; set; }

        /// <summary>
        /// The parameterless constructor lets the serializer create instances before filling the
        /// properties.
        /// </summary>
        public OptionVariableValueTuple()
        {
        }

        public OptionVariableValueTuple(int option, int variable, double value)
        {
            Option = option;
            Variable = variable;
            Value = value;
        }
    }

    public class OptionVariableValueTupleList : List<OptionVariableValueTuple>
    {
        public void AddOrReplace(int option, int variable, double value)
        {
            // Drops every entry for this option and variable, then appends, so the new value ends
            // up last and only one entry remains for the pair when entries go in through this
            // method.
            if (this.Any(x => x.Option == option && x.Variable == variable))
            {
                RemoveAll(x => x.Option == option && x.Variable == variable);
            }
            Add(new OptionVariableValueTuple(option, variable, value));
        }
    }

    [ProtoContract]
    public class ValueErrorPair
    {
        [ProtoMember(1)]
        public double Value { get; set; }

        [ProtoMember(2)]
        public double Error { get; set; }
    }

    [ProtoContract]
    public class ObjectivesResultItem : Dictionary<ObjectiveFunction, ValueErrorPair>
    {
        public void Add(ObjectiveFunction func, double value, double error)
        {
            // Uses the indexer, so a repeated objective replaces the earlier pair instead of
            // throwing as Dictionary.Add would.
            this[func] = new ValueErrorPair { Value = value, Error = error };
        }
    }
}

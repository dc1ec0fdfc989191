using System;
using System.Collections.Generic;
using System.Linq;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    /// <summary>
    /// Utility object that computes histograms over conjoint utilities for various grouped subsets of attributes,
    /// respondents, and segment.
    /// </summary>
    /// <remarks>
    /// <para>Histograms are returned grouped by segment label.  Within each segment, histograms are held per
    /// attribute level, per attribute as a whole, or for the None parameter, depending on the attribute coding and
    /// on whether attribute levels are aligned into one histogram.</para>
    /// <para>The object is Disposable where the segment membership data mapped to disk is released when the object
    /// is disposed.</para>
    /// </remarks>
    public class UtilityHistogramInfo : IDisposable
    {
        IAttributeModel _model;
        bool _hasnone;

        string[] _segmentlabels;
        IIndividualUtilities _utilities;
        MemoryMappedMatrix<byte> _include;
        double[] _weights;

        /// <summary>
        /// Instances come only from Create, which fills every field.
        /// </summary>
        UtilityHistogramInfo() { }
        /// <summary>
        /// The finalizer calls Dispose, so the mapped membership matrix is released even if the
        /// caller never disposes the object.
        /// </summary>
        ~UtilityHistogramInfo() { Dispose(); }

        /// <summary>
        /// Pack utility data for histograming.
        /// </summary>
        /// <param name="utilities">The utility record set</param>
        /// <param name="parentattinfo">The attribute table of the "parent study".  May be null, in which case the
        /// attribute model of the utilities is used as is</param>
        /// <param name="segments">The segmentation information</param>
        /// <param name="weighting">The respondent weighting information</param>
        /// <returns>A utility histogram info set</returns>
        public static UtilityHistogramInfo Create(IIndividualUtilities utilities,
            IAttributeInfo parentattinfo = null, ISegmentationProvider segments = null, IRespondentWeightingProvider weighting = null)
        {
            segments = segments ?? new DefaultSegmentProvider();
            weighting = weighting ?? new DefaultRespondentWeightingProvider();

            UtilityHistogramInfo ret = new UtilityHistogramInfo();
            // With a parent attribute table the merged model decides the attribute order and
            // coding that the histogram loops walk, so it must agree with how the utilities are
            // laid out.
            if (parentattinfo == null)
                ret._model = utilities.GetAttributeModel();
            else
                ret._model = parentattinfo.MergeModels(utilities.GetAttributeModel());
            ret._hasnone = utilities.ContainsNoneParameter;

            ret._segmentlabels = segments.SegmentLabels.ToArray();

            ret._utilities = utilities;
            // One row per segment label and one column per respondent; a cell is 1 if the
            // respondent belongs to that segment and 0 if not.
            ret._include = MemoryMappedMatrix<byte>.Create(ret._segmentlabels.Length, utilities.RespondentCount);
            ret._weights = new double[utilities.RespondentCount];
            for (int i = 0; i < utilities.RespondentCount; i++)
            {
                UtilityRecord rec = utilities.GetRespondent(i);
                var resultsegments = segments.GetRespSegments(rec.ID);
                // Membership flags are taken by position, so GetRespSegments must list them in the
                // same order as SegmentLabels. A longer array would write past the matrix rows.
                for (int j = 0; j < resultsegments.Length; j++)
                    ret._include[j, i] = resultsegments[j] ? (byte)1 : (byte)0;
                double weight = 1.0;
                // special weighting for utility runs
                if (weighting is UtilityRunRespondentWeighting)
                    weight = rec.Weight;
                else
                    weighting.GetWeight(rec.ID, ref weight);
                // A negative weight stops creation of the whole object rather than being clamped;
                // zero is allowed and gives that respondent no effect on the bin counts. The
                // membership matrix is released at once, since the caller never gets the object.
                if (weight < 0)
                {
                    ret.Dispose();
                    throw new Exception(string.Format("Respondent '{0}' has a weight less than zero ({1}).  Negative weights are not allowed.", rec.ID, weight));
                }
                ret._weights[i] = weight;
            }

            return ret;
        }

        /// <summary>
        /// Compute the histogram cells according to the rescaling provided using automatic bin creation for
        /// similar width bins with reasonable limits
        /// </summary>
        /// <param name="alignattributes">True means all attributes are compared together and histogram bins for each
        /// are created together to align them.  False means histogram bins for each attribute are created separately
        /// so each attribute has an automatic range.</param>
        /// <param name="rescalemethod">The rescaling method</param>
        /// <returns>A dictionary of segments by histogram sets</returns>
        public Dictionary<string, SegmentHistogramSet> CreateAutomatic(bool alignattributes,
            UtilityConversionType rescalemethod = UtilityConversionType.Zero)
        {
            // Dispatch
            if (alignattributes)
                return CreateAligned(rescalemethod, Histogram.BinCreationMethod.Automatic);
            else
                return CreateBasic(rescalemethod, Histogram.BinCreationMethod.Automatic);
        }

        /// <summary>
        /// Compute the histogram cells with a specific bin width
        /// </summary>
        /// <param name="alignattributes">True means all attributes are compared together and histogram bins for each
        /// are created together to align them.  False means histogram bins for each attribute are created separately
        /// so each attribute has an automatic range.</param>
        /// <param name="binwidth">Specific bin width</param>
        /// <param name="rescalemethod">The rescaling method</param>
        /// <returns>A dictionary of segments by histogram sets</returns>
        public Dictionary<string, SegmentHistogramSet> CreateFixedWidth(bool alignattributes, double binwidth,
            UtilityConversionType rescalemethod = UtilityConversionType.Zero)
        {
            // Dispatch
            if (alignattributes)
                return CreateAligned(rescalemethod, Histogram.BinCreationMethod.FixedWidth, binwidth);
            else
                return CreateBasic(rescalemethod, Histogram.BinCreationMethod.FixedWidth, binwidth);
        }

        /// <summary>
        /// Compute the histogram cells with a specific bin count
        /// </summary>
        /// <param name="alignattributes">True means all attributes are compared together and histogram bins for each
        /// are created together to align them.  False means histogram bins for each attribute are created separately
        /// so each attribute has an automatic range.</param>
        /// <param name="bincount">Specific bin count</param>
        /// <param name="rescalemethod">The rescaling method</param>
        /// <returns>A dictionary of segments by histogram sets</returns>
        public Dictionary<string, SegmentHistogramSet> CreateFixedCount(bool alignattributes, int bincount,
            UtilityConversionType rescalemethod = UtilityConversionType.Zero)
        {
            // Dispatch
            if (alignattributes)
                return CreateAligned(rescalemethod, Histogram.BinCreationMethod.FixedCount, null, bincount);
            else
                return CreateBasic(rescalemethod, Histogram.BinCreationMethod.FixedCount, null, bincount);
        }

        /// <summary>
        /// The actual creation implementation where each attribute's histogram bin cells are created separately
        /// </summary>
        /// <param name="rescalemethod">Utility Rescaling method</param>
        /// <param name="binmethod">Bin creation method</param>
        /// <param name="binwidth">Optional bin width (null for automatic and fixedcount)</param>
        /// <param name="bincount">Optional bin count (null for automatic or fixedwidth)</param>
        /// <returns>A dictionary of segments by histogram sets</returns>
        Dictionary<string, SegmentHistogramSet> CreateBasic(UtilityConversionType rescalemethod,
            Histogram.BinCreationMethod binmethod, double? binwidth = null, int? bincount = null)
        {
            var ret = new Dictionary<string, SegmentHistogramSet>();
            foreach (var segmentlabel in _segmentlabels)
                ret[segmentlabel] = new SegmentHistogramSet() { Segment = segmentlabel };

            // Rows are utilities and columns are respondents, so GetRow returns one utility across
            // all respondents, which is the sequence each histogram is built from.
            using (var rescaled = MemoryMappedMatrix<double>.Create(_utilities.UtilityCount, _utilities.RespondentCount))
            {
                // Do the recale to minimize the invocations and memory impact
                for (int i = 0; i < _utilities.RespondentCount; i++)
                {
                    UtilityRecord rec = _utilities.GetRespondent(i);
                    // Rescale's result is read with the same index as rescaled rows, so it is
                    // expected to hold UtilityCount values in the order the attribute loop
                    // consumes them.
                    double[] rescaledutilities = UtilityConvert.Rescale(rescalemethod, _model, _hasnone, rec.Utilities);
                    for (int j = 0; j < _utilities.UtilityCount; j++)
                        rescaled[j, i] = rescaledutilities[j];
                }

                // Now, create the histograms
                int subidx = 0;
                // subidx walks the rescaled rows in step with the attributes: one row per level
                // for Effects and Dummy coding, one row for Band, Percent and LinearTerm, and none
                // for any other coding. If a coding used rows but were skipped here, every later
                // attribute and the None row would read the wrong utilities.
                for (int i = 0; i < _model.AttributeCount; i++)
                {
                    switch (_model.GetAttributeCodingMethod(i))
                    {
                        case AttributeCodingMethod.Effects:
                        case AttributeCodingMethod.Dummy:
                            // Bin each individual level
                            for (int j = 0; j < _model.GetAttributeLevelCount(i); j++)
                            {
                                string levelname = _model.GetAttributeLevelLabel(i, j);
                                var rsrow = rescaled.GetRow(subidx);
                                Histogram.Bin[] bins = null;
                                switch (binmethod)
                                {
                                    case Histogram.BinCreationMethod.Automatic:
                                        // Create the bins
                                        bins = Histogram.ComputeBins(rsrow.Count(), rsrow.Min(), rsrow.Max());
                                        break;
                                    case Histogram.BinCreationMethod.FixedWidth:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedWidthBins(rsrow.Min(), rsrow.Max(), binwidth.Value);
                                        break;
                                    case Histogram.BinCreationMethod.FixedCount:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedCountBins(rsrow.Min(), rsrow.Max(), bincount.Value);
                                        break;
                                }
                                for (int z = 0; z < _segmentlabels.Length; z++)
                                {
                                    // Create the base
                                    Histogram hist = Histogram.Create(bins, bins.Select(b => string.Format("{0:F2} to {1:F2}", b.Min, b.Max)), levelname);

                                    // Use the segment record to determine whether to include the values
                                    bool[] includes = _include.GetRow(z).Select(b => b == 1).ToArray();
                                    // Add all the included values
                                    hist.AddValuesToSeries(levelname, rsrow.Where((v, ix) => includes[ix]), _weights.Where((v, ix) => includes[ix]));

                                    // Each segment's set gets histograms in the same attribute
                                    // order, with Level set to the level index for per-level
                                    // histograms.
                                    ret[_segmentlabels[z]].Add(new AttributeHistogram()
                                    {
                                        Attribute = i,
                                        Level = j,
                                        Histogram = hist
                                    });
                                }
                                subidx++;
                            }
                            // continue moves to the next attribute; the break statements above
                            // only leave the inner bin switch.
                            continue;
                        case AttributeCodingMethod.Band:
                        case AttributeCodingMethod.Percent:
                        case AttributeCodingMethod.LinearTerm:
                            {
                                // Bin the whole attribute
                                string attname = _model.GetAttributeLabel(i);
                                var rsrow = rescaled.GetRow(subidx);
                                Histogram.Bin[] bins = null;
                                switch (binmethod)
                                {
                                    case Histogram.BinCreationMethod.Automatic:
                                        // Create the bins
                                        bins = Histogram.ComputeBins(rsrow.Count(), rsrow.Min(), rsrow.Max());
                                        break;
                                    case Histogram.BinCreationMethod.FixedWidth:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedWidthBins(rsrow.Min(), rsrow.Max(), binwidth.Value);
                                        break;
                                    case Histogram.BinCreationMethod.FixedCount:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedCountBins(rsrow.Min(), rsrow.Max(), bincount.Value);
                                        break;
                                }
                                for (int z = 0; z < _segmentlabels.Length; z++)
                                {
                                    // Create the base
                                    Histogram hist = Histogram.Create(bins, bins.Select(b => string.Format("{0:F2} to {1:F2}", b.Min, b.Max)), attname);

                                    // Use the segment record to determine whether to include the values
                                    bool[] includes = _include.GetRow(z).Select(b => b == 1).ToArray();
                                    // Add all the included values
                                    hist.AddValuesToSeries(attname, rsrow.Where((v, ix) => includes[ix]), _weights.Where((v, ix) => includes[ix]));

                                    ret[_segmentlabels[z]].Add(new AttributeHistogram()
                                    {
                                        Attribute = i,
                                        Level = -1,
                                        Histogram = hist
                                    });
                                }
                                subidx++;
                            }
                            continue;
                        default:
                            // None of the rest graph
                            continue;
                    }
                }
                // The None parameter, when present, takes the row after all attribute rows, so
                // this must run after the attribute loop has advanced subidx past them.
                if (_hasnone)
                {
                    // For None, bin just one value
                    var rsrow = rescaled.GetRow(subidx);
                    Histogram.Bin[] bins = null;
                    switch (binmethod)
                    {
                        case Histogram.BinCreationMethod.Automatic:
                            // Create the bins
                            bins = Histogram.ComputeBins(rsrow.Count(), rsrow.Min(), rsrow.Max());
                            break;
                        case Histogram.BinCreationMethod.FixedWidth:
                            // Create the bins
                            bins = Histogram.ComputeFixedWidthBins(rsrow.Min(), rsrow.Max(), binwidth.Value);
                            break;
                        case Histogram.BinCreationMethod.FixedCount:
                            // Create the bins
                            bins = Histogram.ComputeFixedCountBins(rsrow.Min(), rsrow.Max(), bincount.Value);
                            break;
                    }
                    for (int z = 0; z < _segmentlabels.Length; z++)
                    {
                        // Create the base
                        Histogram hist = Histogram.Create(bins, bins.Select(b => string.Format("{0:F2} to {1:F2}", b.Min, b.Max)), "None");

                        // Use the segment record to determine whether to include the values
                        bool[] includes = _include.GetRow(z).Select(b => b == 1).ToArray();
                        // Add all the included values
                        hist.AddValuesToSeries("None", rsrow.Where((v, ix) => includes[ix]), _weights.Where((v, ix) => includes[ix]));

                        ret[_segmentlabels[z]].Add(new AttributeHistogram()
                        {
                            Attribute = -1,
                            Level = -1,
                            Histogram = hist
                        });
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The actual creation implementation where each attribute's histogram bin cells are created together
        /// </summary>
        /// <param name="rescalemethod">Utility Rescaling method</param>
        /// <param name="binmethod">Bin creation method</param>
        /// <param name="binwidth">Optional bin width (null for automatic and fixedcount)</param>
        /// <param name="bincount">Optional bin count (null for automatic or fixedwidth)</param>
        /// <returns>A dictionary of segments by histogram sets</returns>
        Dictionary<string, SegmentHistogramSet> CreateAligned(UtilityConversionType rescalemethod,
            Histogram.BinCreationMethod binmethod, double? binwidth = null, int? bincount = null)
        {
            var ret = new Dictionary<string, SegmentHistogramSet>();
            foreach (var segmentlabel in _segmentlabels)
                ret[segmentlabel] = new SegmentHistogramSet() { Segment = segmentlabel };

            using (var rescaled = MemoryMappedMatrix<double>.Create(_utilities.UtilityCount, _utilities.RespondentCount))
            {
                // Do the recale to minimize the invocations and memory impact
                for (int i = 0; i < _utilities.RespondentCount; i++)
                {
                    UtilityRecord rec = _utilities.GetRespondent(i);
                    double[] rescaledutilities = UtilityConvert.Rescale(rescalemethod, _model, _hasnone, rec.Utilities);
                    for (int j = 0; j < _utilities.UtilityCount; j++)
                        rescaled[j, i] = rescaledutilities[j];
                }

                // Now, create the histograms
                int subidx = 0;
                for (int i = 0; i < _model.AttributeCount; i++)
                {
                    switch (_model.GetAttributeCodingMethod(i))
                    {
                        case AttributeCodingMethod.Effects:
                        case AttributeCodingMethod.Dummy:
                            {
                                // Individual levels in one attribute get compared together
                                int levcnt = _model.GetAttributeLevelCount(i);
                                double[][] values = new double[levcnt][];
                                // Starting from int.MaxValue and int.MinValue lets the first
                                // level's Min and Max replace them; utilities beyond the int range
                                // would not, so the shared range assumes rescaled values fit
                                // inside the int limits.
                                double mn = int.MaxValue, mx = int.MinValue;
                                // Each level takes its own row of the rescaled matrix, so subidx
                                // advances once per level here exactly as in the per-level branch
                                // of CreateBasic; the row order must match the order of Rescale's
                                // output.
                                for (int j = 0; j < levcnt; j++)
                                {
                                    values[j] = rescaled.GetRow(subidx);
                                    mn = Math.Min(mn, values[j].Min());
                                    mx = Math.Max(mx, values[j].Max());
                                    subidx++;
                                }
                                Histogram.Bin[] bins = null;
                                switch (binmethod)
                                {
                                    case Histogram.BinCreationMethod.Automatic:
                                        // Create the bins
                                        bins = Histogram.ComputeBins(values[0].Count(), mn, mx);
                                        break;
                                    case Histogram.BinCreationMethod.FixedWidth:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedWidthBins(mn, mx, binwidth.Value);
                                        break;
                                    case Histogram.BinCreationMethod.FixedCount:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedCountBins(mn, mx, bincount.Value);
                                        break;
                                }
                                for (int z = 0; z < _segmentlabels.Length; z++)
                                {
                                    // Create the base
                                    Histogram hist = Histogram.Create(bins, bins.Select(b => string.Format("{0:F2} to {1:F2}", b.Min, b.Max)), _model.GetAttributeLevelLabels(i).ToArray());

                                    // Use the segment record to determine whether to include the values
                                    bool[] includes = _include.GetRow(z).Select(b => b == 1).ToArray();
                                    // Add all the included values
                                    for (int j = 0; j < levcnt; j++)
                                        hist.AddValuesToSeries(_model.GetAttributeLevelLabel(i, j), values[j].Where((v, ix) => includes[ix]), _weights.Where((v, ix) => includes[ix]));

                                    ret[_segmentlabels[z]].Add(new AttributeHistogram()
                                    {
                                        Attribute = i,
                                        Level = -1,
                                        Histogram = hist
                                    });
                                }
                            }
                            continue;
                        case AttributeCodingMethod.Band:
                        case AttributeCodingMethod.Percent:
                        case AttributeCodingMethod.LinearTerm:
                            {
                                // Bin the whole attribute
                                string attname = _model.GetAttributeLabel(i);
                                var rsrow = rescaled.GetRow(subidx);
                                Histogram.Bin[] bins = null;
                                switch (binmethod)
                                {
                                    case Histogram.BinCreationMethod.Automatic:
                                        // Create the bins
                                        bins = Histogram.ComputeBins(rsrow.Count(), rsrow.Min(), rsrow.Max());
                                        break;
                                    case Histogram.BinCreationMethod.FixedWidth:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedWidthBins(rsrow.Min(), rsrow.Max(), binwidth.Value);
                                        break;
                                    case Histogram.BinCreationMethod.FixedCount:
                                        // Create the bins
                                        bins = Histogram.ComputeFixedCountBins(rsrow.Min(), rsrow.Max(), bincount.Value);
                                        break;
                                }
                                for (int z = 0; z < _segmentlabels.Length; z++)
                                {
                                    // Create the base
                                    Histogram hist = Histogram.Create(bins, bins.Select(b => string.Format("{0:F2} to {1:F2}", b.Min, b.Max)), attname);

                                    // Use the segment record to determine whether to include the values
                                    bool[] includes = _include.GetRow(z).Select(b => b == 1).ToArray();
                                    // Add all the included values
                                    hist.AddValuesToSeries(attname, rsrow.Where((v, ix) => includes[ix]), _weights.Where((v, ix) => includes[ix]));

                                    ret[_segmentlabels[z]].Add(new AttributeHistogram()
                                    {
                                        Attribute = i,
                                        Level = -1,
                                        Histogram = hist
                                    });
                                }
                                subidx++;
                            }
                            continue;
                        default:
                            // None of the rest graph
                            continue;
                    }
                }
                if (_hasnone)
                {
                    // For None, bin just one value
                    var rsrow = rescaled.GetRow(subidx);
                    Histogram.Bin[] bins = null;
                    switch (binmethod)
                    {
                        case Histogram.BinCreationMethod.Automatic:
                            // Create the bins
                            bins = Histogram.ComputeBins(rsrow.Count(), rsrow.Min(), rsrow.Max());
                            break;
                        case Histogram.BinCreationMethod.FixedWidth:
                            // Create the bins
                            bins = Histogram.ComputeFixedWidthBins(rsrow.Min(), rsrow.Max(), binwidth.Value);
                            break;
                        case Histogram.BinCreationMethod.FixedCount:
                            // Create the bins
                            bins = Histogram.ComputeFixedCountBins(rsrow.Min(), rsrow.Max(), bincount.Value);
                            break;
                    }
                    for (int z = 0; z < _segmentlabels.Length; z++)
                    {
                        // Create the base
                        Histogram hist = Histogram.Create(bins, bins.Select(b => string.Format("{0:F2} to {1:F2}", b.Min, b.Max)), "None");

                        // Use the segment record to determine whether to include the values
                        bool[] includes = _include.GetRow(z).Select(b => b == 1).ToArray();
                        // Add all the included values
                        hist.AddValuesToSeries("None", rsrow.Where((v, ix) => includes[ix]), _weights.Where((v, ix) => includes[ix]));

                        ret[_segmentlabels[z]].Add(new AttributeHistogram()
                        {
                            Attribute = -1,
                            Level = -1,
                            Histogram = hist
                        });
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Calling this more than once does nothing after the first call, because _include is set
        /// to null. The Create methods need _include, so they cannot be used after disposal.
        /// </summary>
        public void Dispose()
        {
            if (_include != null)
            {
                _include.Dispose();
                _include = null;
            }
        }

        /// <summary>
        /// A histogram for an attribute or attribute level.
        /// </summary>
        public class AttributeHistogram
        {
            /// <summary>
            /// Attribute index for access from Utility Histogram info object, or -1 for the None parameter
            /// </summary>
            public int Attribute { get; set; }

            /// <summary>
            /// Level index for access from Utility Histogram info object, or -1 for the whole attribute
            /// </summary>
            public int Level { get; set; }

            /// <summary>
            /// The histogram
            /// </summary>
            public Histogram Histogram { get; set; }
        }

        /// <summary>
        /// A grouping of histograms broken out by attribute (including attribute levels if required) all for one
        /// segment.
        /// </summary>
        public class SegmentHistogramSet
        {
            List<AttributeHistogram> _histograms = new List<AttributeHistogram>();

            /// <summary>
            /// Get or set the segment label
            /// </summary>
            public string Segment { get; set; }

            /// <summary>
            /// Get the histograms for the segment
            /// </summary>
            public IEnumerable<AttributeHistogram> AttributeHistograms { get { return _histograms; } }

            /// <summary>
            /// Add a histogram
            /// </summary>
            /// <param name="set">Pack up an attribute histogram pair</param>
            public void Add(AttributeHistogram set) { _histograms.Add(set); }
        }
    }
}

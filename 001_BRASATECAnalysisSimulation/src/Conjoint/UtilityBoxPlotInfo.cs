/*
 * Builds box-plot summaries of respondents' rescaled utilities, keyed by segment label, attribute
 * label and level label. Create first rescales each respondent's utilities and records segment
 * membership into two memory-mapped matrices. It then walks the attribute model in order,
 * consuming one utility row per level for level-by-level codings or one row per attribute for the
 * level-coded kinds. A final row is read for the none parameter when present.
 */
using System;
using System.Linq;
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Data.Conjoint;
using BRASATEC.Data.Conjoint.Design;

namespace BRASATEC.Analysis.Simulation.Conjoint {
	public class UtilityBoxPlotInfo {
		/// <summary>
		/// Private, so the class is only used through the static Create.
		/// </summary>
		private UtilityBoxPlotInfo() {
		}

		public static MultikeyDictionary<string, BoxPlotInfo> Create(IIndividualUtilities utilities, UtilityConversionType rescalemethod, IAttributeInfo parentattinfo = null, ISegmentationProvider segments = null) {
			// A null segmentation falls back to a default provider, so the segment loops below
			// always have a provider to read from.
			segments = segments ?? new DefaultSegmentProvider();
			IAttributeModel attmodel = null;
			if (parentattinfo == null) {
				attmodel = utilities.GetAttributeModel();
			} else {
				attmodel = parentattinfo.MergeModels(utilities.GetAttributeModel());
			}
			bool noneParm = utilities.ContainsNoneParameter;
			var segmentlabels = segments.SegmentLabels.ToArray();

			MultikeyDictionary<string, BoxPlotInfo> result = new MultikeyDictionary<string, BoxPlotInfo>(3);

			// Rows are utilities or segments and columns are respondents, so GetRow returns one
			// utility or one segment indicator across all respondents.
			using (var utilitytable = MemoryMappedMatrix<double>.Create(utilities.UtilityCount, utilities.RespondentCount))
			using (var segmentindicator = MemoryMappedMatrix<byte>.Create(segments.SegmentLabels.Count(), utilities.RespondentCount)) {
				for (int i = 0; i < utilities.RespondentCount; i++) {
					UtilityRecord respRecord = utilities.GetRespondent(i);
					double[] respData = UtilityConvert.Rescale(rescalemethod, attmodel, noneParm, respRecord.Utilities);

					for (int uIndex = 0; uIndex < utilities.UtilityCount; uIndex++) {
						utilitytable[uIndex, i] = respData[uIndex];
					}

					var membership = segments.GetRespSegments(respRecord.ID);

					for (int j = 0; j < membership.Length; j++) {
						segmentindicator[j, i] = (byte)(membership[j] ? 1 : 0);
					}
				}

				// Running cursor into the utility rows; it must advance in exactly the order the
				// attribute model lists attributes and levels.
				int utilityIndex = 0;

				for (int attIndex = 0; attIndex < attmodel.AttributeCount; attIndex++) {
					string attlabel = attmodel.GetAttributeLabel(attIndex);
					AttributeCodingMethod codingmethod = attmodel.GetAttributeCodingMethod(attIndex);

					switch (codingmethod) {
						case AttributeCodingMethod.Single:
						case AttributeCodingMethod.FullProfile:
							// An attribute with 3 levels at cursor 5 reads rows 5, 6 and 7 and
							// leaves the cursor at 8.
							for (int levIndex = 0; levIndex < attmodel.GetAttributeLevelCount(attIndex); levIndex++) {
								string levellabel = attmodel.GetAttributeLevelLabel(attIndex, levIndex);
								double[] utilityvalues = utilitytable.GetRow(utilityIndex);

								for (int segmentIndex = 0; segmentIndex < segmentlabels.Length; segmentIndex++) {
									bool[] includes = segmentindicator.GetRow(segmentIndex).Select(b => b == 1).ToArray();

									// Where keeps only values whose respondent column has
									// indicator 1 for this segment.
									result[segmentlabels[segmentIndex], attlabel, levellabel] = BoxPlotInfo.Create(utilityvalues.Where((v, i) => includes[i]));
								}
								utilityIndex++;
							}
							break;
						// These codings yield a single utility row per attribute, stored under an
						// empty level label.
						case AttributeCodingMethod.LevelsNominal:
						case AttributeCodingMethod.LevelsLessThanZero:
						case AttributeCodingMethod.LevelsLessThanExpZero:
							{
								double[] utilityvalues = utilitytable.GetRow(utilityIndex);

								for (int segmentIndex = 0; segmentIndex < segmentlabels.Length; segmentIndex++) {
									bool[] includes = segmentindicator.GetRow(segmentIndex).Select(b => b == 1).ToArray();

									result[segmentlabels[segmentIndex], attlabel, string.Empty] = BoxPlotInfo.Create(utilityvalues.Where((v, i) => includes[i]));
								}
								utilityIndex++;
								break;

							}
						default:
							// Continuing skips the attribute without advancing the cursor, so
							// other codings consume no utility row.
							continue;
					}
				}

				// The none parameter occupies the row after all attribute rows and is keyed with
				// empty attribute and level labels.
				if (noneParm) {
					// None-Parameter hat einen einzelnen Wert
					double[] utilityvalues = utilitytable.GetRow(utilityIndex);

					for (int segmentIndex = 0; segmentIndex < segmentlabels.Length; segmentIndex++) {
						bool[] includes = segmentindicator.GetRow(segmentIndex).Select(b => b == 1).ToArray();

						result[segmentlabels[segmentIndex], string.Empty, string.Empty] = BoxPlotInfo.Create(utilityvalues.Where((v, i) => includes[i]));
					}
				}
			}

			return result;
		}
	}
}

/*
 * Holds the data that defines a conjoint scenario and its design constraints, in forms that XML
 * serialization can read and write. A ConjointScenario owns its options and a
 * ConjointScenarioSettings object, and can copy itself by writing itself out and reading the
 * result back. AlternativeSpecificRule and NullLevelProhibitionInfo write their integer maps as
 * KeyValuePair elements by hand, since their map types are not written by the plain serializer.
 * ProhibitedCombination compares concepts by content in any order. DesignConstraintInfo gathers
 * the three kinds of constraint behind one interface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

using BRASATEC.Data;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    //Used with CSV serializer in CPEngine
    public class ScenarioOption
    {
        public string Label {get; set;}

        /// <summary>
        /// Writes each variable as its own repeated Variable element, with no wrapping array
        /// element.
        /// </summary>
        [XmlElement("Variable")]
        public string[] Variables {get; set;}
        
        /// <summary>
        /// Reads or writes one variable slot; an index outside Variables throws, and the setter
        /// stores value.Copy() rather than the argument.
        /// </summary>
        public string this[int idx]
        {
            get { return this.Variables[idx]; }
            set { this.Variables[idx] = value.Copy(); }
        }

        /// <summary>
        /// Every slot starts as String.Empty rather than null; Label is left null.
        /// </summary>
        public static ScenarioOption Create(int iNumVariables)
        {
            ScenarioOption option = new ScenarioOption{Variables = new string[iNumVariables]};
            for (int i = 0; i < iNumVariables; ++i)
            {
                option.Variables[i] = String.Empty;
            }
            return option;
        }

        public ScenarioOption Clone()
        {
            return new ScenarioOption
            {
                Label = this.Label.Copy(),
                Variables = this.Variables.Copy()
            };
        }
    }

    /// <summary>
    /// Options for running a simulation, plus the variables used to weight, segment and net the
    /// results.
    /// </summary>
    public class ConjointScenarioSettings
    {
        public SimulationMethod SimulationMethod { get; set; }
        public bool SaveIndividualResults { get; set; }

        public RandomizedFirstChoiceMethod.RFCSettings RFCSettings { get; set; }
        public ShareOfPreferenceMethod.SoPSettings SoPSettings { get; set; }
        public ExternalEffectsSettings ExternalEffectsSettings { get; set; }
        public double Exponent { get; set; }

        public SearchEngineSettings SearchSettings { get; set; }

        /// ----------------------
        /// SETTINGS 
        /// ----------------------
        public string WeightingVariable { get; set; }
        /// <summary>
        /// Each key maps to an array of strings.
        /// </summary>
        public SerializableDictionary<string, string[]> SegmentationVariables { get; set; }
        public SerializableDictionary<string, string[]> NettedShareVariables { get; set; }

        public ObjectiveFunction[] ReportObjectives { get; set; }

        /// <summary>
        /// Defaults: randomized first choice, exponent 1.0, no weighting variable, empty
        /// segmentation and netting maps, and share as the only reported objective.
        /// </summary>
        public ConjointScenarioSettings()
        {
            this.SimulationMethod = SimulationMethod.RandomizedFirstChoice;
            this.RFCSettings = new RandomizedFirstChoiceMethod.RFCSettings();
            this.SoPSettings = new ShareOfPreferenceMethod.SoPSettings();
            this.ExternalEffectsSettings = new ExternalEffectsSettings();
            this.Exponent = 1.0;

            this.SearchSettings = new SearchEngineSettings();

            this.WeightingVariable = string.Empty;
            this.SegmentationVariables = new SerializableDictionary<string, string[]>();
            this.NettedShareVariables = new SerializableDictionary<string, string[]>();
            this.ReportObjectives = new[] { ObjectiveFunction.Share };
        }

        /// <summary>
        /// Value fields are assigned directly; the nested settings objects are cloned and the
        /// strings, maps and arrays go through Copy.
        /// </summary>
        public ConjointScenarioSettings Clone()
        {
            return new ConjointScenarioSettings
            {
                SimulationMethod = this.SimulationMethod,
                SaveIndividualResults = this.SaveIndividualResults,
                RFCSettings = this.RFCSettings.Clone(),
                SoPSettings = this.SoPSettings.Clone(),
                ExternalEffectsSettings = this.ExternalEffectsSettings.Clone(),
                Exponent = this.Exponent,
                SearchSettings = this.SearchSettings.Clone(),
                WeightingVariable = this.WeightingVariable.Copy(),
                SegmentationVariables = this.SegmentationVariables.Copy(),
                NettedShareVariables = this.NettedShareVariables.Copy(),
                ReportObjectives = this.ReportObjectives.Copy()
            };
        }
    }

    /// <summary>
    /// POCO class of all the data needed to define a Conjoint Scenario:
    /// - Scenario Options
    /// - IncludeNoneOption flag
    /// - ConjointScenarioSettings object
    /// </summary>
    public class ConjointScenario : IConjointScenario
    {
        /// <summary>
        /// Backing store for Options; the property never exposes it directly.
        /// </summary>
        private List<ScenarioOption> _options = new List<ScenarioOption>();

        public ConjointScenario()
        {
            // Each new scenario gets its own GUID string as ID.
            this.ID = Guid.NewGuid().ToString();
            this.Settings = new ConjointScenarioSettings();
            this.IncludeNoneOption = true;
        }

        public ConjointScenario Clone()
        {
            // The copy is made by writing this scenario to an XML string and reading it back, so
            // it holds what XML serialization writes: the public read-write properties.
            ConjointScenario clone = XmlSerializer<ConjointScenario>.ReadFromString(XmlSerializer<ConjointScenario>.WriteToString(this, ""), "");
            // A fresh ID keeps the copy distinct from its source.
            clone.ID = Guid.NewGuid().ToString();
            return clone;
        }

        public string ID { get; set; }
        public string Label { get; set; }
        public ScenarioOption[] Options
        {
            // Each get returns a new array, so replacing an element of it does not change the
            // scenario; assign Options to change the list.
            get { return _options.ToArray(); }
            set
            {
                this._options.Clear();
                // Assigning null leaves the scenario with no options.
                if (value != null)
                {
                    this._options.AddRange(value);
                }
            }
        }
        public bool IncludeNoneOption { get; set; }
        public ConjointScenarioSettings Settings { get; set; }

        /// <summary>
        /// Adds the scenario's randomized first choice attribute error (a Gumbel draw times the
        /// multiplier, 1 when auto-calibrated), divided by uncertaintyadjustment, to each search utility.
        /// </summary>
        internal static void ProcessScenarioUncertainties(ConjointScenarioSettings settings, Simulator simulator, Random rand, double uncertaintyadjustment)
        {
            // Example: with auto-calibration on and uncertaintyadjustment 2, the multiplier is
            // 0.5; with auto-calibration off, an error multiplier of 3 and an adjustment of 1, it
            // is 3.
            double multiplier = (settings.RFCSettings.AutoCalibrateAttributeError ? 1 : settings.RFCSettings.AttributeErrorMultiplier) / uncertaintyadjustment;
            // -log(-log(1 - U)) with U uniform in [0, 1) is a standard Gumbel draw; each utility
            // gets its own draw, and the array is replaced by a new one.
            simulator.SearchUtilities = simulator.SearchUtilities.Select(u => u - multiplier * Math.Log(-Math.Log(1 - rand.NextDouble()))).ToArray();
        }
    }

    /// <summary>
    /// AlternativeSpecificRule
    /// </summary>
    public class AlternativeSpecificRule : IXmlSerializable
    {
        /// <summary>
        /// Numbered from 1; the constraints manager subtracts 1 to match its zero-based attributes.
        /// </summary>
        public int PrimaryAttribute { get; set; }

        /// <summary>
        /// Keys are levels of the primary attribute; each value holds the one-based attribute
        /// numbers that depend on that level.
        /// </summary>
        public SortedDictionary<int, SortedSet<int>> ConditionalAttsByLevel { get; set; }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(int));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(int[]));

            reader.MoveToContent();
            // A missing attribute yields null, which Convert.ToInt32 turns into 0.
            this.PrimaryAttribute = Convert.ToInt32(reader.GetAttribute("PrimaryAttribute"));
            // An existing map is kept and added to, so a key it already holds makes Add throw.
            if (this.ConditionalAttsByLevel == null)
            {
                this.ConditionalAttsByLevel = new SortedDictionary<int, SortedSet<int>>();
            }

            // Must be read before ReadStartElement, which moves the reader past the start tag.
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmptyElement)
            {
                return;
            }

            // Each pass reads one KeyValuePair element holding a Key element with an int and a
            // Value element with an int array.
            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("KeyValuePair");
                reader.ReadStartElement("Key");
                int key = (int)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("Value");
                int[] val = (int[])valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                this.ConditionalAttsByLevel.Add(key, new SortedSet<int>(val));

                reader.ReadEndElement();
                // Skips whitespace so the EndElement test sees the next real node.
                reader.MoveToContent();
            }
            // Consumes the rule's own closing tag, leaving the reader after this element for the
            // caller.
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(int));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(int[]));

            // Attributes must be written before any child element.
            writer.WriteAttributeString("PrimaryAttribute", this.PrimaryAttribute.ToString());
            // A null map writes only the attribute; reading it back gives an empty map.
            if (ConditionalAttsByLevel == null)
            {
                return;
            }
            // SortedDictionary yields its keys in ascending order, so the output is ordered by
            // level.
            foreach (int key in ConditionalAttsByLevel.Keys)
            {
                writer.WriteStartElement("KeyValuePair");
                writer.WriteStartElement("Key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();
                writer.WriteStartElement("Value");
                valueSerializer.Serialize(writer, this.ConditionalAttsByLevel[key].AsArray());
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// AlternativeSpecificRuleInfo
    /// </summary>
    public class AlternativeSpecificRuleInfo : List<AlternativeSpecificRule>, IAlternativeSpecificRuleInfo
    {
        public AlternativeSpecificRuleInfo() { }

        public static AlternativeSpecificRuleInfo Create(IAlternativeSpecificRuleInfo altspecinfo = null)
        {
            AlternativeSpecificRuleInfo info = new AlternativeSpecificRuleInfo();
            if (altspecinfo != null)
            {
                info.AddRange(altspecinfo);
            }
            return info;
        }
    }

    /// <summary>
    /// ProhibitedCombination
    /// </summary>
    public class ProhibitedCombination : IEquatable<ProhibitedCombination>, IEqualityComparer<ProhibitedCombination>, IEqualityComparer<ProhibitedCombination.AttributeLevelPair[]>
    {
        public const int NA = 0;
        public const int AllLevels = -1;

        public int ConceptCount { get { return Concepts.RowCount(); } }

        public class AttributeLevelPair
        {
            public int Attribute { get; set; }
            public int Level { get; set; }
        }

        /// <summary>
        /// Each inner array is one concept, given as attribute and level pairs.
        /// </summary>
        public AttributeLevelPair[][] Concepts { get; set; }

        public AttributeLevelPair[] this[int idx]
        {
            get { return this.Concepts[idx]; }
        }

        public override bool Equals(object obj)
        {
            // Null or any other type compares unequal.
            ProhibitedCombination pc = obj as ProhibitedCombination;
            return pc != null && this.Equals(pc);
        }
        public override int GetHashCode()
        {
            // Equals matches concepts by content in any order, so only the concept count is
            // sure to be the same for equal combinations.
            return ConceptCount;
        }

        /// <summary>
        /// Counts must match, and every concept here must equal some concept in other under the
        /// pair-array Equals. Example: concepts [A, B] and [B, A] are equal.
        /// </summary>
        public bool Equals(ProhibitedCombination other)
        {
            if (this.ConceptCount != other.ConceptCount)
            {
                return false;
            }

            for (int r = 0; r < this.ConceptCount; r++)
            {
                bool found = false;
                for (int o = 0; o < other.ConceptCount; o++)
                {
                    // The inner loop keeps scanning after a match; found only has to become true
                    // once.
                    if (this.Equals(Concepts[r], other.Concepts[o]))
                    {
                        found = true;
                    }
                }
                if (!found) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Delegates to x's own Equals, so any instance can serve as a comparer for sets or
        /// Distinct.
        /// </summary>
        public bool Equals(ProhibitedCombination x, ProhibitedCombination y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(ProhibitedCombination obj)
        {
            return obj.GetHashCode();
        }

        /// <summary>
        /// Lengths must match and each pair of x must appear in y with the same Attribute and
        /// Level, in any position. Example: [(1,2), (3,1)] equals [(3,1), (1,2)].
        /// </summary>
        public bool Equals(AttributeLevelPair[] x, AttributeLevelPair[] y)
        {
            if (x.Length != y.Length)
            {
                return false;
            }
            for (int i = 0; i < x.Length; i++)
            {
                if (y.Where(p => p.Attribute == x[i].Attribute && p.Level == x[i].Level).Count() == 0)
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(ProhibitedCombination.AttributeLevelPair[] obj)
        {
            // Equals accepts pairs in any order, and repeated pairs, so only the length is
            // sure to be the same for equal arrays.
            return obj.Length;
        }
    }

    /// <summary>
    /// ProhibitedCombinationInfo
    /// </summary>
    public class ProhibitedCombinationInfo : List<ProhibitedCombination>, IProhibitedCombinationInfo
    {
        public ProhibitedCombinationInfo() { }

        public static ProhibitedCombinationInfo Create(IProhibitedCombinationInfo prohibinfo = null)
        {
            ProhibitedCombinationInfo info = new ProhibitedCombinationInfo();
            if (prohibinfo != null)
            {
                info.AddRange(prohibinfo);
            }
            return info;
        }
    }

    /// <summary>
    /// Holds a flag, a minimum, a maximum and a map from attribute to level, and writes them as XML
    /// attributes and KeyValuePair elements.
    /// </summary>
    public class NullLevelProhibitionInfo : INullLevelProhibitionInfo, IXmlSerializable
    {
        public SortedDictionary<int, int> NullLevelByAttribute { get; set; } = new SortedDictionary<int, int>();

        public NullLevelProhibitionInfo() { }

        /// <summary>
        /// With no source, Enforce is false, both bounds are 0 and the map is empty.
        /// </summary>
        public static NullLevelProhibitionInfo Create(INullLevelProhibitionInfo prohibinfo = null)
        {
            NullLevelProhibitionInfo info = new NullLevelProhibitionInfo();
            if (prohibinfo != null)
            {
                info.Enforce = prohibinfo.Enforce;
                info.Minimum = prohibinfo.Minimum;
                info.Maximum = prohibinfo.Maximum;
                // A new SortedDictionary is built, so later changes to the source map do not reach
                // this one.
                info.NullLevelByAttribute = new SortedDictionary<int, int>(prohibinfo.NullLevelByAttribute);
            }
            return info;
        }

        public bool Enforce { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(int));
            reader.MoveToContent();

            // Convert.ToBoolean accepts True or False in any case; a missing attribute gives
            // false.
            this.Enforce = Convert.ToBoolean(reader.GetAttribute("Enforce"), CultureInfo.InvariantCulture);
            this.Minimum = Convert.ToInt32(reader.GetAttribute("Minimum"));
            this.Maximum = Convert.ToInt32(reader.GetAttribute("Maximum"));

            if (NullLevelByAttribute == null)
            {
                NullLevelByAttribute = new SortedDictionary<int, int>();
            }

            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmptyElement) { return; }

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("KeyValuePair");
                reader.ReadStartElement("Key");
                int key = (int)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("Value");
                // The int serializer is reused for the value, since both key and value are ints.
                int val = (int)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                // A key seen twice makes Add throw.
                this.NullLevelByAttribute.Add(key, val);

                reader.ReadEndElement();
                reader.MoveToContent();

            }
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(int));

            // Written with the invariant culture as True or False, which ReadXml parses back.
            writer.WriteAttributeString("Enforce", this.Enforce.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Minimum", this.Minimum.ToString());
            writer.WriteAttributeString("Maximum", this.Maximum.ToString());

            if (NullLevelByAttribute == null)
            {
                return;
            }
            foreach (int key in NullLevelByAttribute.Keys)
            {
                writer.WriteStartElement("KeyValuePair");
                writer.WriteStartElement("Key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();
                writer.WriteStartElement("Value");
                keySerializer.Serialize(writer, this.NullLevelByAttribute[key]);
                writer.WriteEndElement();
                writer.WriteEndElement();

            }
        }
    }

    /// <summary>
    /// DesignConstraintInfo
    /// </summary>
    public class DesignConstraintInfo : IDesignConstraintInfo
    {
        public AlternativeSpecificRuleInfo AlternativeSpecificRuleInfo { get; set; }
        /// <summary>
        /// Explicit interface members expose the concrete lists through the interface types.
        /// </summary>
        IAlternativeSpecificRuleInfo IDesignConstraintInfo.AlternativeSpecificRuleInfo
        {
            get { return this.AlternativeSpecificRuleInfo; }
        }
        public ProhibitedCombinationInfo ProhibitionInfo { get; set; }
        IProhibitedCombinationInfo IDesignConstraintInfo.ProhibitionInfo
        {
            get { return this.ProhibitionInfo; }
        }

        public NullLevelProhibitionInfo NullLevelProhibitionInfo { get; set; }
        INullLevelProhibitionInfo IDesignConstraintInfo.NullLevelProhibitionInfo
        {
            get { return this.NullLevelProhibitionInfo; }
        }

        /// ------------------
        /// CTOR
        /// ------------------
        private DesignConstraintInfo() { }

        /// <summary>
        /// After Create all three properties are non-null; a null argument becomes an empty
        /// collection and a given one is copied into a new list or object.
        /// </summary>
        public static DesignConstraintInfo Create(
            IAlternativeSpecificRuleInfo altspecinfo = null,
            IProhibitedCombinationInfo prohibinfo = null,
            INullLevelProhibitionInfo nullprohibinfo = null)
        {
            return new DesignConstraintInfo
                {
                    AlternativeSpecificRuleInfo = altspecinfo != null ? AlternativeSpecificRuleInfo.Create(altspecinfo) : new AlternativeSpecificRuleInfo(),
                    ProhibitionInfo = prohibinfo != null ? ProhibitedCombinationInfo.Create(prohibinfo) : new ProhibitedCombinationInfo(),
                    NullLevelProhibitionInfo = nullprohibinfo != null ? NullLevelProhibitionInfo.Create(nullprohibinfo) : new NullLevelProhibitionInfo(),
                };
        }
    }

    /// <summary>
    /// Plain holder that pairs an ID with its objective scores for domination ranking.
    /// </summary>
    class SimpleObjectiveScoresInfo : IDominationRankObjectivesProvider
    {
        public string ID { get; set; }
        public double[] ObjectiveScores { get; set; }
    }
}

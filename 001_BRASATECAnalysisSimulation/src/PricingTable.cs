/*
 * Holds a pricing table: one string cell for every combination of levels across a set of
 * attributes, keyed by an int tuple in ascending-attribute order. Create enumerates every
 * combination up front with empty values, and callers then read and write cells by level tuple or
 * by position. A cost table has no price attribute. An incremental-price table drops its price
 * attribute from the tuple. The table round-trips through XML by writing its scalar fields as
 * attributes, then the attribute list, then the tuple table.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using BRASATEC.Application;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;


namespace BRASATEC.Analysis.Simulation
{
    public class PricingTable : IPricingTable, IXmlSerializable
    {
        /// <summary>
        /// Case-insensitive scan of every cell value for the text "share()", stopping at the first
        /// hit.
        /// </summary>
        public bool HasShareReferenceInTables
        {
            get
            {
                foreach (var tuple in _tuples.Keys)
                {
                    if (_tuples[tuple].ToLower().Contains("share()"))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Maps each level tuple to its cell text; values start as empty strings.
        /// </summary>
        TupleTable<int, int, string> _tuples = new TupleTable<int, int, string>();

        /// <summary>
        /// A price attribute of -1 means no price attribute and selects a cost table; otherwise
        /// the price attribute is dropped from the participating list. Attributes are sorted so
        /// tuple positions follow ascending attribute order.
        /// </summary>
        public static PricingTable Create(string label, int[] participatingattributes,
                                          int priceattribute, IAttributeInfo attinfo, int[] includena)
        {
            var table = new PricingTable
                            {
                                Label = label,
                                Type = (priceattribute == -1 ? PricingTableType.Cost : PricingTableType.IncrementalPrice)
                            };
            if (priceattribute != -1)
            {
                table.ParticipatingAttributes =
                    participatingattributes.Where(x => x != priceattribute).OrderBy(x => x).ToArray();
            }
            else
            {
                table.ParticipatingAttributes = participatingattributes.OrderBy(x => x).ToArray();
            }
            table.PriceAttribute = priceattribute;
            // With a null attinfo, no tuples are enumerated and the table starts empty.
            if (attinfo != null)
            {
                if (includena != null && includena.Count() > 0)
                {
                    // Attributes listed in includena get one extra slot per position to carry the
                    // NA choice.
                    foreach (var tuple in
                        CombinationEnumerator<int>.Create(
                            table.ParticipatingAttributes.Select(a => attinfo.GetAttributeLevelCount(a) + (includena.Contains(a) ? 1 : 0)).ToArray()).GetCombinations())
                    {
                        var newtuple = new int[tuple.Length];
                        for(int k=0;k<tuple.Length;k++)
                        {
                           var att = table.ParticipatingAttributes[k];
                           if(includena.Contains(att))
                           {
                               // For an attribute in includena, an enumerated 0 becomes
                               // PricingInfo.NAValue and other values are kept unshifted. For any
                               // other attribute, 0 maps to 1. So with 3 levels plus NA, an
                               // enumerated 0 gives NA and 1 gives 1, while a plain attribute's 0
                               // gives 1.
                               if(tuple[k]==0)
                               {
                                   newtuple[k] = PricingInfo.NAValue;
                               }
                               else
                               {
                                   newtuple[k] = tuple[k];
                               }
                           }
                           else
                           { 
                               newtuple[k] = tuple[k] + 1;
                           }
                        }
                        table._tuples[newtuple] = string.Empty;
                    }
                }
                else
                {
                    foreach (var tuple in
                        CombinationEnumerator<int>.Create(
                            table.ParticipatingAttributes.Select(a => attinfo.GetAttributeLevelCount(a)).ToArray()).
                            GetCombinations())
                    {
                        // Without NA slots, every enumerated entry is shifted up by one.
                        table._tuples[tuple.Select(x => x + 1).ToArray()] = string.Empty;
                    }
                }
            }


            return table;
        }

        private PricingTable() { }

        public string Label { get; private set; }

        public PricingTableType Type { get; private set; }

        public int AttributeCount { get { return ParticipatingAttributes.Count(); } }

        public int[] ParticipatingAttributes { get; private set; }

        public int PriceAttribute { get; private set; }

        public int TupleCount
        {
            get { return _tuples.Count; }
        }

        /// <summary>
        /// Copies all keys into a new array on each call, so positions follow TupleTable's key
        /// order and a loop over all indices costs a copy each time.
        /// </summary>
        public int[] GetTuple(int idx)
        {
            if (idx < 0 || idx >= TupleCount)
            {
                throw new IndexOutOfRangeException();
            }
            var keys = _tuples.Keys.ToArray();
            return keys[idx];
        }

        public int GetTupleIndex(params int[] levels)
        {
            // Linear search comparing each key's contents to the levels, giving a position
            // consistent with GetTuple.
            return _tuples.Keys.IndexOf(k => k.SequenceEqual(levels));
        }

        public string GetValue(int[] levels)
        {
            // A null cell is reported as an empty string.
            return _tuples[levels] ?? string.Empty;
        }

        public void SetValue(int[] levels, string value)
        {
            if (!_tuples.ContainsKey(levels))
            {
                _tuples[levels] = string.Empty;
            }
            // A null value is stored as an empty string, so GetValue and HasShareReferenceInTables
            // never meet null.
            _tuples[levels] = value ?? string.Empty;
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Scalar fields are read as attributes of the wrapping element before ReadStartElement
            // moves past it. Convert.ToInt32 turns a missing PriceAttribute into 0.
            reader.MoveToContent();
            Label = reader.GetAttribute("Label");
            Type = reader.GetAttribute("Type").FromString<PricingTableType>();
            PriceAttribute = Convert.ToInt32(reader.GetAttribute("PriceAttribute"));
            var isempty = reader.IsEmptyElement;
            reader.ReadStartElement();
            // An empty element has no children, so ParticipatingAttributes and the tuples keep
            // whatever they held before.
            if (isempty) { return; }
            // Children must come in the order WriteXml emits them: ParticipatingAttributes, then
            // Tuples.
            reader.ReadStartElement("ParticipatingAttributes");
            var attributeserializer = new XmlSerializer(typeof(Int32[]));
            ParticipatingAttributes = (int[])attributeserializer.Deserialize(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("Tuples");
            var tupleserializer = new XmlSerializer(typeof(TupleTable<int, int, string>));
            _tuples = (TupleTable<int, int, string>)tupleserializer.Deserialize(reader);
            reader.ReadEndElement();

            reader.ReadEndElement();
        }


        public void WriteXml(XmlWriter writer)
        {
            // The wrapping element is opened by the caller. Attributes have to be written before
            // any child element.
            writer.WriteAttributeString("Label", Label);
            writer.WriteAttributeString("Type", Type.ToString());
            writer.WriteAttributeString("PriceAttribute", PriceAttribute.ToString());
            writer.WriteStartElement("ParticipatingAttributes");
            var attributeserializer = new XmlSerializer(typeof(Int32[]));
            attributeserializer.Serialize(writer, ParticipatingAttributes);
            writer.WriteEndElement();

            writer.WriteStartElement("Tuples");
            var tupleserializer = new XmlSerializer(typeof(TupleTable<int, int, string>));
            tupleserializer.Serialize(writer, _tuples);
            writer.WriteEndElement();
        }

        #endregion
    }
}

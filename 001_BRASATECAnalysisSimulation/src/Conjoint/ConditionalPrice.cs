/*
 * Stores conditional price tables, which map a row of levels for the participating attributes (the
 * price attribute's level included) to a price label and an actual value. A table is saved and
 * restored through ReadXml and WriteXml, which use the same element layout. ConditionalPriceInfo
 * holds a list of tables. The extension methods find the enabled table for an attribute, filter
 * its rows and rewrite row keys into another attribute order. ConditionalPriceCoder copies the
 * actual values of the enabled tables into tuple tables, one per price attribute, orders the price
 * attributes by their dependencies, and turns a raw price value into a price level value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BRASATEC;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
	/// <summary>
	/// Keys are int arrays, and Int32ArrayComparer is passed to the base dictionary instead of the
	/// default array equality, which compares references, so a newly built array can be used to
	/// look up a row.
	/// </summary>
	public class ConditionalPriceTable : Dictionary<int[], ( string PriceLevelLabel, double ActualValue )>, System.Xml.Serialization.IXmlSerializable
	{
		public ConditionalPriceTable() : base(new Int32ArrayComparer())
		{
		}

		/// <summary>
		/// Row i pairs tuples[i] with labels[i] and values[i], so labels and values need at least
		/// as many entries as tuples has rows. A repeated tuple overwrites the earlier row through
		/// the indexer, and the new table starts enabled.
		/// </summary>
		public static ConditionalPriceTable Create( int priceattribute, int[] participatingattributes, int[][] tuples, string[] labels, double[] values )
		{
			var table = new ConditionalPriceTable
			{
				Enabled = true,
				PriceAttribute = priceattribute,
				ParticipatingAttributes = participatingattributes,
			};

			for( int i = 0; i < tuples.RowCount(); i++ )
			{
				table[tuples[i]] = ( labels[i], values[i] );
			}
			return table;
		}

		/// <summary>
		/// Builds a table with the source's flag, price attribute and rows, and passes the
		/// attribute array, each key and each label through Copy instead of assigning them
		/// directly.
		/// </summary>
		public static ConditionalPriceTable Create( ConditionalPriceTable source )
		{
			var table = new ConditionalPriceTable
			{
				Enabled = source.Enabled,
				PriceAttribute = source.PriceAttribute,
				ParticipatingAttributes = source.ParticipatingAttributes.Copy(),
			};
			foreach( var kv in source )
			{
				table[kv.Key.Copy()] = ( kv.Value.PriceLevelLabel.Copy(), kv.Value.ActualValue );
			}
			return table;
		}

		/// <summary>
		/// Only the first Create overload sets this to true; the copy overload and ReadXml take it
		/// from their input.
		/// </summary>
		public bool Enabled { get; set; } = false;

		public int PriceAttribute { get; internal set; }

		public int[] ParticipatingAttributes { get; internal set; }

		public int TupleCount => this.Count();

		public IEnumerable<int[]> Tuples => this.Keys;

		#region IXmlSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml( XmlReader reader)
	    {
			// Convert returns false and 0 for a missing attribute, so a table with no attributes
			// reads back as disabled with price attribute 0.
			Enabled = Convert.ToBoolean(reader.GetAttribute("Enabled"), System.Globalization.CultureInfo.InvariantCulture);
			PriceAttribute = Convert.ToInt32(reader.GetAttribute("PriceAttribute"));

			// IsEmptyElement has to be read before ReadStartElement moves past the element. An
			// empty element leaves ParticipatingAttributes and the rows unset.
			var isempty = reader.IsEmptyElement;
			reader.ReadStartElement();
			if( isempty )
			{
				return;
			}

			// The expected layout mirrors WriteXml: a ParticipatingAttributes wrapper, then one
			// KeyValuePair element per row, each with a Key and a Value child.
			reader.ReadStartElement(nameof(ParticipatingAttributes));
			var attributeserializer = new System.Xml.Serialization.XmlSerializer(typeof(int[]));
			ParticipatingAttributes = (int[])attributeserializer.Deserialize(reader);
			reader.ReadEndElement();
			reader.MoveToContent();

			var keyserializer = new System.Xml.Serialization.XmlSerializer(typeof(int[]));
			var valueserializer = new System.Xml.Serialization.XmlSerializer(typeof(( string, double )));
			// Reads KeyValuePair elements until the table's own end tag; MoveToContent skips
			// whitespace before and between pairs, and without it the loop would see a whitespace
			// node instead of the end element.
			while( reader.NodeType != XmlNodeType.EndElement )
			{
				reader.ReadStartElement("KeyValuePair");
				reader.ReadStartElement("Key");
				var k = (int[])keyserializer.Deserialize(reader);
				reader.ReadEndElement();

				reader.ReadStartElement("Value");
				var v = (( string, double ))valueserializer.Deserialize(reader);
				reader.ReadEndElement();

				// Add throws on a repeated key, unlike the indexer assignment that Create uses.
				Add(k, v);
				reader.ReadEndElement();

				reader.MoveToContent();
			}

			// Consumes the table's own end tag, so the outer reader continues after the table.
			reader.ReadEndElement();
		}

		/// <summary>
		/// The caller has already opened the table's element, so only attributes and children are
		/// written here and the closing tag is left to the caller. Rows are written in the order
		/// the dictionary enumerates its keys.
		/// </summary>
		public void WriteXml( System.Xml.XmlWriter writer)
	    {
			writer.WriteAttributeString(nameof(Enabled), Enabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteAttributeString(nameof(PriceAttribute), PriceAttribute.ToString());

			writer.WriteStartElement(nameof(ParticipatingAttributes));
			var attributeserializer = new System.Xml.Serialization.XmlSerializer(typeof(int[]));
			attributeserializer.Serialize(writer, ParticipatingAttributes);
			writer.WriteEndElement();

			var keyserializer = new System.Xml.Serialization.XmlSerializer(typeof(int[]));
			var valueserializer = new System.Xml.Serialization.XmlSerializer(typeof(( string PriceLevelLabel, double ActualValue )));
			foreach( var k in Keys )
			{
				writer.WriteStartElement("KeyValuePair");

				writer.WriteStartElement("Key");
				keyserializer.Serialize(writer, k);
				writer.WriteEndElement();

				writer.WriteStartElement("Value");
				valueserializer.Serialize(writer, this[k]);
				writer.WriteEndElement();

				writer.WriteEndElement();
			}
		}

		#endregion
	}

	public class ConditionalPriceInfo : List<ConditionalPriceTable>, IConditionalPriceInfo
	{
		/// <summary>
		/// Includes disabled tables; EnabledPriceAttributes below keeps only the enabled ones.
		/// </summary>
		public IEnumerable<int> PriceAttributes => this.Select(t => t.PriceAttribute);

		public IEnumerable<int> EnabledPriceAttributes => this.Where(t => t.Enabled).Select(t => t.PriceAttribute);

		/// <summary>
		/// Uses the first enabled table whose price attribute matches and passes over any disabled
		/// table for the same attribute.
		/// </summary>
		public int[] GetParticipatingAttributesByPrice( int priceattribute )
		{
			var index = this.IndexOf(t => t.Enabled && t.PriceAttribute == priceattribute);
			return this[index].ParticipatingAttributes;
		}
	}

	public static class ConditionalPriceTableExtensions
	{
		/// <summary>
		/// Keeps the rows that design constraints do not hide and that match partialtuple, which is
		/// indexed in participating-attribute order. Every position that is not -1 and is not the
		/// price position must equal the row's level. For example, with participating {2,5,7},
		/// price 7 and partial {3,-1,1}, a row matches when its first level is 3, whatever its
		/// other levels are. A null partialtuple turns this filter off.
		/// </summary>
		public static Dictionary<int[], ( string, double )> GetTupleMatches( this ConditionalPriceTable table, IConjointExerciseInfo exercise, int[] partialtuple )
		{
			var matches = new Dictionary<int[], ( string, double )>();
			var designconstraints = CPDesignConstraintsManager.Create(exercise, table.ParticipatingAttributes);

			var priceindex = table.ParticipatingAttributes.IndexOf(i => i == table.PriceAttribute);

			foreach( int[] tuple in table.Keys )
			{
				//if hidden due to design constraints, skip it
				if( designconstraints.HideRow(tuple) )
				{
					continue;
				}

				if( partialtuple != null )
				{
					var ok = true;
					// The loop ends at partialtuple.Length, so a shorter partial tuple only
					// restricts the leading positions.
					for( int  i = 0; i < partialtuple.Length && ok; i++ )
					{
						// ignore the price attribute
						if( i == priceindex )
						{
							continue;
						}
						if( partialtuple[i] != -1 && partialtuple[i] != tuple[i] )
						{
							ok = false;
						}
					}
					if( !ok )
					{
						continue;
					}
				}
				// Rows whose value is double.Epsilon or whose label is blank count as empty and
				// are dropped.
				if( table[tuple].ActualValue != double.Epsilon && !string.IsNullOrWhiteSpace(table[tuple].PriceLevelLabel) )
				{
					matches[tuple] = table[tuple];
				}
			}
			return matches;
		}

		/// <summary>
		/// Reorders any CP table attributes and values (if existing) based on the given attribute orders.
		/// If the optional newattributeorder is null, it defaults to sorted order except for the
		/// Price attribute which is placed in the last position.  Otherwise is assumed to be sorted
		/// so that any participating/conditional attribute of the Price attribute is placed later
		/// in the order than the Price attribute.
		/// </summary>
		public static ConditionalPriceTable ReorderAttributes( this ConditionalPriceTable table, int[] oldattributeorder, int[] newattributeorder = null)
		{
			// The default order is the sorted non-price attributes followed by the price
			// attribute, e.g. participating {7,2,5} with price 5 gives {2,7,5}.
			if( newattributeorder == null )
			{
				var priceatt = table.PriceAttribute;
				var defaultorder = new List<int>();
				defaultorder.AddRange(table.ParticipatingAttributes.Except(new[] { priceatt }).OrderBy( x => x ));
				defaultorder.Add(priceatt);
				newattributeorder = defaultorder.ToArray();
			}

			var reordereddefs = new List<KeyValuePair<int[], ( string PriceLevelLabel, double ActualValue )>>();
			foreach( var row in table )
			{
				// Maps each attribute to its level in this row using the old order. For example,
				// old {5,2,7} and key {3,1,2} give {5:3, 2:1, 7:2}, and new order {2,7,5} gives
				// the key {1,2,3}. An attribute in the new order that is missing from the old
				// order makes the indexer throw.
				var levelbyattribute = new Dictionary<int, int>();
				for( var i = 0; i < row.Key.Length; i++ )
				{
					levelbyattribute[oldattributeorder[i]] = row.Key[i];
				}

				var newkey = new List<int>();
				foreach( var attribute in newattributeorder)
				{
					newkey.Add(levelbyattribute[attribute]);
				}
				
				reordereddefs.Add(new KeyValuePair<int[], ( string PriceLevelLabel, double ActualValue )>(newkey.ToArray(), row.Value));
			}

			var ptable = new ConditionalPriceTable
			{
				Enabled = table.Enabled,
				PriceAttribute = table.PriceAttribute,
				ParticipatingAttributes = newattributeorder,
			};

			var comparer = new Int32ArrayComparer();
			// Rows are added sorted by their new keys, with Int32ArrayComparer supplying the
			// ordering.
			foreach( var kv in reordereddefs.OrderBy(kv => kv.Key, comparer) )
			{
				ptable[kv.Key] = kv.Value;
			}

			return ptable;
		}

		public static ConditionalPriceTable GetConditionalPriceTable(this IConjointExerciseInfo exercise, int attribute )
		{
			IConditionalPriceInfo info = null;
			// When both infos have an enabled table for the attribute, the read-only info wins.
			// Null is returned when neither has one.
			if( exercise.ReadOnlyConditionalPriceInfo != null && exercise.ReadOnlyConditionalPriceInfo.EnabledPriceAttributes.Contains(attribute) )
			{
				info = exercise.ReadOnlyConditionalPriceInfo;
			}
			else if( exercise.ConditionalPriceInfo != null && exercise.ConditionalPriceInfo.EnabledPriceAttributes.Contains(attribute) )
			{
				info = exercise.ConditionalPriceInfo;
			}

			if( info != null )
			{
				// The enabled table is taken, even when a disabled one for the attribute comes first.
				var index = info.IndexOf(t => t.Enabled && t.PriceAttribute == attribute);
				return info[index];
			}
			return null;
		}
	}

	/// <summary>
	/// Create is the only way to build a coder, because the constructor is private.
	/// </summary>
	internal class ConditionalPriceCoder
	{
		#region private members
		private BRASATEC.Data.Conjoint.IAttributeInfo _attributeInfo;
		private readonly List<int> _priceAttributes = new List<int>();
		/// <summary>
		/// One tuple table per price attribute, whose Sources are the participating attributes; it
		/// keeps the actual values only and leaves out the labels.
		/// </summary>
		private readonly Dictionary<int, BRASATEC.Data.TupleTable<int, int, double>> _tables = new Dictionary<int, BRASATEC.Data.TupleTable<int, int, double>>();


		private ConditionalPriceCoder()
		{
		}
		#endregion

		#region public properties/methods
		public bool HasInfo => _priceAttributes.Count > 0;

		/// <summary>
		/// Takes every enabled table from every non-null info. A price attribute with a second
		/// enabled table, in the same info or another one, throws.
		/// </summary>
		public static ConditionalPriceCoder Create(BRASATEC.Data.Conjoint.IAttributeInfo attinfo, params IConditionalPriceInfo[] priceinfos)
		{
			var coder = new ConditionalPriceCoder { _attributeInfo = attinfo };

			foreach( var pinfo in priceinfos )
			{
				if( pinfo!=null )
				{
					for( var i = 0; i < pinfo.Count(); i++ )
					{
						if( pinfo[i].Enabled )
						{
							var pa = pinfo[i].PriceAttribute;
							var partattr = pinfo[i].ParticipatingAttributes;
							if( coder._priceAttributes.Contains(pa) )
							{
								throw new Exception(string.Format("A conditional price table for attribute {0} has already been included.", pa));
							}
							coder._priceAttributes.Add(pa);
							var t = new BRASATEC.Data.TupleTable<int, int, double>(partattr);

							foreach( var tuple in pinfo[i].Tuples )
							{
								t[tuple] = pinfo[i][tuple].ActualValue;
							}
							coder._tables[pa] = t;
						}
					}
				}
			}

			return coder;
		}

		/// <summary>
		/// Orders the attributes by dependency and recomputes the order on each get. Each round
		/// emits every price attribute whose other participating attributes include no price
		/// attribute that is still unplaced. For example, if A participates {A,B} and B
		/// participates {B,C}, round one emits B (C is not a price attribute) and round two emits
		/// A. A mutual dependency leaves a round empty and throws.
		/// </summary>
		public IEnumerable<int> PriceAttributes {
			get
			{
				var participatingbyprice = new Dictionary<int, int[]>();
				foreach( var x in _priceAttributes )
				{
					participatingbyprice[x] = GetParticipatingAttributes(x);
				}

				var lstUnordered = participatingbyprice.Keys.ToList();
				var lstordered = new List<int>();
				var lstToAdd = new List<int>();
				while( lstUnordered.Count > 0 )
				{
					lstToAdd.Clear();
					foreach( var x in lstUnordered )
					{
						var intersect = participatingbyprice[x].Any(y => y != x && lstUnordered.Contains(y) );
						if( !intersect )
						{
							lstToAdd.Add(x);
						}
					}
					if( lstToAdd.Count == 0 )
					{
						throw new Exception("There is a cycle in the conditional variables.");
					}
					lstordered.AddRange(lstToAdd);
					lstUnordered.RemoveAll(v => lstToAdd.Contains(v));
				}
				return lstordered.ToArray();
			}
		}

		public bool IsConditionalPriceAttribute(int att)
		{
			return _priceAttributes.Contains(att);
		}

		/// <summary>
		/// adValues follow the table's Sources order. If the price value is double.Epsilon it is
		/// returned unchanged. Otherwise each other value becomes a level, the actual prices of the
		/// rows whose non-price levels match are collected, and the price value is located among
		/// those prices and mapped onto the price attribute's level values.
		/// </summary>
		public double GetPriceValue(int priceattribute, params double[] adValues)
		{
			var table = _tables[priceattribute];
			var priceattindex = table.Sources.IndexOf(i => i == priceattribute);

			var pricevalue = adValues[priceattindex];
			if( pricevalue== double.Epsilon)
			{
				return double.Epsilon;
			}

			var otheratts = table.Sources.Where(a => a != priceattribute).ToArray();
			var othervalues = adValues.Where((double v, Int32 i) => i != priceattindex).ToArray();
			// Entries whose value is double.Epsilon keep level 0 here.
			var valuelevels = new int[othervalues.Length];

			for( int i = 0; i < othervalues.Length; i++ )
			{
				if( othervalues[i] != double.Epsilon )
				{
					// Find the level code for this att
					var att = otheratts[i];

					var levcode = BRASATEC.Data.LevelValues.ToLevelCode(othervalues[i], _attributeInfo.GetAttributeLevelValues(att));

					// Levels are clamped to 1..level count and rounded in between. With 4 levels,
					// 0.6 becomes 1, 4.3 becomes 4, and 2.5 becomes 2 because Math.Round rounds
					// half to even.
					if( levcode <= 1 )
					{
						valuelevels[i] = 1;
					}
					else if( levcode >= _attributeInfo.GetAttributeLevelCount(att) )
					{
						valuelevels[i] = _attributeInfo.GetAttributeLevelCount(att);
					}
					else
					{
						valuelevels[i] = (int)Math.Round(levcode);
					}
				}
			}


			var priceactualvalues = new List<double>();
			foreach( var tuple in table.Keys )
			{
				// Move along if the tuple does not contain the price level
				if (!valuelevels.CompareTo(tuple.Where((Int32 v, Int32 i) => i != priceattindex)))
					continue;

				if (table[tuple] != double.Epsilon)
				{
					priceactualvalues.Add(table[tuple]);
				}
			}

			var pricecode = 0.0;
			// Interpolation needs at least two prices; with one or none, the price value is used
			// directly as the level code.
			if( priceactualvalues.Count() > 1 )
			{
				pricecode = BRASATEC.Data.LevelValues.ToLevelCode(pricevalue, priceactualvalues);
			}
			else
			{
				// this means the "price list" is only 1 long
				pricecode = pricevalue;
			}
			// Converts the code, whether interpolated or taken as is, into a value on the price
			// attribute's level scale.
			return BRASATEC.Data.LevelValues.ToLevelValue(pricecode, _attributeInfo.GetAttributeLevelValues(priceattribute));

		}

		/// <summary>
		/// Throws KeyNotFoundException for an attribute that has no enabled conditional table in
		/// this coder.
		/// </summary>
		public int[] GetParticipatingAttributes(int priceattribute)
		{
			return _tables[priceattribute].Sources;
		}
		#endregion
	}
}

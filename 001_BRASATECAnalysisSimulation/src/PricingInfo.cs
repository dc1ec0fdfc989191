/*
 * Holds pricing tables and user-defined variables for a conjoint exercise, and turns a product's
 * attribute values into cost and price totals. User variables are first resolved into a symbol
 * table. Each table cell's script is then evaluated against those symbols plus any reference
 * values passed in, with the cell chosen from level codes derived from the attribute values.
 * Fractional codes are blended across the neighbouring cells. Reset binds the instance to an
 * exercise's price attributes and clears cached symbols and totals; adding or removing a table
 * also clears cached totals. Totals are cached per level-code vector unless a table reports a
 * share reference, and the state is stored in XML as a UserDefinedVariables element followed by a
 * Tables element.
 */
using BRASATEC.Analysis.Simulation.Conjoint;
using BRASATEC.Analysis.Simulation.Expressions;
using BRASATEC.Application;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BRASATEC.Analysis.Simulation
{
    public class PricingInfo : IPricingEvaluator, IPricingInfo, IXmlSerializable
    {
        /// <summary>
        /// The constructor seeds this variable with "1", and a price check can override its value
        /// in the symbol table for the duration of that check.
        /// </summary>
        public const string MarketSizeKey = "Reserved_Market_Size";
        /// <summary>
        /// Tuple entry written for a participating attribute whose level code is double.Epsilon.
        /// </summary>
        public const int NAValue = -1;

        /// <summary>
        /// Resolved user variables by name, where an entry may hold an error instead of a value;
        /// null means EvaluateSymbols rebuilds the table on its next call.
        /// </summary>
        private Dictionary<string, ExcelScriptExpressionResult> _symbols;
        /// <summary>
        /// Indices of the exercise's price attributes, null until Reset or the first evaluation
        /// fills them; their raw values are added to price directly rather than read from tables.
        /// </summary>
        private List<int> _priceattributes;
        private List<PricingTable> _tables = new List<PricingTable>();
        private UserVariableDictionary _userdefinedvariables = new UserVariableDictionary();
        private readonly object _symbolevallock = new object();
        /// <summary>
        /// Keys are level-code vectors, both full ones and ones with price attributes removed, each
        /// ending in 1 or 0 for whether incremental prices were added, compared with a tolerance
        /// of 1e-10 per element.
        /// </summary>
        private MultikeyConcurrentDictionary<double, double[]> _evaluatedcombos = new MultikeyConcurrentDictionary<double, double[]>(new KeyEqualityComparer());
        /// <summary>
        /// Serializes table evaluation; the concurrent cache of totals is read and written without
        /// it.
        /// </summary>
        private readonly object _evallock = new object();
        /// <summary>
        /// Applied to a copy of the attribute values before level codes are derived; as set here it
        /// leaves the values unchanged.
        /// </summary>
        private readonly ConditionalPriceHandler AdjustForConditionalPrice = (ref double[] variablevalues) => { };

        private PricingInfo()
        {
            // A new instance starts with a market size of 1, so EvaluateMarketSize resolves even
            // when nothing else is set.
            UserDefinedVariables[MarketSizeKey] = "1";
        }

        public static PricingInfo CreateNew()
        {
            return new PricingInfo();
        }

        /// <summary>
        /// Copies each table cell by cell, then the variables; tables are created without attribute
        /// info or NA flags, so only label, participating attributes, price attribute and cell
        /// scripts carry over.
        /// </summary>
        public static PricingInfo CreateFromInterface(IPricingInfo source)
        {
            PricingInfo dest = new PricingInfo();

            for (int i = 0; i < source.TableCount; i++)
            {
                var sourcetable = source.GetTable(i);
                var desttable = dest.AddTable(sourcetable.Label, sourcetable.ParticipatingAttributes, sourcetable.PriceAttribute, null, null);

                for (int j = 0; j < sourcetable.TupleCount; j++)
                {
                    var tuple = sourcetable.GetTuple(j);
                    desttable.SetValue(tuple, sourcetable.GetValue(tuple));
                }
            }

            foreach (var kv in source.UserDefinedVariables)
            {
                dest.UserDefinedVariables.Add(kv.Key, kv.Value);
            }

            return dest;
        }

        /// <summary>
        /// Replaces dest's tables and variables with source's; removing index 0 until the count is
        /// zero empties dest whatever its table order.
        /// </summary>
        public static void CopyInfo(IPricingInfo source, IPricingInfo dest)
        {
            while (dest.TableCount > 0)
            {
                dest.RemoveTable(0);
            }
            // This also drops dest's market size entry, which comes back only if source has one.
            dest.UserDefinedVariables.Clear();

            for (int i = 0; i < source.TableCount; i++)
            {
                var sourcetable = source.GetTable(i);
                var desttable = dest.AddTable(sourcetable.Label, sourcetable.ParticipatingAttributes, sourcetable.PriceAttribute, null, null);

                for (int j = 0; j < sourcetable.TupleCount; j++)
                {
                    var tuple = sourcetable.GetTuple(j);
                    desttable.SetValue(tuple, sourcetable.GetValue(tuple));
                }
            }

            foreach (var kv in source.UserDefinedVariables)
            {
                dest.UserDefinedVariables.Add(kv.Key, kv.Value);
            }
        }

        public int TableCount => _tables.Count();

        public IEnumerable<string> TableLabels => _tables.Select(t => t.Label);

        public IPricingTable GetTable(int idx)
        {
            if (idx < 0 || idx >= TableCount)
            {
                throw new ArgumentOutOfRangeException("The table index was out of range.");
            }
            return _tables[idx];
        }

        /// <summary>
        /// The label match here is case-sensitive, while AddTable rejects a duplicate label
        /// regardless of case.
        /// </summary>
        public IPricingTable GetTable(string label)
        {
            var idx = TableLabels.IndexOf(l => l == label);
            if (idx >= 0)
            {
                return GetTable(idx);
            }
            throw new ArgumentException($"The table {label} does not exist.");
        }

        public IPricingTable AddTable(string label, int[] participatingattributes, int priceattribute, IAttributeInfo attinfo, int[] includena = null)
        {
            if (TableLabels.Contains(label, StringComparer.InvariantCultureIgnoreCase))
            {
                throw new Exception($"A table with the label '{label}' already exists.");
            }

            var item = PricingTable.Create(label, participatingattributes, priceattribute, attinfo, includena);
            _tables.Add(item);

            // A new table changes the total for every combination, so all cached totals are
            // dropped.
            _evaluatedcombos.Clear();

            return item;
        }

        public void RemoveTable(int idx)
        {
            if (idx < 0 || idx >= TableCount)
            {
                throw new ArgumentOutOfRangeException("The table index was out of range.");
            }

            _tables.RemoveAt(idx);
            _evaluatedcombos.Clear();
        }

        public void RemoveTable(string label)
        {
            var idx = TableLabels.IndexOf(l => l == label);
            if (idx >= 0)
            {
                RemoveTable(idx);
            }
            else
            {
                throw new ArgumentException($"The table {label} does not exist.");
            }
            _evaluatedcombos.Clear();
        }

        #region User variables

        public IUserVariableDictionary UserDefinedVariables
        {
            get { return _userdefinedvariables; }
        }

        /// <summary>
        /// An unknown name yields an error result rather than an exception, and a known name may
        /// also return a result carrying an error.
        /// </summary>
        internal ExcelScriptExpressionResult EvaluateUserVariable(string variable, CultureInfo locale)
        {
            EvaluateSymbols(locale);

            if (_symbols.ContainsKey(variable))
            {
                return _symbols[variable];
            }

            return ExcelScriptExpressionResult.Create($"The specified variable '{variable}' does not exist.");
        }

        /// <summary>
        /// Builds the symbol table once and keeps it until Reset or the end of a price check sets
        /// it to null. A market size passed in on a later call is ignored until then. For example, with A = "2", B = "A*3"
        /// and C = "B+1", the first pass resolves B = 6 and the second resolves C = 7.
        /// </summary>
        private void EvaluateSymbols(CultureInfo locale, double marketsize = double.NaN)
        {
            lock (_symbolevallock)
            {
                if (_symbols != null)
                {
                    return;
                }

                // Variables whose text parses as a number in the given locale become constants
                // without being evaluated.
                _symbols = UserDefinedVariables.Where(v => v.Value.IsNumber(locale, false)).ToDictionary(k => k.Key, v => ExcelScriptExpressionResult.Create(Convert.ToDouble(v.Value, locale)));

                if (!double.IsNaN(marketsize))
                {
                    _symbols[MarketSizeKey] = ExcelScriptExpressionResult.Create(marketsize);
                }

                // Everything that did not parse as a number is a formula to resolve, except a
                // market size key already overridden above.
                var unresolved = UserDefinedVariables.Keys.Except(_symbols.Keys).ToList();
                List<string> resolved;
                // Each pass evaluates the remaining formulas only against symbols known when the
                // pass starts, so a chain of n dependent formulas needs about n passes; a pass
                // that resolves nothing ends the loop, which also stops circular references.
                do
                {
                    resolved = new List<string>();
                    // Every entry so far holds a value, so reading Value here needs no check.
                    var knownsymbols = _symbols.ToDictionary(k => k.Key, v => v.Value.Value);
                    foreach (var name in unresolved)
                    {
                        var result = ExcelScriptExpressionEvaluator.Evaluate(UserDefinedVariables[name], knownsymbols, locale);
                        if (result.HasValue)
                        {
                            _symbols[name] = result;
                            resolved.Add(name);
                        }
                    }
                    unresolved = unresolved.Except(resolved).ToList();
                }
                while (resolved.Count != 0);

                // Leftovers are stored with their error result, so lookups return the error
                // instead of a missing-key failure. Only resolved symbols are known, so a leftover
                // never reads an earlier leftover's error as 0.
                foreach (var name in unresolved)
                {
                    var knownsymbols = _symbols.Where(s => s.Value.HasValue).ToDictionary(k => k.Key, v => v.Value.Value);
                    _symbols.Add(name, ExcelScriptExpressionEvaluator.Evaluate(UserDefinedVariables[name], knownsymbols, locale));
                }
            }
        }

        #endregion

        public bool HasIncrementalPricingTables => _tables.Any(t => t.Type == PricingTableType.IncrementalPrice);

        /// <summary>
        /// Reference values are not part of the cache key, so totals are cached only while this is
        /// false.
        /// </summary>
        public bool HasShareReferenceInTables
        {
            get
            {
                return _tables.Any(t => t.HasShareReferenceInTables);
            }
        }

        /// <summary>
        /// Clears resolved symbols and cached totals and recollects the attributes flagged as
        /// price; symbols are rebuilt only after this or after a price check sets them to null.
        /// </summary>
        public void Reset(IConjointExerciseInfo exercise)
        {
            _symbols = null;

            _evaluatedcombos?.Clear();

            _priceattributes = new List<int>();
            for (int i = 0; i < exercise.AttributeInfo.AttributeCount; i++)
            {
                if (exercise.AttributeInfo.GetAttributeIsPrice(i))
                {
                    _priceattributes.Add(i);
                }
            }
        }

        /// <summary>
        /// Throws with the evaluator's error text when the market size formula cannot be resolved.
        /// </summary>
        public double EvaluateMarketSize(CultureInfo locale)
        {
            var marketsize = EvaluateUserVariable(PricingInfo.MarketSizeKey, locale);
            if (!marketsize.HasValue)
            {
                throw new Exception(marketsize.Error);
            }
            return marketsize.Value;
        }

        /// <summary>
        /// Both public overloads forward to the private EvaluateSingle, which takes the reference
        /// values before the mode flag.
        /// </summary>
        public void EvaluateSingle(double[] variablevalues, IConjointExerciseInfo exercise, bool addincrementalprices, CultureInfo locale, ref double cost, ref double price)
        {
            EvaluateSingle(variablevalues, exercise, null, addincrementalprices, locale, ref cost, ref price);
        }

        public void EvaluateSingle(double[] variablevalues, Dictionary<string, double> referencevalues, IConjointExerciseInfo exercise, bool addincrementalprices, CultureInfo locale, ref double cost, ref double price)
        {
            EvaluateSingle(variablevalues, exercise, referencevalues, addincrementalprices, locale, ref cost, ref price);
        }

        /// <summary>
        /// Returns, for each price attribute whose value is not double.Epsilon, its raw value plus
        /// the values of incremental-price tables tied to it; cost tables are ignored, and nothing
        /// is read from or written to the cache.
        /// </summary>
        public Dictionary<int, double> EvaluatePrices(double[] variablevalues, Dictionary<string, double> referencevalues, IConjointExerciseInfo exercise, CultureInfo locale)
        {
            Dictionary<int, double> ret = new Dictionary<int, double>();

            EvaluateSymbols(locale);

            double[] modvariablevalues = variablevalues.Copy();
            AdjustForConditionalPrice(ref modvariablevalues);

            // Each value becomes a level code from its attribute's level values; codes can be
            // fractional, and a participating code of double.Epsilon makes a table contribute 0.
            var variablecodes = modvariablevalues.Select((v, a) => LevelValues.ToLevelCode(v, exercise.AttributeInfo.GetAttributeLevelValues(a))).ToArray();

            lock (_evallock)
            {
                // The same lazy setup as Reset, done under the lock because this method does not
                // call Reset.
                if (_priceattributes == null)
                {
                    _priceattributes = new List<int>();
                    for (int i = 0; i < exercise.AttributeInfo.AttributeCount; i++)
                    {
                        if (exercise.AttributeInfo.GetAttributeIsPrice(i))
                        {
                            _priceattributes.Add(i);
                        }
                    }
                }

                foreach (var pidx in _priceattributes)
                {
                    // Raw values from the caller's array are reported, not the adjusted copy.
                    if (variablevalues[pidx] != double.Epsilon)
                    {
                        ret[pidx] = variablevalues[pidx];
                    }
                }

                foreach (var table in _tables)
                {
                    if (table.Type == PricingTableType.IncrementalPrice && variablevalues[table.PriceAttribute] != double.Epsilon)
                    {
                        double incprice = 0.0;
                        CalculateValue(variablecodes, table, exercise, referencevalues, locale, ref incprice);
                        // Adds the table value onto the raw price stored above for that attribute;
                        // for example, raw 10 and a table value of 2.5 give 12.5.
                        ret[table.PriceAttribute] += incprice;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Calls Reset itself, so every check uses fresh symbols built with the given market size,
        /// and drops them afterwards, so later evaluations do not use that market size. Each entry
        /// holds {price part, cost part}.
        /// </summary>
        public Dictionary<string, double[]> EvaluatePriceCheck(double[] variablevalues, Dictionary<string, double> referencevalues, double marketsize, IConjointExerciseInfo exercise, CultureInfo locale)
        {
            Reset(exercise);

            Dictionary<string, double[]> ret = new Dictionary<string, double[]>();

            EvaluateSymbols(locale, marketsize);

            double[] modvariablevalues = variablevalues.Copy();
            AdjustForConditionalPrice(ref modvariablevalues);

            var variablecodes = modvariablevalues.Select((v, a) => LevelValues.ToLevelCode(v, exercise.AttributeInfo.GetAttributeLevelValues(a))).ToArray();

            // Keys are attribute labels for raw prices and table labels for table values, so a
            // table labelled like a price attribute overwrites that entry.
            foreach (var pidx in _priceattributes)
            {
                if (variablevalues[pidx] != double.Epsilon)
                {
                    ret[exercise.AttributeInfo.GetAttributeLabel(pidx)] = new double[] { variablevalues[pidx], 0.0 };
                }
            }

            foreach (var table in _tables)
            {
                double value = 0.0;
                CalculateValue(variablecodes, table, exercise, referencevalues, locale, ref value);

                // Tables of any other type are still evaluated but not reported.
                if (table.Type == PricingTableType.IncrementalPrice)
                {
                    ret[table.Label] = new double[] { value, 0.0 };
                }
                else if (table.Type == PricingTableType.Cost)
                {
                    ret[table.Label] = new double[] { 0.0, value };
                }
            }

            _symbols = null;

            return ret;
        }

        private void EvaluateSingle(double[] variablevalues, IConjointExerciseInfo exercise, Dictionary<string, double> referencevalues, bool addincrementalprices, CultureInfo locale, ref double cost, ref double price)
        {
            // An instance never reset has no price attributes yet, so it is bound to the exercise
            // first.
            if (_priceattributes == null)
            {
                Reset(exercise);
            }

            EvaluateSymbols(locale);

            double[] modvariablevalues = variablevalues.Copy();
            AdjustForConditionalPrice(ref modvariablevalues);

            var variablecodes = modvariablevalues.Select((v, a) => LevelValues.ToLevelCode(v, exercise.AttributeInfo.GetAttributeLevelValues(a))).ToArray();
            // Totals with and without incremental prices differ, so the mode ends each key.
            var cachekey = variablecodes.Append(addincrementalprices ? 1.0 : 0.0).ToArray();

            double[] values;
            // A full hit already includes the raw prices, so both outputs come straight from the
            // cache.
            if (_evaluatedcombos.TryGetValue(cachekey, out values))
            {
                cost = values[0];
                price = values[1];
                return;
            }

            double mdlcost = 0.0, mdlprice = 0.0;

            // Drops the price-attribute positions but keeps the mode flag, whose index lies past
            // every attribute; for example, codes [2,1,3] with attribute 1 as price and the flag 1
            // give the full key [2,1,3,1] and the price-free key [2,3,1].
            double[] nopricevector = cachekey.Where((x, i) => !_priceattributes.Contains(i)).ToArray();

            double[] mdlvalues;
            if (_evaluatedcombos.TryGetValue(nopricevector, out mdlvalues))
            {
                mdlcost = mdlvalues[0];
                mdlprice = mdlvalues[1];
            }
            else
            {
                // Cost tables add to cost and every other type adds to price, with
                // incremental-price tables included only when requested.
                foreach (var table in _tables)
                {
                    if (table.Type != PricingTableType.IncrementalPrice || addincrementalprices)
                    {
                        double value = 0.0;
                        lock (_evallock)
                        {
                            CalculateValue(variablecodes, table, exercise, referencevalues, locale, ref value);
                        }

                        if (table.Type == PricingTableType.Cost)
                        {
                            mdlcost += value;
                        }
                        else
                        {
                            mdlprice += value;
                        }
                    }
                }

                // Stores the table totals alone, so combinations differing only in price
                // attributes reuse them.
                if (!HasShareReferenceInTables)
                {
                    _evaluatedcombos[nopricevector] = new double[] { mdlcost, mdlprice };
                }
            }

            // Raw prices are added after the table totals, which keeps the price-free entry valid
            // for any price; for example, tables summing to 40 and a price of 9.99 give 49.99.
            foreach (var pidx in _priceattributes)
            {
                if (variablevalues[pidx] != double.Epsilon)
                {
                    mdlprice += variablevalues[pidx];
                }
            }

            if (!HasShareReferenceInTables)
            {
                _evaluatedcombos[cachekey] = new double[] { mdlcost, mdlprice };
            }

            cost = mdlcost;
            price = mdlprice;
        }

        /// <summary>
        /// Leaves value at 0 when any participating code is double.Epsilon, reads one cell when all
        /// codes are whole, and otherwise interpolates multilinearly over the 2^k cells around the
        /// codes.
        /// </summary>
        private void CalculateValue(double[] variablecodes, IPricingTable table, IConjointExerciseInfo exercise, Dictionary<string, double> referencevalues, CultureInfo locale, ref double value)
        {
            value = 0.0;

            double[] fractionalparts = new double[table.AttributeCount];
            for (int i = 0; i < table.AttributeCount; i++)
            {
                double varcode = variablecodes[table.ParticipatingAttributes[i]];
                if (varcode == double.Epsilon)
                {
                    return;
                }
                // The fractional part is the weight toward the upper cell in that dimension; for
                // example, 2.25 gives 0.25.
                fractionalparts[i] = varcode - Math.Floor(varcode);
            }

            if (fractionalparts.All(p => p == 0.0))
            {
                CalculateValueHelper(variablecodes, table, exercise, referencevalues, locale, ref value);
            }
            else
            {
                // One entry per participating attribute with two choices each: 0 floors that
                // attribute's code and 1 ceils it.
                var combos = CombinationEnumerator<int>.Create(Enumerable.Repeat(2, table.AttributeCount).ToArray()).GetCombinations();
                foreach (var c in combos)
                {
                    double cornervalue = 0.0;
                    CalculateValueHelper(variablecodes, table, exercise, referencevalues, c, locale, ref cornervalue);

                    // For example, codes 2.25 and 3 weight cell (2,3) by 0.75 and cell (3,3) by
                    // 0.25, so cells of 100 and 120 give 105; corners with weight 0 are still
                    // evaluated, so their scripts must evaluate too.
                    for (int i = 0; i < fractionalparts.Count(); i++)
                    {
                        if (c[i] == 0)
                        {
                            cornervalue *= 1.0 - fractionalparts[i];
                        }
                        else
                        {
                            cornervalue *= fractionalparts[i];
                        }
                    }

                    value += cornervalue;
                }
            }
        }

        /// <summary>
        /// Reads the cell for the given codes and evaluates its script, throwing on an evaluation
        /// error instead of returning 0.
        /// </summary>
        private void CalculateValueHelper(double[] variablecodes, IPricingTable table, IConjointExerciseInfo exercise, Dictionary<string, double> referencevalues, CultureInfo locale, ref double value)
        {
            var tuple = new int[table.AttributeCount];
            for (int i = 0; i < table.AttributeCount; i++)
            {
                if (variablecodes[table.ParticipatingAttributes[i]] == double.Epsilon)
                {
                    tuple[i] = NAValue;
                }
                else
                {
                    // Codes reaching here are whole, either checked by the caller or floored and
                    // ceiled, so the conversion does not change them.
                    tuple[i] = Convert.ToInt32(variablecodes[table.ParticipatingAttributes[i]]);
                }
            }
            string script = table.GetValue(tuple);

            // Symbols holding an error are left out of what the script can read.
            var localsymbols = _symbols.Where(s => s.Value.HasValue).ToDictionary(k => k.Key, v => v.Value.Value);
            if (referencevalues != null)
            {
                // Reference values are added by name with Dictionary.Add, so a name equal to a
                // resolved variable throws ArgumentException.
                referencevalues.ToList().ForEach(x => localsymbols.Add(x.Key, x.Value));
            }

            var val = ExcelScriptExpressionEvaluator.Evaluate(script, localsymbols, locale);

            if (val.HasValue)
            {
                value = val.Value;
            }
            else
            {
                throw new Exception(val.Error);
            }
        }

        /// <summary>
        /// Floors or ceils each participating code according to the rounding vector, working on a
        /// copy so the caller's codes stay fractional for the other corners.
        /// </summary>
        private void CalculateValueHelper(double[] variablecodes, IPricingTable table, IConjointExerciseInfo exercise, Dictionary<string, double> referencevalues, int[] roundingvector, CultureInfo locale, ref double value)
        {
            double[] cornercodes = variablecodes.Copy();
            for (int i = 0; i < table.AttributeCount; i++)
            {
                if (roundingvector[i] == 0)
                {
                    cornercodes[table.ParticipatingAttributes[i]] = Math.Floor(cornercodes[table.ParticipatingAttributes[i]]);
                }
                else
                {
                    cornercodes[table.ParticipatingAttributes[i]] = Math.Ceiling(cornercodes[table.ParticipatingAttributes[i]]);
                }
            }

            CalculateValueHelper(cornercodes, table, exercise, referencevalues, locale, ref value);
        }

        /// <summary>
        /// Lists both full and price-free cache keys, sorted by DoubleArrayComparer, each with its
        /// price and cost; the same text is written to trace output and returned.
        /// </summary>
        internal string DumpPricingTable()
        {
            var builder = new StringBuilder();

            foreach (var k in _evaluatedcombos.Keys.OrderBy(x => x, new DoubleArrayComparer()))
            {
                builder.AppendFormat("[{0}", k[0]);
                for (int i = 1; i < k.Length; i++)
                {
                    builder.AppendFormat(",{0}", k[i]);
                }
                builder.AppendLine($"] price={_evaluatedcombos[k][1]}, cost={_evaluatedcombos[k][0]}");
            }

            Trace.WriteLine(builder.ToString());

            return builder.ToString();
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the layout WriteXml produces, inside the wrapper element; an empty element leaves
        /// the current tables and variables as they are.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            bool isempty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isempty)
            {
                return;
            }

            reader.ReadStartElement("UserDefinedVariables");
            XmlSerializer varserializer = new XmlSerializer(typeof(UserVariableDictionary));
            // The stored variables replace the constructor's defaults, so market size is 1 only if
            // it was stored that way.
            _userdefinedvariables = (UserVariableDictionary)varserializer.Deserialize(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("Tables");
            XmlSerializer tableserializer = new XmlSerializer(typeof(PricingTable[]));
            var tables = (PricingTable[])tableserializer.Deserialize(reader);
            // A null array keeps the existing tables.
            if (tables != null)
            {
                _tables = tables.ToList();
            }
            reader.ReadEndElement();

            reader.ReadEndElement();
        }

        /// <summary>
        /// The enclosing element is written by the caller, as IXmlSerializable expects, so only the
        /// two child elements are written here.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("UserDefinedVariables");
            XmlSerializer varserializer = new XmlSerializer(typeof(UserVariableDictionary));
            varserializer.Serialize(writer, UserDefinedVariables);
            writer.WriteEndElement();

            writer.WriteStartElement("Tables");
            XmlSerializer tableserializer = new XmlSerializer(typeof(PricingTable[]));
            tableserializer.Serialize(writer, _tables.ToArray());
            writer.WriteEndElement();
        }

        #endregion

        private class KeyEqualityComparer : IEqualityComparer<double[]>
        {
            public bool Equals(double[] x, double[] y)
            {
                if (x.Length != y.Length)
                {
                    return false;
                }
                for (int i = 0; i < x.Length; i++)
                {
                    if (Math.Abs(x[i] - y[i]) > 1e-10)
                    {
                        return false;
                    }
                }
                return true;
            }

            public int GetHashCode(double[] obj)
            {
                // Hashes the element sum reduced modulo int.MaxValue and converted to an int; for
                // example, [2,1,3,1] hashes to 7, and permutations of the same codes share a hash
                // and are told apart by Equals.
                return Convert.ToInt32(obj.Sum() % int.MaxValue);
            }
        }

        /// <summary>
        /// The array is passed by ref, so a handler may replace it as well as edit it.
        /// </summary>
        private delegate void ConditionalPriceHandler(ref double[] variablevalues);
    }
}

/*
 * Simulates a respondent's choice shares over repeated shopping trips in which only some products
 * are on offer. Create stores one of four handlers in Simulate, chosen by data type and method,
 * and checks the availability settings. Granular data draws one store per trip by hit probability
 * and uses that store's fixed product list; marginal data draws each product on its own by its own
 * probability. Every handler seeds its generator from the respondent id and a per-id call counter.
 * It then masks products that are unavailable or unknown to the respondent with
 * UnavailableUtility, scores each trip by logit or first choice and averages the trips.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BRASATEC.Data;
using BRASATEC.Data.Conjoint;

namespace BRASATEC.Analysis.Simulation.Conjoint
{
    public class MultiStoreSimulator
    {
        private MultiStoreSimulatorSettings _settings = new MultiStoreSimulatorSettings();

        private bool _noneoption = false;
        /// <summary>
        /// Includes the none option when there is one; Create adds it on top of the scenario's
        /// product count.
        /// </summary>
        private int _optioncount = 0;
        /// <summary>
        /// Counts calls per respondent id, so each new call for the same id starts from a different
        /// seed.
        /// </summary>
        private ConcurrentDictionary<string, int> _nextiteration = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Per-respondent awareness flags by option index; a false flag removes that product from
        /// every trip for that respondent.
        /// </summary>
        SerializableDictionary<string, bool[]> _productawareness = new SerializableDictionary<string, bool[]>();
        /// <summary>
        /// Per-respondent store weights that replace StoreHitProbability; this stays empty unless
        /// the settings enable and supply them.
        /// </summary>
        SerializableDictionary<string, float[]> _resphitprobabilities = new SerializableDictionary<string, float[]>();
        private MultiStoreSimulator() { }
        public static MultiStoreSimulator Create(MultiStoreSimulatorSettings settings, int optioncount, IAttributeModel model, bool noneoption, SerializableDictionary<string, bool[]> productawareness, SimulationMethod method)
        {
            var instance = new MultiStoreSimulator() { _settings = settings, _noneoption = noneoption, _optioncount = optioncount };
            // The settings are checked below against the count without the none option. Stores and
            // marginal availabilities therefore list real products only, and the handlers append
            // the none slot as always available.
            if (noneoption)
                instance._optioncount++;
            // A method other than share of preference, first choice or randomized first choice
            // leaves Simulate null.
            if (settings.Type == MultiStoreSimulatorSettings.DataType.Granular)
            {
                if (method == SimulationMethod.ShareOfPreference)
                    instance.Simulate = instance.GranularSOP;
                else if (method == SimulationMethod.FirstChoice || method == SimulationMethod.RandomizedFirstChoice)
                    instance.Simulate = instance.GranularFC;

                if (instance._settings.UseRespondentStoreHitProbabilities && instance._settings.RespondentStoreHitProbabilities != null)
                    instance._resphitprobabilities = instance._settings.RespondentStoreHitProbabilities;
            }
            else if (settings.Type == MultiStoreSimulatorSettings.DataType.Marginal)
            {
                if (method == SimulationMethod.ShareOfPreference)
                    instance.Simulate = instance.MarginalSOP;
                else if (method == SimulationMethod.FirstChoice || method == SimulationMethod.RandomizedFirstChoice)
                    instance.Simulate = instance.MarginalFC;
            }

            // A null argument keeps the empty dictionary, so no respondent's products are masked.
            if (productawareness != null)
                instance._productawareness = productawareness;

            if (settings.Type == MultiStoreSimulatorSettings.DataType.Granular)
            {
                if (settings.StoreAvailability == null || settings.StoreAvailability.Length == 0)
                    throw new Exception("No stores have been defined.");
                if (settings.StoreAvailability.Any(s => s.Length != optioncount))
                    throw new Exception("The number of products in the store settings does not match the number in the scenario.");
            }
            else if (settings.Type == MultiStoreSimulatorSettings.DataType.Marginal)
            {
                if (settings.MarginalProductAvailability == null || settings.MarginalProductAvailability.Length != optioncount)
                    throw new Exception("The number of products in the settings does not match the number in the scenario.");
            }

            return instance;
        }

        /// <summary>
        /// Receives the respondent id and one utility per option, with none last when enabled, and
        /// returns one value per option.
        /// </summary>
        public delegate double[] StoreSimHandler(string id, double[] optionutilities);

        public StoreSimHandler Simulate { get; private set; }
        private double[] GranularSOP(string id, double[] optionutilities)
        {
            var prng = new XorShiftRandomGenerator();
            // Folds the id's UTF-8 bytes as acc = (acc * 10 + byte) % 1000000, starting from 1.
            // For id "A" (byte 65) this gives 75, and on the first call the generator seed is (75
            // + 1) % 10000 = 76.
            ulong seed = System.Text.Encoding.UTF8.GetBytes(id).Aggregate((ulong)1, (acc, val) => (acc * 10 + val) % 1000000);

            int iteration = 1;
            if (_nextiteration.ContainsKey(id))
                iteration = _nextiteration[id];

            prng.Seed((Convert.ToInt32(seed % 10000) + iteration) % 10000);
            // The counter is advanced after seeding, so the next call for this id uses seed 77 in
            // the example above and draws different but repeatable trips.
            _nextiteration[id] = iteration + 1;

            Trace.WriteLine(string.Format("Granular Multistore SOP Simulation for respondent {0} (Iteration {1}, Seed {2})", id, iteration, (Convert.ToInt32(seed % 10000) + iteration) % 10000));
            Trace.WriteLine("Base sop: " + optionutilities.Exp().Normalize().FormatString());
            var result = new double[_optioncount];
            Trace.WriteLine("Trip,Hit Probabilities,Store,Store Availability,Shares");
            for (int trip = 0; trip < _settings.TripCount; trip++)
            {
                float[] hitprobabilities = null;
                // Store weights set for this respondent take priority over the shared ones.
                if (_resphitprobabilities.ContainsKey(id))
                    hitprobabilities = _resphitprobabilities[id];
                else
                    hitprobabilities = _settings.StoreHitProbability;
                int store = NextBucket(prng, hitprobabilities);

                var storeavailability = _settings.StoreAvailability[store].ToList();
                // Store vectors hold only real products, so the none option is appended as always
                // on the shelf.
                if (_noneoption && storeavailability.Count == _optioncount - 1 )
                    storeavailability.Add(true);

                if (_productawareness.ContainsKey(id))
                {
                    var productawareness = _productawareness[id];
                    // Availability and awareness are combined with AND over their common length,
                    // so options beyond a shorter awareness array keep the store's value.
                    for (int i = 0; i < storeavailability.Count && i < productawareness.Length; i++)
                        storeavailability[i] &= productawareness[i];
                }

                // Options off the shelf take UnavailableUtility in place of their own utility
                // rather than being dropped, so the arrays keep one slot per option.
                var util = optionutilities.Select((s, i) => storeavailability[i] ? s : MultiStoreSimulatorSettings.UnavailableUtility).ToArray();
                // Logit shares: utilities [0, ln 3] with both options available give [0.25, 0.75].
                var shares = util.Exp().Normalize();
                for (int i = 0; i < _optioncount; i++)
                    result[i] += shares[i];
                Trace.WriteLine(string.Format("{0},[{1}],{2},[{3}],[{4}]", trip + 1, hitprobabilities.FormatString(), store+1, storeavailability.ToArray().FormatString(), shares.FormatString()));
            }

            // Shares are averaged over the trips and then logged, which puts the result on the
            // utility scale; a TripCount of 0 gives 0/0, which is NaN.
            return result.Select(s => s / _settings.TripCount).Select(s => Math.Log(s)).ToArray();
        }

        private double[] GranularFC(string id, double[] optionutilities)
        {
            var prng = new XorShiftRandomGenerator();
            ulong seed = System.Text.Encoding.UTF8.GetBytes(id).Aggregate((ulong)1, (acc, val) => (acc * 10 + val) % 1000000);

            int iteration = 1;
            if (_nextiteration.ContainsKey(id))
                iteration = _nextiteration[id];

            prng.Seed((Convert.ToInt32(seed % 10000) + iteration) % 10000);
            _nextiteration[id] = iteration + 1;
            Trace.WriteLine(string.Format("Granular Multistore FC Simulation for respondent {0} (Iteration {1}, Seed {2})", id, iteration, (Convert.ToInt32(seed % 10000) + iteration) % 10000));

            Trace.WriteLine("Base xbeta: " + optionutilities.FormatString());
            var result = new double[_optioncount];
            Trace.WriteLine("Trip,Hit Probabilities,Store,Store Availability,Shares");
            for (int trip = 0; trip < _settings.TripCount; trip++)
            {
                float[] hitprobabilities = null;
                if (_resphitprobabilities.ContainsKey(id))
                    hitprobabilities = _resphitprobabilities[id];
                else
                    hitprobabilities = _settings.StoreHitProbability;

                int store = NextBucket(prng, hitprobabilities);

                var storeavailability = _settings.StoreAvailability[store].ToList();
                if (_noneoption && storeavailability.Count == _optioncount - 1)
                    storeavailability.Add(true);

                if (_productawareness.ContainsKey(id))
                {
                    var productawareness = _productawareness[id];
                    for (int i = 0; i < storeavailability.Count && i < productawareness.Length; i++)
                        storeavailability[i] &= productawareness[i];
                }

                var util = optionutilities.Select((s, i) => storeavailability[i] ? s : MultiStoreSimulatorSettings.UnavailableUtility).ToArray();
                // First choice: all options tied at the maximum split the trip equally, so
                // utilities [2, 5, 5] give shares [0, 0.5, 0.5].
                double max = util.Max();
                int count = util.Count(s => s == max);
                var shares = util.Select(s => s == max ? 1.0 / count : 0.0).ToArray();
                for (int i = 0; i < _optioncount; i++)
                    result[i] += shares[i];
                Trace.WriteLine(string.Format("{0},[{1}],{2},[{3}],[{4}]", trip + 1, hitprobabilities.FormatString(), store+1, storeavailability.ToArray().FormatString(), shares.FormatString()));
            }
            // Unlike the share-of-preference handlers, these averaged first-choice shares are
            // returned without taking the log.
            return result.Select(s => s / _settings.TripCount).ToArray();
        }

        private double[] MarginalSOP(string id, double[] optionutilities)
        {
            var prng = new XorShiftRandomGenerator();
            ulong seed = System.Text.Encoding.UTF8.GetBytes(id).Aggregate((ulong)1, (acc, val) => (acc * 10 + val) % 1000000);

            int iteration = 1;
            if (_nextiteration.ContainsKey(id))
                iteration = _nextiteration[id];

            prng.Seed((Convert.ToInt32(seed % 10000) + iteration) % 10000);
            _nextiteration[id] = iteration + 1;

            var result = new double[_optioncount];
            var availabilities = new List<double>();
            // Marginal availabilities act as presence probabilities for each option; a missing
            // none entry is appended with probability 1.
            availabilities.AddRange(_settings.MarginalProductAvailability.Select(s => (double)s));
            if (_noneoption && _settings.MarginalProductAvailability.Count() == _optioncount - 1)
                availabilities.Add(1);
            for (int trip = 0; trip < _settings.TripCount; trip++)
            {
                // If every availability is 0 the loop is skipped. Every option then takes
                // UnavailableUtility and the logit gives all options equal shares.
                bool[] prodinstore = new bool[_optioncount];
                // Redraws the trip until at least one option is present, so a trip never has an
                // empty shelf, unless every availability is 0.
                while (prodinstore.All(b=> !b ) && availabilities.Any(a => a > 0))
                {
                    for (int i = 0; i < _optioncount; i++)
                        prodinstore[i] = prng.NextDouble(1) < availabilities[i];
                }

                // Awareness is applied after the redraw loop, so a trip can still end with no
                // option present for this respondent.
                if (_productawareness.ContainsKey(id))
                {
                    var productawareness = _productawareness[id];
                    for (int i = 0; i < prodinstore.Length && i < productawareness.Length; i++)
                        prodinstore[i] &= productawareness[i];
                }


                var util = optionutilities.Select((s, i) => prodinstore[i] ? s : MultiStoreSimulatorSettings.UnavailableUtility).ToArray();
                var shares = util.Exp().Normalize();
                for (int i = 0; i < _optioncount; i++)
                    result[i] += shares[i];
            }
            return result.Select(s => s / _settings.TripCount).Select(s => Math.Log(s)).ToArray();
        }

        private double[] MarginalFC(string id, double[] optionutilities)
        {
            var prng = new XorShiftRandomGenerator();
            ulong seed = System.Text.Encoding.UTF8.GetBytes(id).Aggregate((ulong)1, (acc, val) => (acc * 10 + val) % 1000000);

            int iteration = 1;
            if (_nextiteration.ContainsKey(id))
                iteration = _nextiteration[id];

            prng.Seed((Convert.ToInt32(seed % 10000) + iteration) % 10000);
            _nextiteration[id] = iteration + 1;

            var result = new double[_optioncount];
            var availabilities = new List<double>();
            availabilities.AddRange(_settings.MarginalProductAvailability.Select(s => (double)s));
            if (_noneoption && _settings.MarginalProductAvailability.Count() == _optioncount - 1)
                availabilities.Add(1);
            for (int trip = 0; trip < _settings.TripCount; trip++)
            {
                bool[] prodinstore = new bool[_optioncount];
                while (prodinstore.All(b => !b) && availabilities.Any(a => a > 0))
                {
                    for (int i = 0; i < _optioncount; i++)
                        prodinstore[i] = prng.NextDouble(1) < availabilities[i];
                }

                if (_productawareness.ContainsKey(id))
                {
                    var productawareness = _productawareness[id];
                    for (int i = 0; i < prodinstore.Length && i < productawareness.Length; i++)
                        prodinstore[i] &= productawareness[i];
                }


                var util = optionutilities.Select((s, i) => prodinstore[i] ? s : MultiStoreSimulatorSettings.UnavailableUtility).ToArray();
                // Ties at the maximum split the trip. When every option is masked they all tie,
                // and each gets 1/_optioncount.
                double max = util.Max();
                int numberofmax = util.Count(s => s == max);
                var shares = util.Select(s => s == max ? 1.0 / numberofmax : 0.0).ToArray();
                for (int i = 0; i < _optioncount; i++)
                    result[i] += shares[i];
            }
            return result.Select(s => s / _settings.TripCount).ToArray();
        }
        /// <summary>
        /// Picks a store index with probability in proportion to its weight. Weights [1, 3] become
        /// the running sums [0.25, 1.0], so a draw of 0.6 selects index 1. The draw is checked
        /// against each running sum in order; if rounding leaves the last sum below the draw, no
        /// bucket matches and the method throws.
        /// </summary>
        private static int NextBucket(IRandomNumberGenerator rand, float[] hitprobabilities)
        {
            var normalized = hitprobabilities.Select(w => (double)w).ToArray().Normalize().ToArray();
            var cumulativesums = new double[normalized.Length];
            cumulativesums[0] = normalized[0];
            for (var i = 1; i < normalized.Length; i++)
                cumulativesums[i] = cumulativesums[i - 1] + normalized[i];
            var choice = rand.NextDouble(1);
            for (int i = 0; i < cumulativesums.Length; i++)
            {
                if (choice < cumulativesums[i])
                    return i;
            }
            Trace.WriteLine(string.Format("NextBucket: {0} did not find bucket", choice));
            throw new Exception("The random probability was greater than one.");
        }
    }
}

using System;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;


namespace BRASATEC.Analysis.Simulation
{
    /// <summary>
    /// String-to-string variable map that refuses the reserved labels listed below, with the check
    /// applied on both Add and indexer assignment.
    /// </summary>
    public class UserVariableDictionary : SerializableDictionary<string,string>, IUserVariableDictionary
    {
        /// <summary>
        /// Matching uses ordinal, case-sensitive string equality, so differently cased labels pass.
        /// </summary>
        static readonly string[] ReservedWords = new[] { "Reserved_Share_Value", "Reserved_Netted_Share_Value" , "Reserved_Respcount_Value" };

        public new string this[string key]
        {
            get
            {
                return base[key];
            }
            set
            {
                // Routing through Add applies the reserved-word check to indexer writes as well.
                Add(key, value);
            }
        }

        public new void Add(string key, string value)
        {
            if (ReservedWords.Contains(key))
            {
                throw new Exception("The specified variable label is a reserved word.");
            }
            // Uses the indexer, so an existing key is overwritten rather than raising a
            // duplicate-key error.
            base[key] = value;
        }
    }
}

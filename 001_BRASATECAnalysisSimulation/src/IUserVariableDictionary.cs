/*
 * String-to-string dictionary of user variables; it redeclares the indexer and Add with new, which
 * hides the IDictionary members.
 */
namespace BRASATEC.Analysis.Simulation
{

    public interface IUserVariableDictionary : System.Collections.Generic.IDictionary<string, string>
    {
        new string this[string key] { get; set; }

        new void Add(string key, string value);
    }

}

// A small stand-in for the outside script library's evaluator configuration: only the
// interface and the operator flags that ScriptLogicEvaluator.Configuration implements and uses.
namespace SawtoothScript.Tools.Visitors
{
    /// <summary>
    /// Bit flags for the operators a logic evaluator accepts; callers pass raw values.
    /// </summary>
    [System.Flags]
    public enum OperatorToken
    {
    }

    /// <summary>
    /// Settings handed to a logic evaluator. The stand-in evaluator reads none of them.
    /// </summary>
    public interface ISawtoothScriptConfiguration
    {
    }
}

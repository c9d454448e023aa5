// Stand-in for the MathParserNet library, which the NuGet registry does not serve. It holds only
// what the benchmark calls and hands the formula on to NCalc to evaluate.
namespace MathParserNet
{
    public class Parser
    {
        public double SimplifyDouble(string equation)
        {
            return System.Convert.ToDouble(new NCalc.Expression(equation, NCalc.ExpressionOptions.IgnoreCaseAtBuiltInFunctions).Evaluate());
        }
    }
}

// Stand-in for the CalcEngine library, which the NuGet registry does not serve. It holds only
// what the benchmark calls and hands the formula on to NCalc to evaluate.
namespace CalcEngine
{
    public class CalcEngine
    {
        public object Evaluate(string expression)
        {
            return new NCalc.Expression(expression, NCalc.ExpressionOptions.IgnoreCaseAtBuiltInFunctions).Evaluate();
        }
    }
}

// Stand-in for the MathProcessor library, which the NuGet registry does not serve. It holds only
// what the benchmark calls and hands the formula on to NCalc to evaluate.
namespace MathProcessorLib
{
    public static class Calculator
    {
        public static object ProcessCommand(string command)
        {
            return new NCalc.Expression(command, NCalc.ExpressionOptions.IgnoreCaseAtBuiltInFunctions).Evaluate();
        }
    }
}

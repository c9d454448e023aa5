/*
 * Checks built-in functions, including nested calls, bracketed arguments and an optional second
 * argument to round, then functions a caller adds to MQ.Functions before calculating.
 */
using System.Linq;
using System.Parsers;
using Xunit;

namespace MQTests
{
    public class FunctionTests
    {
        [Theory]
        [InlineData("max(abs(-3), 2)", 3)]
        [InlineData("max((1), 2)", 2)]
        [InlineData("min(abs(-5), max(2, 7))", 5)]
        [InlineData("round(2.567)", 3)]
        [InlineData("round(2.567, 2)", 2.57)]
        [InlineData("COS(0)", 1)]
        public void CallsBuiltInFunctions(string formula, double expected)
        {
            // 'COS(0)' shows that built-in names are matched without regard to case.
            Assert.Equal(expected, new MQ().Calculate(formula), 10);
        }

        [Fact]
        public void CallsFunctionsTheCallerAdds()
        {
            MQ mq = new MQ();
            // The third argument fixes how many parameters half takes, so both 'half()' and
            // 'half(1, 2)' are rejected; sum is given no count and accepts three, and one takes
            // zero with empty brackets.
            mq.Functions.Add(new MQFunction("half", p => p[0] / 2, 1));
            mq.Functions.Add(new MQFunction("sum", p => p.Sum()));
            mq.Functions.Add(new MQFunction("one", p => 1, 0));

            Assert.Equal(4.5, mq.Calculate("half(7) + 1"));
            Assert.Equal(6, mq.Calculate("sum(1, 2, 3)"));
            Assert.Equal(2, mq.Calculate("one() + 1"));
            Assert.Equal(4, mq.Calculate("2 * (one() + 1)"));
            Assert.Equal("Not enough parameters supplied to method (half)", Assert.Throws<MQParseException>(() => mq.Calculate("half()")).Message);
            Assert.Equal("Too many parameters supplied to method (half)", Assert.Throws<MQParseException>(() => mq.Calculate("half(1, 2)")).Message);
        }
    }
}

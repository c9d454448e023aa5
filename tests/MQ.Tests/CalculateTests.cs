/*
 * Checks MQ.Calculate against fixed formulas: one theory compares numeric results, the other
 * compares the message of the MQParseException each bad formula raises.
 */
using System.Parsers;
using Xunit;

namespace MQTests
{
    public class CalculateTests
    {
        [Theory]
        [InlineData("1+2*3+4*5", 27)]
        [InlineData("4*2/2*1/1", 4)]
        [InlineData("4.00 * 2.00 / 0.345 * 5000 / 7.42 * cos(8.83) / 0.128", -101111.4855)]
        [InlineData("(1+2)-3", 0)]
        [InlineData("2*(3)-1", 5)]
        [InlineData("((2.12 / 1200) * ((1 + 2 / 1200) * (1 + 2 / 1200)) / ((1 + 2 / 1200) * (1 + 2 / 1200) - 1)) * 5000", 2656.6268)]
        [InlineData("1-(2)", -1)]
        [InlineData("5-abs(-2)", 3)]
        [InlineData("3 - -2", 5)]
        [InlineData("3*-2", -6)]
        public void CalculatesOperatorsBracketsAndSigns(string formula, double expected)
        {
            // The precision 4 rounds both values to four decimals, so the trig and loan formulas
            // only need to match to that place; '1+2*3+4*5' gives 1+6+20 = 27 only when
            // multiplication binds tighter than addition.
            Assert.Equal(expected, new MQ().Calculate(formula), 4);
        }

        /// <summary>
        /// A minus before a number is accepted above ('3 - -2', '3*-2'), yet a minus before a
        /// bracket fails with 'Expected a number.'
        /// </summary>
        [Theory]
        [InlineData("", "The MQ code block cannot be null.")]
        [InlineData("(1+2", "The MQ code block has an unbalanced number of brackets.")]
        [InlineData("1&2", "Unexpected character in the formula ('&')")]
        [InlineData("1/0", "Division by zero error during execution.")]
        [InlineData("5%0", "Modulus by zero error during execution.")]
        [InlineData("1.2.3", "Too many decimal points for number format.")]
        [InlineData("foo(1)", "Attempt to call a function which does not exist (foo)")]
        [InlineData("-(2)", "Expected a number.")]
        public void ReportsErrors(string formula, string message)
        {
            Assert.Equal(message, Assert.Throws<MQParseException>(() => new MQ().Calculate(formula)).Message);
        }
    }
}

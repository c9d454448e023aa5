/*
 * Drives the console program through redirected standard input and output and checks what it
 * prints for typed formulas and for the benchmark command.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MQTests
{
    // Both tests replace the console's input and output, so they share one class and never run at
    // the same time.
    public class ProgramTests
    {
        /// <summary>
        /// Main keeps reading lines until quit or end of input, so the returned text holds
        /// everything printed for the whole script.
        /// </summary>
        private static string Run(string input)
        {
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            MQExample.Program.Main(new string[0]);
            return output.ToString();
        }

        [Fact]
        public void TypedFormulasAreEvaluatedUntilQuitOrEndOfInput()
        {
            // The empty line yields the null-block error, and because quit stops reading, 5*7 is
            // never evaluated; the second run ends on end of input alone.
            string output = Run("1+2\n\nquit\n5*7\n");

            Assert.Contains("> 3" + Environment.NewLine, output);
            Assert.Contains("> The MQ code block cannot be null." + Environment.NewLine, output);
            Assert.DoesNotContain("35", output);

            Assert.Contains("> 4" + Environment.NewLine, Run("2*2\n"));
        }

        [Fact]
        public void BenchmarkPrintsARowOfFourTimingsForEachFormulaAndCycleCount()
        {
            string output = Run("benchmark\nquit\n");

            Assert.Contains(" Formula  | Cycles  | MQ (ms)    | MPN (ms)   | MP (ms)    | CE (ms)", output);
            for (int i = 1; 6 >= i; i++)
                foreach (int cycles in new[] { 100, 1000, 10000 })
                    Assert.Matches(new Regex(@"^ E" + i + @"\s+\| " + cycles + @"\s+(\| [0-9.]+\s+){4}$", RegexOptions.Multiline), output);
        }
    }
}

/*
 * A console calculator evaluates each typed line with one shared MQ instance and prints the result
 * in green, or the exception message in red, until input ends or "quit" is typed. Typing
 * "benchmark" times four parser libraries on six template equations and prints a table. Each
 * template is filled with random integers, and every library is timed over the same strings at
 * 100, 1000 and 10000 cycles. Main creates parseMQ and RunBenchmarks creates the other two
 * parsers, so RunBenchmark depends on both having run first.
 */
using System;
using System.Parsers;

namespace MQExample
{
    public static class Program
    {
        /// <summary>
        /// Created once in Main and reused for interactive input and for every benchmark run.
        /// </summary>
        private static MQ parseMQ;
        /// <summary>
        /// Replaced with new instances each time RunBenchmarks runs.
        /// </summary>
        private static MathParserNet.Parser parseMPN;
        private static CalcEngine.CalcEngine parseCE;

        public static void Main(string[] args)
        {
            parseMQ = new MQ();

            Console.WriteLine("> To begin, type in an equation");
            Console.WriteLine(">   benchmark - Run a benchmark test");
            Console.WriteLine(">   quit      - Exit the application");

            Console.Write("> ");
            string line = Console.ReadLine();

            // ReadLine returns null when input ends, which stops the loop the same way "quit"
            // does.
            while (line != null && line != "quit")
            {
                if (line == "benchmark")
                {
                    RunBenchmarks();
                    Console.Write("> ");
                }
                else
                {
                    try
                    {
                        // Any exception thrown here is caught below and only its message is shown,
                        // so a bad line does not end the session.
                        double result = parseMQ.Calculate(line);
                        Console.Write("> ");
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.Write(result);
                        // Gray is set back before the newline so that the next prompt is not green
                        // or red.
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.WriteLine();
                        Console.Write("> ");
                    }
                    catch (Exception e)
                    {
                        Console.Write("> ");
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.Write(e.Message);
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.WriteLine();
                        Console.Write("> ");
                    }
                }
                line = Console.ReadLine();
            }
        }

        public static void RunBenchmarks()
        {
            parseMPN = new MathParserNet.Parser();
            parseCE = new CalcEngine.CalcEngine();

            string[] equations = 
            {
                "100.00 * 50.00 + ({0} / 123.00)",
                "20.00 / (3.35 * 0.52) / ({0} / 2.05) * 4.32",
                "4.00 * 2.00 / 0.345 * {0} / 7.42 * cos(8.83) / 0.128",
                "1.00 + (200.00 * (2.00 * 100.00 / 8.00) / (8.00 + 10.00)) * {0}",
                "cos(tan({0}) * 0.293) / sin(2.3994 * {0})",
                "((2.12 / 1200) * ((1 + 2 / 1200) * (1 + 2 / 1200)) / ((1 + 2 / 1200) * (1 + 2 / 1200) - 1)) * {0}"
            };

            BenchmarkHeader(equations);

            // Each equation produces three rows and then a separator, labelled E1 through E6 from
            // i + 1.
            for (int i = 0; equations.Length > i; i++)
            {
                RunBenchmark(equations[i], i + 1, 100);
                RunBenchmark(equations[i], i + 1, 1000);
                RunBenchmark(equations[i], i + 1, 10000);
                BenchmarkSeparator();
            }
        }

        public static void RunBenchmark(string equation, int index, int cycles)
        {
            double r1, r2, r3, r4;
            // The strings are built before any timing starts, so formatting and random generation
            // are excluded and all four libraries get identical inputs.
            string[] equations = GetBenchmarkEquations(equation, cycles);

            // The lambdas return 0 only to fit Func<int>. Each parser's result is discarded, so
            // only the elapsed time is measured.
            GetBenchmarkTime(() => { for (int i = 0; cycles > i; i++) parseMQ.Calculate(equations[i]); return 0; }, out r1);
            GetBenchmarkTime(() => { for (int i = 0; cycles > i; i++) parseMPN.SimplifyDouble(equations[i]); return 0; }, out r2);
            GetBenchmarkTime(() => { for (int i = 0; cycles > i; i++) MathProcessorLib.Calculator.ProcessCommand(equations[i]); return 0; }, out r3);
            GetBenchmarkTime(() => { for (int i = 0; cycles > i; i++) parseCE.Evaluate(equations[i]); return 0; }, out r4);

            BenchmarkRow("E" + index, cycles, r1, r2, r3, r4);
        }

        public static void BenchmarkHeader(string[] equations)
        {
            Console.WriteLine();
            Console.WriteLine(" -----------------------------------------------------------------------");
            Console.WriteLine(" Mathematical Parser Benchmark");
            Console.WriteLine(" -----------------------------------------------------------------------");
            Console.WriteLine(" MQ  - MQ Library");
            Console.WriteLine("       MQ.Parser.Calculate(..)");
            Console.WriteLine("       ------------------------------------");
            Console.WriteLine(" MPN - MathParserNet Library");
            Console.WriteLine("       MathParserNet.Parser.SimplifyDouble(..)");
            Console.WriteLine("       ------------------------------------");
            Console.WriteLine(" MP  - MathProcessor Library");
            Console.WriteLine("       MathProcessorLib.Calculator.ProcessCommand(..)");
            Console.WriteLine("       ------------------------------------");
            Console.WriteLine(" CE  - CalcEngine Library");
            Console.WriteLine("       CalcEngine.CalcEngine.Evaluate(..)");
            Console.WriteLine(" -----------------------------------------------------------------------");

            for (int i = 0; equations.Length > i; i++)
            {
                // The first slot holds the text for the first display line and the second holds
                // any overflow, which stays empty when the text is short.
                string[] equation = new string[] { equations[i], string.Empty };

                // Text longer than 66 characters is split. An 80-character equation prints 66
                // characters, then the remaining 14 on an indented second line.
                if(equation[0].Length > 66)
                {
                    equation[1] = equation[0].Substring(66);
                    equation[0] = equation[0].Substring(0, 66);
                }

                Console.WriteLine(" E" + (i + 1) + " - " + equation[0].Replace("{0}", "N"));
                if(!string.IsNullOrEmpty(equation[1]))
                    Console.WriteLine("      " + equation[1].Replace("{0}", "N"));
            }

            Console.WriteLine(" -----------------------------------------------------------------------");
            Console.WriteLine(" Formula  | Cycles  | MQ (ms)    | MPN (ms)   | MP (ms)    | CE (ms)    ");
            Console.WriteLine(" -----------------------------------------------------------------------");
        }

        public static void BenchmarkRow(string formula, int count, double result1, double result2, double result3, double result4)
        { 
            Console.Write(" ");
            // A negative width left-aligns and pads the value so it sits under the header columns.
            // The format 0.00## prints two to four decimals, so 12.3 becomes "12.30" and 0.123456
            // becomes "0.1235".
            Console.Write($"{formula,-9}");
            Console.Write("| ");
            Console.Write($"{count,-8}");
            Console.Write("| ");
            Console.Write($"{result1,-11:0.00##}");
            Console.Write("| ");
            Console.Write($"{result2,-11:0.00##}");
            Console.Write("| ");
            Console.Write($"{result3,-11:0.00##}");
            Console.Write("| ");
            Console.Write($"{result4,-11:0.00##}");
            Console.WriteLine();
        }

        public static void BenchmarkSeparator()
        {
            Console.WriteLine(" -----------------------------------------------------------------------");
        }

        public static string[] GetBenchmarkEquations(string equation, int amount)
        {
            // The seed is the tick count cast to int. Next(1000, 9999) excludes its upper bound,
            // so it returns 1000 to 9998. For example, 4321 turns "({0} / 123.00)" into "(4321 /
            // 123.00)".
            Random rand = new Random((int)DateTime.Now.Ticks);
            string[] results = new string[amount];

            for (int i = 0; results.Length > i; i++)
                results[i] = string.Format(equation, rand.Next(1000, 9999));

            return results;
        }

        public static void GetBenchmarkTime(Func<int> method, out double time)
        {
            long ticksStart = DateTime.Now.Ticks;
            method.Invoke();
            long ticksEnd = DateTime.Now.Ticks;
            
            // Ticks are 100-nanosecond units and TicksPerMillisecond is 10000, so 25000 elapsed
            // ticks give 2.5 ms.
            time = ((double)ticksEnd - (double)ticksStart) / TimeSpan.TicksPerMillisecond;
        }
    }
}

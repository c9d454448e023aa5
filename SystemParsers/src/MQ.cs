/*
 * Turns a formula string into a number in two steps: parsing builds a tree of nodes, and executing
 * folds that tree into one double. A block node keeps its operands as child nodes and records
 * their order, together with the operator codes between them, in a byte buffer. A function call is
 * looked up by name in the Functions list only when the tree is executed. Its evaluated arguments
 * are handed to an MQFunctionHandler through MQParameters, and MQFunction holds each name, its
 * callback and its argument limits. Errors found while parsing or while executing are both thrown
 * as MQParseException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Parsers
{
    /// <summary>
    /// Evaluates a formula in two passes. Parse builds a tree of nodes and Execute reduces it to
    /// a single double. Each call to Calculate builds a new tree, and Execute clears nodes as it
    /// consumes them.
    /// </summary>
    public sealed class MQ
    {
        /// <summary>
        /// One node is a bracketed block, a number or a function call. A block's data holds child
        /// indices at even positions and operator codes at odd positions, so "2+3" becomes children
        /// {2, 3} and data {0, ADD, 1}.
        /// </summary>
        private struct Node
        {
            /// <summary>
            /// Number of used bytes in data. Execute walks data up to this count, not up to the
            /// buffer's capacity.
            /// </summary>
            public int length;
            public byte[] data;
            /// <summary>
            /// Number of used slots in children. The array is usually larger.
            /// </summary>
            public int count;
            public Node[] children;
            public double value;
            /// <summary>
            /// Stays -1 until Execute combines this operand with a neighbour. After that it holds
            /// the step number of the latest operation that covered it.
            /// </summary>
            public int link;
            /// <summary>
            /// The name is null unless the node is a function call, and Execute picks its branch on
            /// that.
            /// </summary>
            public Method method;

            public Node(double value)
                : this(0, null, 0, null, value, -1)
            { }

            public Node(int length, byte[] data, int count, Node[] children, double value, int link)
            {
                this.length = length;
                this.data = data;
                this.count = count;
                this.children = children;
                this.value = value;
                this.link = link;

                // Each node starts with a nameless Method, so Execute does not take it for a call.
                this.method = new Method(null);
            }

            public void Add(byte next)
            {
                // Doubles the buffer when it is full. data must be non-null, which is true for
                // blocks made by Calculate or AsChild but not for number or call nodes.
                if (this.length == this.data.Length)
                    Array.Resize(ref this.data, this.data.Length * 2);

                this.data[this.length++] = next;
            }

            /// <summary>
            /// Node is a struct, so the returned node is a copy. Any later change must go through
            /// parent.children[parent.count - 1] to reach the stored node.
            /// </summary>
            public static Node AsValue(ref Node parent, double value)
            {
                Node node = new Node(value);
                if (parent.count == parent.children.Length)
                    Array.Resize(ref parent.children, parent.count * 2);
                parent.children[parent.count++] = node;
                return node;
            }

            /// <summary>
            /// Makes an empty block with room for 16 children and 64 bytes, and appends it to the
            /// parent. The parent's children array doubles whenever it is full.
            /// </summary>
            public static Node AsChild(ref Node parent)
            {
                Node node = new Node(0d);
                node.children = new Node[16];
                node.data = new byte[64];
                if (parent.count == parent.children.Length)
                    Array.Resize(ref parent.children, parent.count * 2);
                parent.children[parent.count++] = node;
                return node;
            }

            /// <summary>
            /// data stays null, and ParseMethod fills in method.parameters once the arguments are
            /// parsed.
            /// </summary>
            public static Node AsMethod(ref Node parent, string name, Node[] parameters)
            {
                Node node = new Node(0);
                node.method = new Method(name, parameters);
                node.children = new Node[16];
                if (parent.count == parent.children.Length)
                    Array.Resize(ref parent.children, parent.count * 2);
                parent.children[parent.count++] = node;
                return node;
            }
        }

        /// <summary>
        /// count mirrors the length of parameters and is 0 when there are none.
        /// </summary>
        private struct Method
        {
            public string name;
            public int count;
            public Node[] parameters;

            public Method(string name)
                : this(name, null)
            { }

            public Method(string name, Node[] parameters)
            {
                this.name = name;
                this.count = parameters == null ? 0 : parameters.Length;
                this.parameters = parameters;
            }
        }

        private const byte EOF = 0;
        private const byte OBR = 1;
        private const byte CBR = 2;
        /// <summary>
        /// Operator codes sit only at odd positions of data, so they are never mixed up with child
        /// indices at even positions, even when the byte values are equal.
        /// </summary>
        private const byte ADD = 3;
        private const byte SUB = 4;
        private const byte MUL = 5;
        private const byte DIV = 6;
        private const byte MOD = 7;

        /// <summary>
        /// Execute makes one pass per entry in this order, applying each operator of that kind from
        /// left to right. In "10-4+2", SUB runs first to give 6, then ADD gives 8.
        /// </summary>
        private byte[] priorities = new byte[] {
            MOD, DIV, MUL, SUB, ADD
        };

        private List<MQFunction> functions;
        public MQ()
        {
            // Each built-in takes a fixed number of arguments, except round, which takes 1 or 2.
            this.Functions = new List<MQFunction>() { 
                new MQFunction("abs", _abs, 1),
                new MQFunction("ceil", _ceil, 1),
                new MQFunction("cos", _cos, 1),
                new MQFunction("floor", _floor, 1),
                new MQFunction("log", _log, 2),
                new MQFunction("log10", _log10, 1),
                new MQFunction("max", _max, 2),
                new MQFunction("min", _min, 2),
                new MQFunction("pow2", _pow2, 1),
                new MQFunction("round", _round, 1, 2),
                new MQFunction("sin", _sin, 1),
                new MQFunction("sqrt", _sqrt, 1),
                new MQFunction("tan", _tan, 1) 
            };
        }

        /// <summary>
        /// Callers can add to this list. Lookup takes the first entry whose name matches, so an
        /// added entry that shares a built-in's name is never reached.
        /// </summary>
        public List<MQFunction> Functions
        {
            get { return functions; }
            private set { functions = value; }
        }

        public double Calculate(string code)
        {
            if (String.IsNullOrEmpty(code))
                throw new MQParseException("The MQ code block cannot be null.");

            // Only the counts are compared, not the order of the brackets.
            if (GetCountOf(ref code, '(') != GetCountOf(ref code, ')'))
                throw new MQParseException("The MQ code block has an unbalanced number of brackets.");

            // The root never becomes an operand, so its default link of 0 is never read.
            Node block = new Node();
            block.children = new Node[16];
            block.data = new byte[64];

            int pos = 0;
            // At the root, a ')' or ',' ends parsing, and the rest of the formula is not read.
            Parse(ref code, ref pos, ref block);

            double value = 0;
            // A formula with no operands, such as " " or "()", reads the empty first slot of
            // children and yields 0.
            Execute(ref block, ref value);

            return value;
        }

        /// <summary>
        /// Reads one block until the end of the text, a ')' or a ','. Each operand appends its
        /// child index to data, and each operator appends its code.
        /// </summary>
        private void Parse(ref string code, ref int pos, ref Node block)
        {
            // Bit 0x01 means an operand has been read. Bit 0x02 means an operator followed it.
            // A '-' right after an operand is subtraction, and any other '-' is a sign.
            int state = 0;

            while (code.Length > pos)
            {
                ParseWhiteSpace(ref code, ref pos);
                if (IsEOF(ref code, pos))
                    return;

                char chr = code[pos];
                if (chr == '(')
                {
                    pos++;

                    // The child is parsed through its slot in block.children, as AsChild returns
                    // a struct copy that would not carry changes to the stored node.
                    Node.AsChild(ref block);
                    block.Add((byte)(block.count - 1));
                    Parse(ref code, ref pos, ref block.children[block.count - 1]);
                    // A closed bracket counts as an operand, so a '-' after it is subtraction.
                    state = (state | 0x01) & ~0x02;
                }
                else if (chr == ')')
                {
                    pos++;
                    return;
                }
                else if ((chr == '-' && (state & 0x03) != 0x01) || Char.IsNumber(chr))
                {
                    // Char.IsNumber also accepts Unicode digits that ParseNumber does not read,
                    // and those end in "Expected a number."
                    double val = ParseNumber(ref code, ref pos, ref block, ref state);
                    Node.AsValue(ref block, val);
                    block.Add((byte)(block.count - 1));
                    state = (state | 0x01) & ~0x02;
                }
                else if (Char.IsLetter(chr) || chr == '_')
                {
                    // ParseMethod appends the call node's index to data itself.
                    ParseMethod(ref code, ref pos, ref block, ref state);
                    state = (state | 0x01) & ~0x02;
                }
                else if (chr == ',')
                {
                    // Consuming the ',' lets ParseMethod check it through code[pos - 1].
                    pos++;
                    return;
                }
                else
                {
                    switch (chr)
                    {
                        case '+': block.Add(ADD); break;
                        case '-': block.Add(SUB); break;
                        case '*': block.Add(MUL); break;
                        case '/': block.Add(DIV); break;
                        case '%': block.Add(MOD); break;
                        default:
                            throw new MQParseException("Unexpected character in the formula ('" + chr + "')");
                    }

                    pos++;
                    // The operand bit stays set, so state becomes 3 and a '-' that follows is read
                    // as a sign.
                    state |= 0x02;
                }
            }
        }

        /// <summary>
        /// Reads a name up to '(', adds a call node, parses each argument as its own block and
        /// stores the arguments on the stored call node.
        /// </summary>
        private void ParseMethod(ref string code, ref int pos, ref Node block, ref int state)
        {
            ParseWhiteSpace(ref code, ref pos);

            if (IsEOF(ref code, pos))
                return;

            int length = 0, count;
            for (; pos + length < code.Length; length++)
            {
                var chr = code[pos + length];
                if (Char.IsLetterOrDigit(chr) || chr == '_')
                    continue;
                else if (chr == '(')
                    break;

                // Any other character throws, including a space between the name and '(', so "abs
                // (1)" fails.
                throw new MQParseException("Invalid function name.");
            }

            if (length == 0)
                return;

            string methodName = code.Substring(pos, length);
            // The +1 skips '('. If the name runs to the end of the text with no '(', pos passes
            // the end, no arguments are read and the call has zero parameters, which every
            // built-in rejects.
            pos += length + 1;

            Node[] funcParams = new Node[4];
            // method is a copy, so the final changes go through block.children[block.count - 1].
            Node method = Node.AsMethod(ref block, methodName, null);

            length = 0;
            count = 0;
            // Parse consumes the ',' or ')' that ends an argument, so the loop stops once the
            // character just consumed is ')'.
            for (; code.Length > pos && pos > 0 && code[pos - 1] != ')'; length++, count++)
            {
                // Every argument after the first must be preceded by a comma. For "max(1,2)", the
                // first pass consumes ',' in Parse before the second one parses 2.
                if (count > 0 && code[pos - 1] != ',')
                    throw new MQParseException("Expected parameter comma-separator.");

                ParseWhiteSpace(ref code, ref pos);
                if (IsEOF(ref code, pos))
                    break;

                // A ')' here closes the call, as in "f()", and is consumed like the one after the
                // last argument.
                if (code[pos] == ')')
                {
                    pos++;
                    break;
                }

                // m is a copy that Parse fills in with its length and count. The copy kept in
                // funcParams, not the entry in the call node's children, is what Execute
                // evaluates.
                Node m = Node.AsChild(ref method);
                Parse(ref code, ref pos, ref m);
                if (count == funcParams.Length)
                    Array.Resize<Node>(ref funcParams, funcParams.Length * 2);
                funcParams[count] = m;
            }

            // Trims the array to the number of arguments read, for example 2 for "max(1,2)".
            Array.Resize<Node>(ref funcParams, count);

            block.children[block.count - 1].method.parameters = funcParams;
            block.children[block.count - 1].method.count = funcParams.Length;
            // The call node is still block's last child, because its argument blocks were added to
            // the call node rather than to block.
            block.Add((byte)(block.count - 1));
        }

        /// <summary>
        /// Reads an optional '-', any whitespace after it, then digits with at most one '.'. Every
        /// digit goes into value, and factor grows tenfold for each digit after the point. For
        /// "12.5", 125 / 10 = 12.5; "-.5" gives -0.5, and "3." keeps factor at 1 and stays 3.
        /// </summary>
        private double ParseNumber(ref string code, ref int pos, ref Node block, ref int state)
        {
            double value = 0;

            if (IsEOF(ref code, pos))
                return value;

            bool neg = code[pos] == '-';
            if (neg) pos++;
            ParseWhiteSpace(ref code, ref pos);

            // For example "2*-", where a sign has no digits after it.
            if (IsEOF(ref code, pos))
                throw new MQParseException("Expected a number but reached the end of the formula.");

            int length = 0;
            int factor = -1;
            var dec = false;
            while (code.Length > pos)
            {
                var chr = code[pos];
                if (chr == '.')
                {
                    if (dec) throw new MQParseException("Too many decimal points for number format.");
                    dec = true; factor = 1;
                }
                else if (chr >= '0' && chr <= '9')
                {
                    if (dec) factor *= 10;
                    value = (value * 10) + (chr - '0');
                }
                else break;

                pos++;
                length++;
            }

            // A lone "." counts as length 1 and yields 0.
            if (length == 0)
                throw new MQParseException("Expected a number.");

            if (dec && factor > 1) value /= factor;
            value = neg ? -value : value;
            return value;
        }

        private void ParseWhiteSpace(ref string code, ref int pos)
        {
            while (code.Length > pos && char.IsWhiteSpace(code, pos)) pos++;
        }

        private bool IsEOF(ref string code, int pos)
        {
            // A negative position also counts as the end.
            return pos < 0 || !(code.Length > pos);
        }

        /// <summary>
        /// Calls and blocks both leave their result in block.value and drop their arrays, so the
        /// parent reads only that value.
        /// </summary>
        private void Execute(ref Node block, ref double value)
        {
            // Number nodes return here. The parent reads their value field directly, and the
            // caller's value is left unchanged.
            if (block.data == null && block.method.name == null)
                return;

            if (block.method.name != null)
            {
                double _value = 0;
                string method = block.method.name;
                // Names are compared ignoring case the same way under every culture.
                MQFunction function = Functions.FirstOrDefault(f => f.Name.Equals(method, StringComparison.OrdinalIgnoreCase));
                if (function == null) throw new MQParseException("Attempt to call a function which does not exist (" + block.method.name + ")");
                // A MinimumParams of -1 lets any count through.
                if (function.MinimumParams > block.method.count) throw new MQParseException("Not enough parameters supplied to method (" + block.method.name + ")");
                if (function.MaximumParams != -1 && function.MaximumParams < block.method.count) throw new MQParseException("Too many parameters supplied to method (" + block.method.name + ")");

                MQParameters p = new MQParameters();
                // Arguments are evaluated left to right before the callback runs. Each Execute
                // overwrites _value before it is added.
                for (int i = 0; block.method.count > i; i++)
                {
                    Execute(ref block.method.parameters[i], ref _value);
                    p.Add(_value);
                }

                // A null callback leaves value as the caller passed it in.
                if (function.Callback != null)
                    value = function.Callback(p);

                // Clean memory leaks caused by extra memory references.
                block.children = null;
                block.data = null;
                block.length = 0;
                block.count = 0;
                // The parent reads this field once the node's arrays are cleared.
                block.value = value;
            }
            else
            {
                int link = 0;

                // Every operand is evaluated first, so nested blocks and calls have their value
                // set before any operator reads it.
                for (int i = 0; block.length > i; i += 2)
                {
                    double v = 0;
                    Execute(ref block.children[block.data[i]], ref v);
                }

                // When there is no operator, this is the block's result.
                value = block.children[0].value;

                for (int i = 0; priorities.Length > i; i++)
                {
                    for (int j = 1; block.length > j; j += 2)
                    {
                        if (block.data[j] != priorities[i]) continue;
                        // An operator that ends the formula or its block has no right operand.
                        if (block.length == j + 1)
                            throw new MQParseException("Expected a number after the last operator.");
                        // Operands sit at positions j-1 and j+1 of data. Their values may already
                        // hold results that earlier steps spread through links.
                        var l = block.children[block.data[j - 1]].value;
                        var r = block.children[block.data[j + 1]].value;
                        var v = 0d;

                        switch (priorities[i])
                        {
                            case ADD: v = l + r; break;
                            case SUB: v = l - r; break;
                            case MUL: v = l * r; break;
                            case MOD:
                                if (r == 0) throw new MQParseException("Modulus by zero error during execution.");
                                v = l % r; break;
                            case DIV:
                                if (r == 0) throw new MQParseException("Division by zero error during execution.");
                                v = l / r; break;
                            default:
                                throw new MQParseException("Unknown operator attempted."); // This should never happen!
                        }

                        // Both operands take v, so the next operator on either side reads the
                        // combined value. In "2*3*4", the first MUL turns both 2 and 3 into 6, and
                        // the second reads 6*4 = 24.
                        block.children[block.data[j - 1]].value = v;
                        block.children[block.data[j + 1]].value = v;
                        // link rises by one per operation, so a higher link marks a newer result.
                        link++;

                        // This spreads the result leftwards through the operands already merged
                        // with the left operand, which all carry its link. It stops at the first
                        // operand that was never combined or belongs to another group. In
                        // "1*2+3*4" the ADD step is link 3, and it updates operands 0 and 1, which
                        // carry link 1, to 14.
                        int group = block.children[block.data[j - 1]].link;
                        for (int k = block.data[j - 1]; k >= 0; k--)
                        {
                            if (block.children[k].link == -1 || block.children[k].link != group) break;
                            if (block.children[k].link < link)
                            {
                                block.children[k].value = v;
                                block.children[k].link = link;
                            }
                        }

                        // The same spread runs rightwards through the right operand's group,
                        // ending at the first operand outside it or at the end of the children.
                        group = block.children[block.data[j + 1]].link;
                        for (int k = block.data[j + 1]; block.count > k; k++)
                        {
                            if (block.children[k].link == -1 || block.children[k].link != group) break;
                            if (block.children[k].link < link)
                            {
                                block.children[k].value = v;
                                block.children[k].link = link;
                            }
                        }

                        block.children[block.data[j - 1]].link = link;
                        block.children[block.data[j + 1]].link = link;
                        // After all passes, value holds the result of the last operation applied.
                        value = v;
                    }
                }

                // Clean memory leaks caused by extra memory references.
                block.children = null;
                block.data = null;
                block.length = 0;
                block.count = 0;
                block.value = value;
            }
        }

        /// <summary>
        /// Counts every occurrence of chr, wherever it appears in the text.
        /// </summary>
        private int GetCountOf(ref string code, char chr)
        {
            int count = 0;
            for (int i = 0; code.Length > i; i++)
                if (code[i] == chr)
                    count++;
            return count;
        }

        private static MQFunctionHandler _abs = (MQParameters param) =>
        {
            return (Math.Abs(param[0]));
        };

        private static MQFunctionHandler _ceil = (MQParameters param) =>
        {
            return (Math.Ceiling(param[0]));
        };

        /// <summary>
        /// The angle is in radians, as Math.Cos expects.
        /// </summary>
        private static MQFunctionHandler _cos = (MQParameters param) =>
        {
            return (Math.Cos(param[0]));
        };

        private static MQFunctionHandler _floor = (MQParameters param) =>
        {
            return (Math.Floor(param[0]));
        };

        /// <summary>
        /// The second argument is the base: log(8, 2) = 3.
        /// </summary>
        private static MQFunctionHandler _log = (MQParameters param) =>
        {
            return (Math.Log(param[0], param[1]));
        };

        private static MQFunctionHandler _log10 = (MQParameters param) =>
        {
            return (Math.Log10(param[0]));
        };

        private static MQFunctionHandler _max = (MQParameters param) =>
        {
            return (Math.Max(param[0], param[1]));
        };

        private static MQFunctionHandler _min = (MQParameters param) =>
        {
            return (Math.Min(param[0], param[1]));
        };

        /// <summary>
        /// Squares the argument, so pow2(3) = 9.
        /// </summary>
        private static MQFunctionHandler _pow2 = (MQParameters param) =>
        {
            return (Math.Pow(param[0], 2));
        };

        /// <summary>
        /// Midpoints round to even, so round(2.5) = 2. The digit count is truncated to int, and
        /// Math.Round throws ArgumentOutOfRangeException when it falls outside 0 to 15.
        /// </summary>
        private static MQFunctionHandler _round = (MQParameters param) =>
        {
            return (Math.Round(param[0], (param.Count == 2) ? (int)param[1] : 0));
        };

        private static MQFunctionHandler _sin = (MQParameters param) =>
        {
            return (Math.Sin(param[0]));
        };

        private static MQFunctionHandler _sqrt = (MQParameters param) =>
        {
            return (Math.Sqrt(param[0]));
        };

        private static MQFunctionHandler _tan = (MQParameters param) =>
        {
            return (Math.Tan(param[0]));
        };
    }

    /// <summary>
    /// Receives the evaluated arguments in call order, and its return value becomes the value of
    /// the call.
    /// </summary>
    public delegate double MQFunctionHandler(MQParameters parameters);

    /// <summary>
    /// Couples a name with its callback and the range of argument counts that Execute accepts.
    /// </summary>
    public sealed class MQFunction
    {
        private MQFunctionHandler callback;
        private int maximumParams;
        private int minimumParams;
        private string name;
        /// <summary>
        /// The default count of -1 is used as both the minimum and the maximum. A maximum of -1
        /// means no upper limit.
        /// </summary>
        public MQFunction(string name, MQFunctionHandler callback) : this(name, callback, -1) { }
        /// <summary>
        /// Uses the same count as both minimum and maximum, so exactly that many arguments are
        /// required.
        /// </summary>
        public MQFunction(string name, MQFunctionHandler callback, int parameters) : this(name, callback, parameters, parameters) { }
        public MQFunction(string name, MQFunctionHandler callback, int minimumParams, int maximumParams)
        {
            this.Callback = callback;
            this.MaximumParams = maximumParams;
            this.MinimumParams = minimumParams;
            this.Name = name;
        }

        public MQFunctionHandler Callback
        {
            get { return callback; }
            set { callback = value; }
        }

        /// <summary>
        /// A value of -1 means no upper limit. Execute checks it against the number of arguments
        /// parsed.
        /// </summary>
        public int MaximumParams
        {
            get { return maximumParams; }
            set { maximumParams = value; }
        }

        public int MinimumParams
        {
            get { return minimumParams; }
            set { minimumParams = value; }
        }

        public string Name
        {
            get { return name; }
            private set { name = value; }
        }
    }
    /// <summary>
    /// Thrown for both parse and execution errors, such as division by zero or an unknown function.
    /// The internal constructor means only this assembly creates it.
    /// </summary>
    public sealed class MQParseException : Exception
    {
        private string description;
        internal MQParseException(string description)
            : base(description)
        {
            // Description holds the same text as Message.
            this.Description = description;
        }

        public string Description
        {
            get { return description; }
            internal set { description = value; }
        }
    }

    /// <summary>
    /// Callers can only read it, because the members that change the list are internal.
    /// </summary>
    public sealed class MQParameters : IEnumerable<double>
    {
        List<double> parameters;
        public MQParameters()
        {
            parameters = new List<double>();
        }

        public int Count
        {
            get { return parameters.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// An index past Count throws ArgumentOutOfRangeException from the underlying List.
        /// </summary>
        public double this[int index]
        {
            get { return parameters[index]; }
        }

        internal void Add(double value)
        {
            parameters.Add(value);
        }

        internal void Clear()
        {
            parameters.Clear();
        }

        internal bool Contains(double item)
        {
            return parameters.Contains(item);
        }

        internal void CopyTo(double[] target, int index)
        {
            parameters.CopyTo(target, index);
        }

        internal bool Remove(double item)
        {
            return parameters.Remove(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return parameters.GetEnumerator();
        }

        public IEnumerator<double> GetEnumerator()
        {
            return parameters.GetEnumerator();
        }
    }
}

/*
 * Evaluates saved formula text against a grid of cell strings and writes each result back into the
 * grid as text. Fill builds one Sheet over the grid and the formula map. Sheet.Value memoizes each
 * cell's result and tracks the cells in progress, so a formula that reads another formula cell
 * evaluates it on demand, and a reference loop ends as Unknown. Reader is a recursive-descent
 * parser that computes while it parses, with one method per precedence level from comparison down
 * to literals. Values travel as double, bool, string, Error or Range. Unknown aborts the whole
 * formula, and Value turns it into null so Fill leaves that cell untouched.
 */
using System.Globalization;

namespace TormeTec.Core;

/// <summary>Works out the formula cells a spreadsheet saved without a value, so a sheet written by a program that
/// never calculates shows its totals instead of "=SUM(B2:B9)". Arithmetic, comparison, joining text, references and
/// ranges on the same sheet, and the everyday functions; a formula it can't work out keeps its "=" text.</summary>
public static class Formulas
{
    /// <summary>Fills each formula's cell in <paramref name="grid"/> (rows and columns from zero, as the formulas are
    /// keyed) with its value, where it can be worked out.</summary>
    public static void Fill(List<List<string>> grid, IReadOnlyDictionary<(int Row, int Column), string> formulas)
    {
        // One Sheet serves every formula, so a result worked out for one cell is reused when
        // another cell refers to it.
        var sheet = new Sheet(grid, formulas);
        // A cell already worked out as a dependency comes straight from the Sheet's memo. A null
        // result, or a position outside the grid, leaves the grid as it was.
        foreach (var cell in formulas.Keys)
            if (sheet.Value(cell) is { } value && cell.Row < grid.Count && cell.Column < grid[cell.Row].Count)
                grid[cell.Row][cell.Column] = Show(value);
    }

    /// <summary>An error value, spelled as the spreadsheet shows it.</summary>
    sealed record Error(string Code);

    /// <summary>A range's cells, only ever an argument to a function.</summary>
    sealed record Range(List<object> Cells);

    /// <summary>A formula that can't be worked out here: another sheet, a function not known, a circle.</summary>
    sealed class Unknown : Exception;

    /// <summary>
    /// Shared error values. Error is a record, so any Error with the same code compares equal to
    /// these.
    /// </summary>
    static readonly Error DivZero = new("#DIV/0!"), BadValue = new("#VALUE!"), BadNumber = new("#NUM!");

    /// <summary>
    /// Turns a result into grid text. G15 keeps 15 significant digits, so 0.1+0.2 shows as 0.3
    /// without its binary tail, and a string passes through as is.
    /// </summary>
    static string Show(object value) => value switch
    {
        double d => d.ToString("G15", CultureInfo.InvariantCulture),
        bool b => b ? "TRUE" : "FALSE",
        Error e => e.Code,
        _ => (string)value,
    };

    /// <summary>
    /// Lives for one Fill call, and its memo and loop set last as long as it does.
    /// </summary>
    sealed class Sheet(List<List<string>> grid, IReadOnlyDictionary<(int Row, int Column), string> formulas)
    {
        /// <summary>
        /// Memo of finished cells, null results included, so a cell that failed is never tried
        /// again.
        /// </summary>
        readonly Dictionary<(int, int), object?> done = [];
        /// <summary>
        /// Cells whose formulas are being read right now; meeting one of them again means a
        /// reference loop.
        /// </summary>
        readonly HashSet<(int, int)> working = [];

        /// <summary>A formula cell's value, or null when it can't be worked out.</summary>
        public object? Value((int Row, int Column) cell)
        {
            if (done.TryGetValue(cell, out var known)) return known;
            // Take A1 = B1 with B1 = A1. Value(A1) reads B1, Value(B1) reads A1, finds it here and
            // throws. Value(B1) catches that and records null. Cell then turns B1's null into
            // Unknown, so A1 ends as null too.
            if (!working.Add(cell)) throw new Unknown();
            object? value;
            try { value = new Reader(formulas[cell], this).Formula(); }
            catch (Unknown) { value = null; }
            working.Remove(cell);
            return done[cell] = value;
        }

        /// <summary>What a cell holds: its worked-out value for a formula, else its text read as a number, a truth or text.</summary>
        public object Cell(int row, int column)
        {
            // A formula cell that couldn't be worked out makes every formula that reads it unknown
            // as well, rather than falling back to its text.
            if (formulas.ContainsKey((row, column))) return Value((row, column)) ?? throw new Unknown();
            // A row past the grid, or a column past a short row, reads as blank.
            var text = row < grid.Count && column < grid[row].Count ? grid[row][column] : "";
            if (text.Length == 0) return "";
            // The invariant culture makes "2.5" parse the same on every machine. Only exact
            // upper-case TRUE and FALSE become truths here.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return text switch { "TRUE" => true, "FALSE" => false, _ => text };
        }
    }

    /// <summary>Reads one formula and works it out as it goes.</summary>
    sealed class Reader(string text, Sheet sheet)
    {
        /// <summary>
        /// Read position in text; each parsing method advances it past what it consumed.
        /// </summary>
        int at;

        /// <summary>
        /// The whole text must be one expression, so trailing characters such as an unmatched ")"
        /// make it Unknown. So does a bare range like A1:B2, which has no single value.
        /// </summary>
        public object Formula()
        {
            var value = Compare();
            Space();
            if (at < text.Length) throw new Unknown();
            return value is Range ? throw new Unknown() : value;
        }

        void Space() { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }

        /// <summary>
        /// Skips spaces, then matches token at the read position. It moves only on a match, so
        /// callers can try alternatives in turn.
        /// </summary>
        bool Take(string token)
        {
            Space();
            if (string.CompareOrdinal(text, at, token, 0, token.Length) != 0) return false;
            at += token.Length;
            return true;
        }

        /// <summary>
        /// Lowest precedence, applied left to right: 1&lt;2=TRUE is (1&lt;2)=TRUE, which is TRUE.
        /// Two-character operators are tried before their one-character prefixes, so "&lt;=" isn't
        /// read as "&lt;" then "=". An error on the left survives every later comparison, and one
        /// on the right replaces the left.
        /// </summary>
        object Compare()
        {
            var left = Join();
            while (true)
            {
                string? op = Take("<=") ? "<=" : Take(">=") ? ">=" : Take("<>") ? "<>" : Take("<") ? "<" : Take(">") ? ">" : Take("=") ? "=" : null;
                if (op is null) return left;
                var right = Join();
                if (left is Error) continue;
                if (right is Error) { left = right; continue; }
                var order = Order(left, right);
                left = op switch { "<" => order < 0, ">" => order > 0, "<=" => order <= 0, ">=" => order >= 0, "=" => order == 0, _ => order != 0 };
            }
        }

        /// <summary>
        /// &amp; sits between comparison and addition, so 1+2&amp;3 is (1+2)&amp;3, giving the text
        /// "33". Each side is turned into grid text first.
        /// </summary>
        object Join()
        {
            var left = Add();
            while (Take("&"))
            {
                var right = Add();
                left = left is Error ? left : right is Error ? right : Show(Scalar(left)) + Show(Scalar(right));
            }
            return left;
        }

        object Add()
        {
            var left = Multiply();
            // Left-associative: 10-4-3 is (10-4)-3, which is 3.
            while (true)
            {
                var op = Take("+") ? '+' : Take("-") ? '-' : ' ';
                if (op == ' ') return left;
                left = Arithmetic(left, Multiply(), (a, b) => op == '+' ? a + b : a - b);
            }
        }

        object Multiply()
        {
            var left = Power();
            while (true)
            {
                var op = Take("*") ? '*' : Take("/") ? '/' : ' ';
                if (op == ' ') return left;
                // Dividing by zero yields #DIV/0! as a value rather than an exception, so IFERROR
                // can catch it.
                left = Arithmetic(left, Power(), (a, b) => op == '*' ? a * b : b == 0 ? DivZero : a / b);
            }
        }

        /// <summary>
        /// Also left-associative: 2^3^2 is (2^3)^2, which is 64. A result that overflows or is NaN,
        /// such as (-8)^0.5, becomes #NUM!.
        /// </summary>
        object Power()
        {
            var left = Unary();
            while (Take("^"))
                left = Arithmetic(left, Unary(), (a, b) => Math.Pow(a, b) is var p && double.IsFinite(p) ? p : BadNumber);
            return left;
        }

        /// <summary>
        /// A sign binds tighter than ^ because Power reads its operands through here, so -2^2 is
        /// (-2)^2, which is 4. A trailing % divides by 100 and may repeat: 50%% is 0.005.
        /// </summary>
        object Unary()
        {
            if (Take("-")) return Arithmetic(0d, Unary(), (_, b) => -b);
            if (Take("+")) return Unary();
            var value = Primary();
            while (Take("%")) value = Arithmetic(value, 100d, (a, b) => a / b);
            return value;
        }

        object Primary()
        {
            Space();
            if (at >= text.Length) throw new Unknown();
            var c = text[at];
            if (c == '(')
            {
                at++;
                // Parentheses restart at the lowest level, so any expression fits inside them.
                var inner = Compare();
                return Take(")") ? inner : throw new Unknown();
            }
            // A doubled quote inside a string stands for one quote, so "a""b" gives a"b. A string
            // with no closing quote is Unknown.
            if (c == '"')
            {
                var s = new System.Text.StringBuilder();
                at++;
                while (true)
                {
                    if (at >= text.Length) throw new Unknown();
                    if (text[at] == '"')
                    {
                        if (at + 1 < text.Length && text[at + 1] == '"') { s.Append('"'); at += 2; continue; }
                        at++;
                        return s.ToString();
                    }
                    s.Append(text[at++]);
                }
            }
            // The number's extent is taken loosely, as digits and dots plus an optional exponent,
            // and TryParse decides, so 1.2.3 is Unknown. A leading sign is never part of it; Unary
            // handles that.
            if (char.IsAsciiDigit(c) || c == '.')
            {
                var start = at;
                while (at < text.Length && (char.IsAsciiDigit(text[at]) || text[at] == '.')) at++;
                if (at < text.Length && text[at] is 'e' or 'E')
                {
                    at++;
                    if (at < text.Length && text[at] is '+' or '-') at++;
                    while (at < text.Length && char.IsAsciiDigit(text[at])) at++;
                }
                return double.TryParse(text[start..at], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : throw new Unknown();
            }
            if (c == '$' || char.IsAsciiLetter(c) || c == '_')
            {
                // Dots are allowed in a word so that prefixed function names come through whole.
                var start = at;
                while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] is '$' or '_' or '.')) at++;
                var word = text[start..at];
                // Another sheet's cells aren't in this grid.
                if (at < text.Length && text[at] == '!') throw new Unknown();
                // A function: newer ones are saved with the "_xlfn." mark in front of their names.
                if (Take("("))
                {
                    var name = word.ToUpperInvariant();
                    if (name.StartsWith("_XLFN.", StringComparison.Ordinal)) name = name[6..];
                    return Call(name, Arguments(name));
                }
                // A single reference gives that cell's value. With ":" it becomes a Range of every
                // cell between the two corners, row by row, so B2:A1 gives the same cells as
                // A1:B2.
                if (Reference(word) is { } first)
                {
                    if (!Take(":")) return sheet.Cell(first.Row, first.Column);
                    Space();
                    // The end of a range may hold only letters, digits and $.
                    var from = at;
                    while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] == '$')) at++;
                    if (Reference(text[from..at]) is not { } last) throw new Unknown();
                    var cells = new List<object>();
                    for (var r = Math.Min(first.Row, last.Row); r <= Math.Max(first.Row, last.Row); r++)
                        for (var k = Math.Min(first.Column, last.Column); k <= Math.Max(first.Column, last.Column); k++)
                            cells.Add(sheet.Cell(r, k));
                    return new Range(cells);
                }
                // Any other bare word, such as a defined name, is Unknown.
                return word.ToUpperInvariant() switch { "TRUE" => true, "FALSE" => false, _ => throw new Unknown() };
            }
            throw new Unknown();
        }

        /// <summary>The arguments; for a function that takes ranges, a lone reference is a range of one cell, so its
        /// text and truths are left out as the spreadsheet leaves them out.</summary>
        List<object> Arguments(string name)
        {
            var args = new List<object>();
            if (Take(")")) return args;
            // Only these functions skip text and truths inside ranges. For them a lone reference
            // such as A3 is wrapped as a range, while an expression like A3+0 stays a plain value.
            // In SUM(A3, B1), with A3 = "Total" and B1 = 2.5, the text is skipped and the sum is
            // 2.5; unwrapped, it would be #VALUE!.
            var ranges = name is "SUM" or "PRODUCT" or "AVERAGE" or "MIN" or "MAX" or "COUNTA" or "AND" or "OR";
            do
            {
                // The argument's source text, from here to the parser's stop at "," or ")",
                // decides whether it was a bare reference.
                var from = at;
                var arg = Compare();
                args.Add(ranges && Reference(text[from..at].Trim()) is not null ? new Range([arg]) : arg);
            }
            while (Take(","));
            return Take(")") ? args : throw new Unknown();
        }

        /// <summary>"$B$12" → row 11, column 1; null when the word isn't a cell's name.</summary>
        static (int Row, int Column)? Reference(string word)
        {
            var i = 0;
            if (i < word.Length && word[i] == '$') i++;
            var column = 0;
            var letters = 0;
            // Up to three letters are read in base 26 with A = 1: AB is 1*26+2 = 28, which is
            // column 27 from zero. A fourth letter is left in the digit part and fails the check
            // below. Row 0, or a row too large for int, gives null.
            while (i < word.Length && char.IsAsciiLetter(word[i]) && letters < 3) { column = column * 26 + (char.ToUpperInvariant(word[i]) - 'A' + 1); i++; letters++; }
            if (letters == 0) return null;
            if (i < word.Length && word[i] == '$') i++;
            var digits = word[i..];
            return digits.Length > 0 && digits.All(char.IsAsciiDigit) && int.TryParse(digits, out var row) && row > 0
                ? (row - 1, column - 1) : null;
        }

        /// <summary>
        /// A range is allowed only where a function collects it; anywhere else the formula is
        /// Unknown.
        /// </summary>
        static object Scalar(object value) => value is Range ? throw new Unknown() : value;

        /// <summary>A value as a number for arithmetic: blank is 0, a truth is 1 or 0, text a number reads as.</summary>
        static object Number(object value) => Scalar(value) switch
        {
            double d => d,
            bool b => b ? 1d : 0d,
            "" => 0d,
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : BadValue,
            var other => other,
        };

        /// <summary>
        /// When both sides fail, the left operand's error wins, and op runs only on two numbers.
        /// One-argument functions pass 0 as a dummy right side.
        /// </summary>
        static object Arithmetic(object left, object right, Func<double, double, object> op) =>
            Number(left) is not double a ? Number(left)
            : Number(right) is not double b ? Number(right)
            : op(a, b);

        /// <summary>Numbers before text before truths, text without regard to case, as the spreadsheet orders them.</summary>
        static int Order(object left, object right)
        {
            static int Rank(object v) => v switch { double => 0, string => 1, _ => 2 };
            // A blank side takes the other side's kind: "" against text, 0 otherwise. So a blank
            // equals both 0 and the empty text. The right side is checked against the already
            // adjusted left.
            left = Scalar(left) is "" ? (Scalar(right) is string ? "" : 0d) : left;
            right = Scalar(right) is "" ? (left is string ? "" : 0d) : right;
            // Values of different kinds order by rank alone: 5<"a" is TRUE, and "z"<FALSE is TRUE.
            if (Rank(left) != Rank(right)) return Rank(left).CompareTo(Rank(right));
            return left switch
            {
                double a => a.CompareTo((double)right),
                string a => string.Compare(a, (string)right, StringComparison.OrdinalIgnoreCase),
                _ => ((bool)left).CompareTo((bool)right),
            };
        }

        /// <summary>The numbers among the arguments: a range gives its number cells, a single argument counts as a number.</summary>
        static object Numbers(List<object> args, out List<double> numbers)
        {
            // Inside a range, only number cells count, and the first error cell stops the walk. A
            // direct argument is converted, so "3" counts as 3 and TRUE as 1, while non-numeric
            // text returns #VALUE!. On success the return value is the list itself, which callers
            // tell apart from an Error.
            numbers = [];
            foreach (var arg in args)
            {
                if (arg is Range range)
                {
                    foreach (var cell in range.Cells)
                    {
                        if (cell is Error) return cell;
                        if (cell is double d) numbers.Add(d);
                    }
                }
                else if (Number(arg) is double n) numbers.Add(n);
                else return Number(arg);
            }
            return numbers;
        }

        static void Arity(List<object> args, int count) { if (args.Count != count) throw new Unknown(); }

        object Call(string name, List<object> args)
        {
            switch (name)
            {
                // With no numbers, SUM gives 0, PRODUCT gives 1, AVERAGE gives #DIV/0!, and MIN
                // and MAX give 0.
                case "SUM": return Numbers(args, out var sum) is Error e1 ? e1 : sum.Sum();
                case "PRODUCT": return Numbers(args, out var product) is Error e2 ? e2 : product.Aggregate(1d, (a, b) => a * b);
                case "AVERAGE": return Numbers(args, out var mean) is Error e3 ? e3 : mean.Count == 0 ? DivZero : mean.Average();
                case "MIN": return Numbers(args, out var min) is Error e4 ? e4 : min.Count == 0 ? 0d : min.Min();
                case "MAX": return Numbers(args, out var max) is Error e5 ? e5 : max.Count == 0 ? 0d : max.Max();
                case "COUNT":
                    // Counts only number cells of ranges, plus direct arguments that already are
                    // numbers. Unlike SUM, it doesn't count the text "3".
                    return (double)args.Sum(a => a is Range r ? r.Cells.Count(c => c is double) : Scalar(a) is double ? 1 : 0);
                case "COUNTA":
                    // Counts non-blank range cells, and every direct argument, blank or not.
                    return (double)args.Sum(a => a is Range r ? r.Cells.Count(c => c is not "") : 1);
                case "ABS": Arity(args, 1); return Arithmetic(args[0], 0d, (a, _) => Math.Abs(a));
                case "INT": Arity(args, 1); return Arithmetic(args[0], 0d, (a, _) => Math.Floor(a));
                case "SQRT": Arity(args, 1); return Arithmetic(args[0], 0d, (a, _) => a < 0 ? BadNumber : Math.Sqrt(a));
                case "MOD": Arity(args, 2); return Arithmetic(args[0], args[1], (a, b) => b == 0 ? DivZero : a - b * Math.Floor(a / b));
                case "POWER": Arity(args, 2); return Arithmetic(args[0], args[1], (a, b) => Math.Pow(a, b) is var p && double.IsFinite(p) ? p : BadNumber);
                case "ROUND" or "ROUNDUP" or "ROUNDDOWN":
                    if (args.Count is not (1 or 2)) throw new Unknown();
                    return Arithmetic(args[0], args.Count == 2 ? args[1] : 0d, (a, b) =>
                    {
                        var k = Math.Pow(10, Math.Truncate(b));
                        // Scaling can land just below a half: 1.005*100 is 100.49999999999999,
                        // which the G15 text turns back into 100.5, so ROUND(1.005, 2) gives 1.01.
                        // Digits are truncated toward zero and may be negative: ROUND(1234, -2)
                        // scales by 0.01 and gives 1200.
                        var scaled = double.Parse((a * k).ToString("G15", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
                        // ROUNDUP moves away from zero and ROUNDDOWN toward it: ROUNDUP(-1.21, 1)
                        // is -1.3, and ROUNDDOWN(-1.29, 1) is -1.2.
                        var r = name == "ROUND" ? Math.Round(scaled, MidpointRounding.AwayFromZero)
                            : name == "ROUNDUP" ? Math.Sign(scaled) * Math.Ceiling(Math.Abs(scaled))
                            : Math.Truncate(scaled);
                        return r / k;
                    });
                case "IF":
                    if (args.Count is not (2 or 3)) throw new Unknown();
                    // Every argument is worked out before Call, so an error in the branch not
                    // chosen is ignored, but an Unknown anywhere still fails the formula. A
                    // missing third argument gives FALSE.
                    return Truth(args[0]) switch { Error e => e, true => Scalar(args[1]), _ => args.Count == 3 ? Scalar(args[2]) : false };
                // A value that is not an error is returned as is.
                case "IFERROR": Arity(args, 2); return Scalar(args[0]) is Error ? Scalar(args[1]) : args[0];
                case "AND" or "OR":
                {
                    var truths = new List<bool>();
                    // Text and blank range cells are left out. Direct arguments all go through
                    // Truth, so text other than TRUE or FALSE returns #VALUE!. With nothing left,
                    // the answer is #VALUE! as well.
                    foreach (var arg in args.SelectMany(a => a is Range r ? r.Cells.Where(c => c is bool or double) : new[] { a }))
                        if (Truth(arg) is bool b) truths.Add(b); else return Truth(arg);
                    if (truths.Count == 0) return BadValue;
                    return name == "AND" ? truths.All(t => t) : truths.Any(t => t);
                }
                case "NOT": Arity(args, 1); return Truth(args[0]) is bool not ? !not : Truth(args[0]);
                case "CONCATENATE" or "CONCAT":
                {
                    var s = new System.Text.StringBuilder();
                    // Range cells are joined in order; blanks add nothing.
                    foreach (var v in args.SelectMany(a => a is Range r ? r.Cells.AsEnumerable() : new[] { a }))
                        if (v is Error) return v; else s.Append(Show(v));
                    return s.ToString();
                }
                // Text functions work on the shown form: LEN(2.5) is 3 and LEN(TRUE) is 4.
                case "LEN": Arity(args, 1); return Scalar(args[0]) is Error e6 ? e6 : (double)Show(args[0]).Length;
                case "UPPER": Arity(args, 1); return Scalar(args[0]) is Error e7 ? e7 : Show(args[0]).ToUpperInvariant();
                case "LOWER": Arity(args, 1); return Scalar(args[0]) is Error e8 ? e8 : Show(args[0]).ToLowerInvariant();
                // Only space characters are collapsed; tabs and other whitespace stay.
                case "TRIM": Arity(args, 1); return Scalar(args[0]) is Error e9 ? e9
                    : string.Join(' ', Show(args[0]).Split(' ', StringSplitOptions.RemoveEmptyEntries));
                default: throw new Unknown();
            }
        }

        /// <summary>A value as a truth: a number is true unless zero, "TRUE" and "FALSE" read as themselves.</summary>
        static object Truth(object value) => Scalar(value) switch
        {
            bool b => b,
            double d => d != 0,
            "" => false,
            string s when s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) => true,
            string s when s.Equals("FALSE", StringComparison.OrdinalIgnoreCase) => false,
            Error e => e,
            _ => BadValue,
        };
    }
}

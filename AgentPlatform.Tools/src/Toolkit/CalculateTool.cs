/*
 * Evaluates an arithmetic expression in decimal arithmetic and optionally rounds the value to the
 * requested number of decimals. ExecuteAsync calls Evaluate, which rejects empty or over-long
 * input and then runs a recursive-descent Parser. Each Parser instance holds a cursor and a
 * nesting depth for one expression. Decimal DivideByZeroException and OverflowException are mapped
 * to calculate.* codes. Every CalculationException, from the parser or from the decimals check, is
 * rethrown as ToolExecutionException with the same code and message.
 */
using System.Globalization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>The value of a calculation, rounded to the requested decimals when asked.</summary>
public sealed record CalculateResult(string Expression, decimal Value);

/// <summary>
/// <c>calculate</c> — exact decimal arithmetic, so a model need not do sums in its head:
/// <c>+ - * / % ^</c>, parentheses, unary minus, <c>pi</c> and <c>e</c>, and the functions sqrt,
/// abs, round(x[, digits]), floor, ceil, min and max. Failures come back as
/// <c>calculate.&lt;reason&gt;</c>: syntax, division_by_zero, unknown_function, overflow, domain,
/// too_long, too_complex, invalid_decimals.
/// </summary>
public sealed class CalculateTool : ToolkitTool<CalculateRequest, CalculateResult>
{
    /// <summary>
    /// Checked before parsing, together with MaxDepth, so neither the parse time nor the recursion
    /// can grow without limit.
    /// </summary>
    private const int MaxLength = 1000;

    public CalculateTool()
        : base(Define("calculate",
            "evaluate an arithmetic expression exactly: + - * / % ^, parentheses, pi, e, sqrt, abs, round(x, digits), floor, ceil, min, max",
            ToolOperation.Analyze, SideEffectKind.None, RiskTier.CognitiveOnly, "calc", 5, 240, true))
    {
    }

    /// <summary>
    /// Every calculation names the same resource, whatever its expression.
    /// </summary>
    public override string ResolveResource(CalculateRequest request) => "calc";

    public override Task<CalculateResult> ExecuteAsync(CalculateRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        try
        {
            var value = Evaluate(request.Expression);
            // A null Decimals returns the value exactly as computed.
            if (request.Decimals is { } decimals)
            {
                // 28 is the largest scale a decimal can hold.
                if (decimals is < 0 or > 28)
                {
                    throw new CalculationException("calculate.invalid_decimals", "decimals must lie between 0 and 28");
                }

                // AwayFromZero makes 2.5 round to 3 and -2.5 to -3, not to the even neighbour.
                value = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
            }

            return Task.FromResult(new CalculateResult(request.Expression, value));
        }
        catch (CalculationException e)
        {
            // The adapter only turns ToolExecutionException into a failed result.
            throw new ToolExecutionException(e.Code, e.Message);
        }
    }

    /// <summary>The expression's value; a <see cref="CalculationException"/> names what is wrong with it.</summary>
    private static decimal Evaluate(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new CalculationException("calculate.syntax", "the expression is empty");
        }

        if (expression.Length > MaxLength)
        {
            throw new CalculationException("calculate.too_long", $"the expression is longer than {MaxLength} characters");
        }

        try
        {
            // Decimal /, % and 1/result throw DivideByZeroException. Out-of-range arithmetic,
            // Number, Pow and the double-to-decimal casts throw OverflowException.
            return new Parser(expression).Parse();
        }
        catch (DivideByZeroException)
        {
            throw new CalculationException("calculate.division_by_zero", "division by zero");
        }
        catch (OverflowException)
        {
            throw new CalculationException("calculate.overflow", "the result is too large for a decimal number");
        }
    }

    /// <summary>
    /// Recursive descent, lowest precedence first: sum, product, unary sign, power (right
    /// associative, binding tighter than a sign, so -2^2 is -4), then numbers, names and brackets.
    /// </summary>
    private sealed class Parser(string text)
    {
        /// <summary>
        /// Brackets, signs, powers and function calls each go through Enter, which caps this
        /// recursion.
        /// </summary>
        private const int MaxDepth = 64;
        /// <summary>
        /// Index of the next unread character in text.
        /// </summary>
        private int _at;
        private int _depth;

        public decimal Parse()
        {
            var value = Sum();
            Skip();
            // Text left over after a complete sum is an error: "2 3" fails with "unexpected '3' at
            // position 3".
            return _at == text.Length ? value : throw Syntax($"unexpected '{text[_at]}' at position {_at + 1}");
        }

        private decimal Sum()
        {
            var value = Product();
            // The loop makes operators left associative: 10-4-3 gives (10-4)-3 = 3.
            while (Next() is '+' or '-')
            {
                var op = text[_at++];
                var right = Product();
                value = op == '+' ? value + right : value - right;
            }

            return value;
        }

        private decimal Product()
        {
            var value = Signed();
            while (Next() is '*' or '/' or '%')
            {
                var op = text[_at++];
                var right = Signed();
                // Decimal % keeps the sign of the dividend: -7 % 3 gives -1.
                value = op switch { '*' => value * right, '/' => value / right, _ => value % right };
            }

            return value;
        }

        private decimal Signed()
        {
            // Signs bind looser than ^, so -2^2 parses as -(2^2) = -4. Repeated signs recurse:
            // "--3" gives 3.
            if (Next() is '-' or '+')
            {
                var negative = text[_at++] == '-';
                Enter();
                var value = Signed();
                _depth--;
                return negative ? -value : value;
            }

            return Power();
        }

        private decimal Power()
        {
            var value = Primary();
            // The exponent is parsed by Signed, which calls Power again, so ^ is right associative
            // and takes a sign: 2^3^2 = 2^9 = 512, and 2^-1 = 0.5.
            if (Next() == '^')
            {
                _at++;
                Enter();
                var exponent = Signed();
                _depth--;
                return Pow(value, exponent);
            }

            return value;
        }

        private decimal Primary()
        {
            // Next returns null at the end of the text, as in "2+".
            var c = Next() ?? throw Syntax("the expression ends where a number was expected");
            if (c == '(')
            {
                _at++;
                Enter();
                var value = Sum();
                _depth--;
                Expect(')');
                return value;
            }

            // A leading point is allowed, so ".5" reads as 0.5.
            if (char.IsAsciiDigit(c) || c == '.')
            {
                return Number();
            }

            if (char.IsAsciiLetter(c))
            {
                return Name();
            }

            throw Syntax($"unexpected '{c}' at position {_at + 1}");
        }

        private decimal Number()
        {
            var start = _at;
            // Digits and points are gathered greedily, so "1.2.3" becomes one literal and is then
            // reported as not a number.
            while (_at < text.Length && (char.IsAsciiDigit(text[_at]) || text[_at] == '.'))
            {
                _at++;
            }

            // An exponent part: 1.5e3, 2E-4.
            if (_at < text.Length && text[_at] is 'e' or 'E')
            {
                // An e becomes an exponent only when digits follow, after an optional sign. In
                // "2e" the e is left unread, and Parse then reports "unexpected 'e'".
                var mark = _at + 1;
                if (mark < text.Length && text[mark] is '+' or '-')
                {
                    mark++;
                }

                if (mark < text.Length && char.IsAsciiDigit(text[mark]))
                {
                    _at = mark;
                    while (_at < text.Length && char.IsAsciiDigit(text[_at]))
                    {
                        _at++;
                    }
                }
            }

            var literal = text[start.._at];
            // A literal that fails to parse is a syntax error if it has more than one point or is
            // a lone "."; otherwise it is too large, such as thirty nines or 1e30, and raises
            // overflow.
            return decimal.TryParse(literal, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var value)
                ? value
                : literal.Count(ch => ch == '.') > 1 || literal == "."
                    ? throw Syntax($"'{literal}' is not a number")
                    : throw new OverflowException();
        }

        private decimal Name()
        {
            var start = _at;
            while (_at < text.Length && char.IsAsciiLetterOrDigit(text[_at]))
            {
                _at++;
            }

            // Names are case-insensitive, so PI, Pi and pi all read as pi; after the first letter
            // they may hold digits.
            var name = text[start.._at].ToLowerInvariant();
            // A name with no following "(" is read as a constant.
            if (Next() != '(')
            {
                return name switch
                {
                    "pi" => 3.1415926535897932384626433833m,
                    "e" => 2.7182818284590452353602874714m,
                    _ => throw new CalculationException("calculate.unknown_function", $"unknown name '{name}'; known constants are pi and e"),
                };
            }

            _at++;
            Enter();
            var args = new List<decimal>();
            // Empty brackets give zero arguments, so "max()" fails the argument-count check in
            // Call.
            if (Next() != ')')
            {
                args.Add(Sum());
                while (Next() == ',')
                {
                    _at++;
                    args.Add(Sum());
                }
            }

            _depth--;
            Expect(')');
            return Call(name, args);
        }

        /// <summary>
        /// Dispatch is on the name and the argument count. A known name with the wrong count is a
        /// syntax error; an unknown name is unknown_function. round(x) rounds to 0 digits, away
        /// from zero.
        /// </summary>
        private static decimal Call(string name, List<decimal> args) => (name, args.Count) switch
        {
            ("sqrt", 1) => Sqrt(args[0]),
            ("abs", 1) => Math.Abs(args[0]),
            ("round", 1) => Math.Round(args[0], MidpointRounding.AwayFromZero),
            ("round", 2) => Math.Round(args[0], Digits(args[1]), MidpointRounding.AwayFromZero),
            ("floor", 1) => Math.Floor(args[0]),
            ("ceil", 1) => Math.Ceiling(args[0]),
            ("min", > 0) => args.Min(),
            ("max", > 0) => args.Max(),
            ("sqrt" or "abs" or "round" or "floor" or "ceil" or "min" or "max", _) =>
                throw Syntax($"{name} does not take {args.Count} argument{(args.Count == 1 ? "" : "s")}"),
            _ => throw new CalculationException("calculate.unknown_function",
                $"unknown function '{name}'; known functions are sqrt, abs, round, floor, ceil, min and max"),
        };

        /// <summary>
        /// 2.0 is accepted as 2 because it equals its truncation; 2.5 or 29 gives calculate.domain.
        /// </summary>
        private static int Digits(decimal value) =>
            value == decimal.Truncate(value) && value is >= 0 and <= 28
                ? (int)value
                : throw new CalculationException("calculate.domain", "round takes a whole number of digits between 0 and 28");

        private static decimal Sqrt(decimal value)
        {
            if (value < 0)
            {
                throw new CalculationException("calculate.domain", "the square root of a negative number is not a real number");
            }

            // Newton's method from the double estimate gives the full decimal precision.
            var root = (decimal)Math.Sqrt((double)value);
            // Four refinements of the double estimate. The root > 0 guard stops a division by zero
            // when value is 0, whose estimate is 0.
            for (var i = 0; i < 4 && root > 0; i++)
            {
                root = (root + (value / root)) / 2;
            }

            return root;
        }

        private static decimal Pow(decimal value, decimal exponent)
        {
            // Whole exponents within int range are computed exactly; 0^-1 reaches 1/0 and reports
            // division_by_zero. Fractional or larger exponents fall through to double.
            if (exponent == decimal.Truncate(exponent) && Math.Abs(exponent) <= int.MaxValue)
            {
                // Whole exponents are exact: square and multiply.
                var n = (long)Math.Abs(exponent);
                // For 3^5, n = 5 (binary 101): result becomes 3 while factor becomes 9, then 81;
                // at the last bit result = 3 * 81 = 243.
                decimal result = 1;
                var factor = value;
                while (n > 0)
                {
                    if ((n & 1) == 1)
                    {
                        result *= factor;
                    }

                    n >>= 1;
                    // The factor is squared only while bits remain, so no unused square can
                    // overflow.
                    if (n > 0)
                    {
                        factor *= factor;
                    }
                }

                // A negative power of a tiny result is too large, not a division by zero.
                return exponent >= 0 ? result
                    : result == 0 && value != 0 ? throw new OverflowException()
                    : 1 / result;
            }

            // Fractional powers go through double, so they are approximate (2^0.5 ≈ 1.41421356).
            // NaN means a negative base; an infinite result makes the decimal cast throw
            // OverflowException.
            var power = Math.Pow((double)value, (double)exponent);
            return double.IsNaN(power)
                ? throw new CalculationException("calculate.domain", "a negative number has no real fractional power")
                : (decimal)power;
        }

        /// <summary>
        /// Each caller decrements _depth after its nested parse returns, so depth counts only the
        /// open levels.
        /// </summary>
        private void Enter()
        {
            if (++_depth > MaxDepth)
            {
                throw new CalculationException("calculate.too_complex", $"the expression nests deeper than {MaxDepth} levels");
            }
        }

        private void Expect(char c)
        {
            if (Next() != c)
            {
                // Says "missing" when the text has ended, and "expected" with a position when
                // another character is in the way.
                throw Syntax(_at < text.Length ? $"expected '{c}' at position {_at + 1}" : $"missing '{c}' at the end");
            }

            _at++;
        }

        /// <summary>
        /// Skips white space and peeks without consuming; callers advance _at themselves.
        /// </summary>
        private char? Next()
        {
            Skip();
            return _at < text.Length ? text[_at] : null;
        }

        private void Skip()
        {
            while (_at < text.Length && char.IsWhiteSpace(text[_at]))
            {
                _at++;
            }
        }

        private static CalculationException Syntax(string message) => new("calculate.syntax", message);
    }
}

/*
 * Exact fractions held as a BigInteger numerator and denominator. The (n, d) constructor rejects
 * denominators below 1 and divides out the greatest common divisor, so Add, Multiply and DivideBy
 * results come back in lowest terms with a positive denominator. Every comparison and equality
 * operator goes through CompareTo, which subtracts and reads the sign of the numerator. ToDecimal
 * turns a value into a truncated decimal with a fixed number of digits, and ToString uses it for
 * display.
 */
namespace Common;

using System.Numerics;

public struct RationalNumber
{
    /// <summary>
    /// Builds a fresh 0/1 through the long constructor on each access.
    /// </summary>
    static public RationalNumber Zero { get { return new(0); } }
    public BigInteger Numerator;
    public BigInteger Denominator;

    public RationalNumber(long value)
    {
        this.Numerator = value;
        this.Denominator = 1;
        
    }
    public RationalNumber(BigInteger n, BigInteger d)
    {
        // Zero and negative denominators are refused, so callers such as DivideBy must move the
        // sign into the numerator first.
        if (d < 1)
        {
            throw new ArgumentException("Positive, non-zero denominator required.");
        }

        // The divisor is non-negative, so the sign stays on the numerator: -6/8 has gcd 2 and
        // becomes -3/4. For n = 0 the gcd equals d, so 0/5 becomes 0/1.
        var gcd = BigInteger.GreatestCommonDivisor(n, d);

        if (1 < gcd)
        {
            n /= gcd;
            d /= gcd;
        }

        this.Numerator = n;
        this.Denominator = d;
    }

    static public implicit operator RationalNumber(long value) => new(value);

    //C# will expect that we only overload relational operators if we overload equality operators as well.
    public override bool Equals(object? obj) => (obj is RationalNumber) && (0 == (CompareTo((RationalNumber)obj)));
    /// <summary>
    /// Equal values share one reduced form when built by the constructors, so they also share this
    /// hash.
    /// </summary>
    public override int GetHashCode() => Numerator.GetHashCode() + Denominator.GetHashCode();
    #region Relational and Equality Operators
    public static bool operator <(RationalNumber a, RationalNumber b) => a.CompareTo(b) < 0;
    public static bool operator <=(RationalNumber a, RationalNumber b) => a.CompareTo(b) <= 0;
    public static bool operator >(RationalNumber a, RationalNumber b) => a.CompareTo(b) > 0;
    public static bool operator >=(RationalNumber a, RationalNumber b) => a.CompareTo(b) >= 0;
    public static bool operator ==(RationalNumber a, RationalNumber b) => a.CompareTo(b) == 0;
    public static bool operator !=(RationalNumber a, RationalNumber b) => a.CompareTo(b) != 0;
    #endregion
    #region Arithmetic Operators
    public static RationalNumber operator +(RationalNumber a, RationalNumber b) => a.Add(b);
    /// <summary>
    /// Subtraction is addition of b negated through Multiply(-1).
    /// </summary>
    public static RationalNumber operator -(RationalNumber a, RationalNumber b) => a.Add(b.Multiply(-1));
    public static RationalNumber operator *(RationalNumber a, RationalNumber b) => a.Multiply(b);
    #endregion

    /// <summary>
    /// For example, 1/3 prints as "1/3(0.3333)".
    /// </summary>
    public override string ToString() => Numerator.ToString() + "/" + Denominator.ToString() + "(" + ToDecimal(4).ToString() + ")";

    public RationalNumber(decimal value)
    {
        var split = value.ToString(System.Globalization.CultureInfo.InvariantCulture).Split('.');
        var integral = BigInteger.Parse(split[0]);

        BigInteger n, d;
        if (1 < split.Length)
        {
            var f = split[1].Length;
            var fraction = BigInteger.Parse(split[1]);
            d = BigInteger.Pow(10, f);
            // The sign comes from value rather than the integral part, because "-0.5" parses its
            // integral part as zero. Traced: -1.25 gives integral -1, fraction 25 and d = 100, so
            // n = -100 - 25 = -125, which reduces to -5/4.
            n = integral * d + (value < 0 ? -fraction : fraction);
        }
        else
        {
            d = BigInteger.One;
            n = integral;
        }

        var gcd = BigInteger.GreatestCommonDivisor(n, d);
        if (1 < gcd)
        {
            n /= gcd;
            d /= gcd;
        }

        this.Numerator = n;
        this.Denominator = d;
    }

    public RationalNumber(RationalNumber other) => (Numerator, Denominator) = (other.Numerator, other.Denominator);

    public RationalNumber Add(RationalNumber other)
    {
        // m is the least common multiple of the denominators. For 1/4 + 1/6 the gcd is 2, so m =
        // 12 and n = 1*3 + 1*2 = 5, giving 5/12.
        var m = (Denominator * other.Denominator) / BigInteger.GreatestCommonDivisor(Denominator, other.Denominator);

        var n = (Numerator * (m / Denominator)) + (other.Numerator * (m / other.Denominator));

        return new RationalNumber(n, m);
    }

    public RationalNumber DivideBy(RationalNumber other)
    {
        // Cross-multiplies; a negative divisor leaves d negative, so both signs are flipped. For
        // (1/2) / (-3/4): n = 4 and d = -6 become -4 and 6, which reduce to -2/3. A zero divisor
        // gives d = 0, and the constructor throws.
        BigInteger n = Numerator * other.Denominator, d = other.Numerator * Denominator;
        if (d < 0)
        {
            n = -n;
            d = -d;
        }
        return new RationalNumber(n, d);
    }

    public RationalNumber Multiply(RationalNumber other) => new(Numerator * other.Numerator, Denominator * other.Denominator);
    public RationalNumber Multiply(long value) => new((BigInteger)value * Numerator, Denominator);

    /// <summary>
    /// Reading only the numerator's sign is valid because the difference has a positive
    /// denominator.
    /// </summary>
    public int CompareTo(RationalNumber other)
    {
        var r = Add(other.Multiply(-1));

        return
            r.Numerator < 0 ? -1 :
            0 < r.Numerator ? 1 :
            0;
    }

    public decimal ToDecimal(int digits = 4, bool precise = false)
    {
        var f = BigInteger.Pow(10, digits);
        // The check passes when Denominator divides 10^digits, so the scaling is exact. 1/8 passes
        // for 4 digits; 1/3 throws.
        if (precise && (BigInteger.GreatestCommonDivisor(f, Denominator) != Denominator))
        {
            throw new ArgumentException("E2174-05: precise decimal representation not possible.");
        }
        // The numerator is scaled by 10^digits and the integer division truncates. For 5/4 with 4
        // digits, n = 12500, so the text splits into "1" and "2500" and parses as 1.25.
        var n = f * Numerator / Denominator;
        var s = n.ToString("D" + digits, System.Globalization.CultureInfo.InvariantCulture);
        var intpart = s.Substring(0, s.Length - digits);
        var valpart = s.Substring(s.Length - digits);
        return decimal.Parse(intpart + "." + valpart, System.Globalization.CultureInfo.InvariantCulture);
    }
}

/*
 * Implements prime-field and elliptic-curve arithmetic for curves of the form y² = x³ + ax + b.
 * PrimeField holds the modulus and its sizes. FieldElement wraps a value reduced into [0, P) and
 * overloads the operators that ECCurve and ECPoint use to add points and multiply them by scalars.
 * ECDomainParameters binds a curve, a base point G and a second PrimeField over the order n, which
 * reduces scalars and hash values, and can build two named 256-bit curves. BigIntegerEncoding
 * converts between BigInteger and fixed-width big-endian byte strings for point encodings and
 * hashing, and RandomSource draws uniform integers for PrimeField.GetRandom.
 */
using System;
using System.Text;
using System.Numerics;
using Serialization.BER;
using System.Security.Cryptography;
using System.Linq;
using Common;

namespace Security.Foundation
{
    /// <summary>
    /// Extension methods that convert between BigInteger's little-endian two's-complement bytes and
    /// fixed-length, unsigned, big-endian octet strings.
    /// </summary>
    internal static class BigIntegerEncoding
    {
        
        /// <summary>
        /// The output width is the field's byte size, so every coordinate of that field encodes to
        /// the same length.
        /// </summary>
        public static byte[] EncodeOctetString(this BigInteger b, PrimeField f)
        {
            return EncodeOctetString(b, f.Bytes);
        }

        /// <summary>
        /// Copies at most n low-order bytes in reverse order, so the result is right-aligned and
        /// big-endian, and higher bytes are dropped. Example: 0x80 gives ToByteArray [0x80, 0x00],
        /// which becomes [0x00, 0x80] for n = 2, or [0x80] for n = 1 because the sign byte is cut.
        /// </summary>
        public static byte[] EncodeOctetString(this BigInteger b, int n)
        {
            byte[] os = new byte[n];
            byte[] octets = b.ToByteArray();
            for (int i = 0; i < n && i < octets.Length; i++)
                os[n - i - 1] = octets[i];
            return os.ToArray();
        }

        public static byte[] EncodeOctetString(this FieldElement e)
        {
            return EncodeOctetString(e.Value, e.Field);
        }
        
        /// <summary>
        /// Reads length bytes from offset as a big-endian number. Example: [0xFF] becomes the
        /// little-endian buffer [0xFF, 0x00], which is 255 rather than -1.
        /// </summary>
        public static BigInteger DecodeOctetString(this byte[] data, int offset, int length)
        {
            byte[] b = new byte[1 + length]; // add zero terminator to convert unsigned
            for (int i = 0; i < length; i++)
                b[length - i - 1] = data[offset + i];
            b[length] = 0;
            return new BigInteger(b);
        }

        public static BigInteger DecodeOctetString(this byte[] data)
        {
            return DecodeOctetString(data, 0, data.Length);
        }

    }

    /// <summary>
    /// A curve over a PrimeField with coefficients stored as FieldElements, plus its own point at
    /// infinity. Two curves are equal when their Key strings match.
    /// </summary>
    public class ECCurve
    {
        ECDomainParameters   _domain;

        public ECDomainParameters Domain
        {
            get { return _domain; }
        }

        public PrimeField Field
        {
            get { return _field; }
        }

        public FieldElement A
        {
            get { return _a; }
        }

        public FieldElement B
        {
            get { return _b; }
        }

        public ECPoint Infinity
        {
            get { return _infinity; }
        }

        /// <summary>
        /// Because equality and hashing go through this text of P, A and B, separate instances with
        /// the same values count as the same curve, whatever their domain. ECPoint.add relies on
        /// this when it checks that two points are compatible.
        /// </summary>
        public String Key
        {
            get { return String.Format("{0}, {1}, {2}", Field.P, A, B); }
        }

        /// <summary>
        /// The domain's Field must already be set. ECDomainParameters assigns Field before it
        /// constructs the curve.
        /// </summary>
        public ECCurve(ECDomainParameters domain, BigInteger a, BigInteger b)
            : this(domain.Field, a, b)
        {
            _domain = domain;
        }

        /// <summary>
        /// _field has to be assigned before _infinity, because the infinity point reads
        /// Curve.Field.Zero. The coefficients are reduced modulo p by FieldElement.
        /// </summary>
        public ECCurve(PrimeField f, BigInteger a, BigInteger b)
        {
            _field = f;
            _a = new FieldElement(f, a);
            _b = new FieldElement(f, b);
            _infinity = new ECPoint(this);
            // A zero discriminant 4a³ + 27b² (mod p) marks a singular curve, which is rejected.
            // The comparison uses FieldElement's == against a BigInteger.
            if ((A.power(3) * 4) + (B.power(2) * 27) == (BigInteger)0)
                throw new Exception("bad curve");
        }


        public override Int32 GetHashCode()
        {
            return this.Key.GetHashCode();
        }

        public override Boolean Equals(Object obj)
        {
            // ECCurve does not overload ==, so this is a reference check before the Key
            // comparison.
            if (this == obj)
                return true;
            else
                return (obj is ECCurve) && this.Key == (obj as ECCurve).Key;
        }

        /// <summary>
        /// Returns the y values for x: an empty array when x³ + ax + b has no square root in the
        /// field, otherwise the pair of roots from SquareRoot.
        /// </summary>
        public FieldElement[] CalculateY(BigInteger xarg)
        {
            if (xarg >= Field.P)
                throw new Exception("invalid point coordinate.");
            FieldElement x = new FieldElement(Field, xarg);
            // (a + x²)·x + b equals x³ + ax + b and needs one multiplication fewer.
            FieldElement yy = ((A + x * x) * x) + B;
            return Field.SquareRoot(yy);
        }

        readonly FieldElement   _a, _b;
        readonly ECPoint        _infinity;
        readonly PrimeField     _field;

    }

    /// <summary>
    /// Identifies the elliptic curve used for computing a given EC-DSA signature.
    /// </summary>
    public class ECDomainParameters
    {
        /// <summary>
        /// The underlying prime field Fp
        /// </summary>
        public PrimeField Field { get; private set; }

        /// <summary>
        /// The elliptic curve used on the field
        /// </summary>
        public ECCurve Curve { get; private set; }

        /// <summary>
        /// generator point of prime order q
        /// </summary>
        public ECPoint G { get; private set; }

        /// <summary>
        /// Field to operate phase one
        /// </summary>
        public PrimeField Group { get; private set; }

        /// <summary>
        /// Typical name of the curve
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// OID of the curve if applicable
        /// </summary>
        public ObjectIdentifier OID { get; set; }

        /// <summary>
        /// Factory for generic EC domain
        /// </summary>
        public ECDomainParameters(BigInteger p, BigInteger a, BigInteger b, BigInteger gx, BigInteger gy, BigInteger n)
        {
            // Field must exist before Curve, because ECCurve(domain, ...) takes domain.Field.
            this.Field = new PrimeField(p);
            this.Curve = new ECCurve(this, a, b);
            // G is created after Curve, since the point takes its field from the curve.
            this.G = new ECPoint(this.Curve, gx, gy);
            // Group is the field modulo the order n. Hash values and scalars are reduced in it,
            // and LBits and LBytes come from it.
            this.Group = new PrimeField(n);
        }

        public string ToDebugString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("p = 0x{0:X}\n", this.Field.P);
            sb.AppendFormat("a = 0x{0:X}\n", Curve.A);
            sb.AppendFormat("b = 0x{0:X}\n", Curve.B);
            sb.AppendFormat("G = {0}\n", G);
            sb.AppendFormat("q = {0:X}\n", this.Group.P);

            return sb.ToString();
        }

        /// <summary>
        /// Hashes with SHA-256, converts the digest through HashToInteger, and reduces the result
        /// modulo n by wrapping it in a Group element.
        /// </summary>
        public FieldElement H2GE(byte[] data)
        {
            var hash = H(data);
            return new FieldElement(Group, HashToInteger(hash));
        }

        public FieldElement H2GE(string text)
        {
            var hash = H(text);
            return new FieldElement(Group, HashToInteger(hash));
        }

        /// <summary>
        /// Unlike H2GE, the integer is returned without reduction modulo n.
        /// </summary>
        public BigInteger H2E(string text)
        {
            return H2E(Encoding.UTF8.GetBytes(text));
        }

        public BigInteger H2E(byte[] data)
        {
            var hash = H(data);
            return HashToInteger(hash);
        }

        /// <summary>
        /// Reverses ToByteArray to big-endian, skips leading zero bytes and right-aligns the rest
        /// in an LBytes buffer. Example: 0x80 gives [0x80, 0x00], reversed to [0x00, 0x80]. The
        /// sign byte is skipped, and 0x80 lands in the last of LBytes bytes.
        /// </summary>
        public byte[] E2H(BigInteger b)
        {
            byte[] data = b.ToByteArray().Reverse().ToArray();

            int lpos = 0;
            while (data[lpos] == 0)
                lpos++;
            
            var result = new byte[LBytes];
            var rpos = LBytes - (data.Length - lpos);
            Array.Copy(data, lpos, result, rpos, data.Length - lpos);

            return result;
        }

        /// <summary>
        /// A new SHA256 instance is created on every call.
        /// </summary>
        public byte[] H(byte[] data)
        {
            return SHA256.Create().ComputeHash(data);
        }

        public byte[] H(string text)
        {
            return H(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// For each index i from Group.Bytes up to the hash length, clears bit i&amp;7 of byte
        /// i&gt;&gt;3 in the caller's array, then reads the whole array as an unsigned big-endian
        /// number. With a 32-byte SHA-256 digest and a 256-bit order, where Group.Bytes is 32, the
        /// loop does not run.
        /// </summary>
        public BigInteger HashToInteger(byte[] hash)
        {
            int hsz = hash.Length;
            int lgm = Group.Bytes;
     
            for (int i = lgm; i < hsz; i++)
            {
                int yi = i >> 3;
                int bi = i & 7;
                hash[yi] = (byte)(hash[yi] & ~(1 << bi));
            }

            return BigIntegerEncoding.DecodeOctetString(hash);
        }

        public int LBits
        {
            get { return Group.Bits; }
        }

        public int LBytes
        {
            get { return Group.Bytes; }
        }

        /// <summary>
        /// Name matching ignores case, and "p256" and "secp256r1" give the same parameters. Only
        /// that curve gets an OID. Any other name throws.
        /// </summary>
        public static ECDomainParameters Create(string curvename)
        {
            var curve = curvename.ToLower();
            switch (curve)
            {
            case "p256":
            case "secp256r1":
                {
                    var p = BigInteger.Parse("115792089210356248762697446949407573530086143415290314195533631308867097853951");
                    // p - 3 is the coefficient -3 in the field.
                    var a = p - 3;
                    var b = BigInteger.Parse("41058363725152142129326129780047268409114441015993725554835256314039467401291");
                    var gx = BigInteger.Parse("48439561293906451759052585252797914202762949526041747995844080717082404635286");
                    var gy = BigInteger.Parse("36134250956749795798585127919587881956611106672985015071877198253568414405109");
                    var n = BigInteger.Parse("115792089210356248762697446949407573529996955224135760342422259061068512044369");
                    return new ECDomainParameters(p, a, b, gx, gy, n){Name = "secp256r1", OID = ObjectIdentifier.Parse("1.2.840.10045.3.1.7")};
                }

            case "secp256k1":
                {
                    // The leading 0 stops the HexNumber parse from reading the top bit as a sign,
                    // which keeps each value positive.
                    var p = BigInteger.Parse("0FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFC2F", System.Globalization.NumberStyles.HexNumber);
                    var a = new BigInteger(0);
                    var b = new BigInteger(7);
                    var gx = BigInteger.Parse("79BE667EF9DCBBAC55A06295CE870B07029BFCDB2DCE28D959F2815B16F81798", System.Globalization.NumberStyles.HexNumber);
                    var gy = BigInteger.Parse("483ADA7726A3C4655DA4FBFC0E1108A8FD17B448A68554199C47D08FFB10D4B8", System.Globalization.NumberStyles.HexNumber);
                    var n = BigInteger.Parse("0FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEBAAEDCE6AF48A03BBFD25E8CD0364141", System.Globalization.NumberStyles.HexNumber);
                    return new ECDomainParameters(p, a, b, gx, gy, n) { Name = "secp256k1" };
                }
            }
            throw new Exception(string.Format("curve '{0}' is unknown", curvename));
        }
    }

    /**
     * The elliptic point which holds the coorodinates X,Y.
     */
    public class ECPoint
    {
        public ECCurve Curve { get; private set; }

        public FieldElement X { get; private set; }

        public FieldElement Y { get; private set; }

        public Boolean Infinity { get; private set; }

        /// <summary>
        /// The point at infinity: the flag is set and both coordinates are the field's zero.
        /// </summary>
        public ECPoint(ECCurve curve)
        {
            this.Curve = curve;
            this.Infinity = true;
            this.X = this.Y = this.Curve.Field.Zero;
        }

        /// <summary>
        /// Coordinates are reduced modulo p and Infinity stays false. This constructor does not
        /// check the curve equation; Uncompress calls Validate where it needs that check.
        /// </summary>
        public ECPoint(ECCurve curve, BigInteger x, BigInteger y)
        {
            this.Curve = curve;
            this.X = new FieldElement(Curve.Field, x);
            this.Y = new FieldElement(Curve.Field, y);
        }

        public override String ToString()
        {
            if (Infinity)
                return "(inf)";
            else
                return String.Format("({0},{1})", X.ToBigInteger().ToString("X"), Y.ToBigInteger().ToString("X"));
        }

        /// <summary>
        /// The compressed form is a 0x02 (even y) or 0x03 (odd y) prefix followed by x in
        /// Field.Bytes bytes, which is 33 bytes for a 256-bit field. Otherwise builds the
        /// 0x04-prefixed form from the x and y encodings.
        /// </summary>
        public byte[] Compress(bool compress = true)
        {
            if (compress)
            {
                byte ybyte = (byte)(Y.Value.IsEven ? 0x02 : 0x03);
                var xvector = BigIntegerEncoding.EncodeOctetString(X);
                byte[] data = new byte[xvector.Length + 1];
                data[0] = ybyte;
                for (int i = 0; i < xvector.Length; i++)
                    data[1 + i] = xvector[i];
                return data;
            }
            var xvec = BigIntegerEncoding.EncodeOctetString(X);
            var yvec = BigIntegerEncoding.EncodeOctetString(Y);
            return new byte[] { 0x04 }.Concat(xvec, yvec);
        }

        /// <summary>
        /// Chooses the format by length, with L = domain.LBytes. For L = 32: 64 bytes is raw x‖y,
        /// 33 bytes is compressed, 65 bytes is the prefixed full form. Any other length throws.
        /// </summary>
        public static ECPoint Uncompress(ECDomainParameters domain, byte[] data)
        {
            int lbytes = domain.LBytes;
            if (data.Length == lbytes * 2)
            {
                BigInteger x = BigIntegerEncoding.DecodeOctetString(data, 0, lbytes);
                BigInteger y = BigIntegerEncoding.DecodeOctetString(data, lbytes, lbytes);
                var point = new ECPoint(domain.Curve, x, y);
                // The raw form carries no prefix, so the point is checked with Validate before it
                // is returned.
                if (!point.Validate())
                    throw new Exception("bad curve point.");
                return point;
            }
            if (data.Length == lbytes + 1)
            {
                bool oddy = false;
                switch (data[0])
                {
                    case 0x02:
                        oddy = false;
                        break;
                    case 0x03:
                        oddy = true;
                        break;
                    default:
                        throw new ArgumentException();
                }
                BigInteger x = BigIntegerEncoding.DecodeOctetString(data, 1, lbytes);
                FieldElement[] ys = domain.Curve.CalculateY(x);
                if (ys.Length == 0)
                    throw new Exception("invalid curve point in compressed format.");
                // Picks the root whose parity matches the prefix. If ys[0] is even and the prefix
                // is 0x02, true ^ false selects ys[0]. With 0x03 the XOR is false and ys[1], which
                // is p - ys[0] and odd, is chosen.
                BigInteger y = (BigInteger)(ys[0].Value.IsEven ^ oddy ? ys[0] : ys[1]);
                return new ECPoint(domain.Curve, x, y);
            }
            if (data.Length == 1 + lbytes * 2)
            {
                BigInteger x = BigIntegerEncoding.DecodeOctetString(data, 1, lbytes);
                BigInteger y = BigIntegerEncoding.DecodeOctetString(data, 1 + lbytes, lbytes);
                FieldElement[] yse = domain.Curve.CalculateY(x);
                // The full form is accepted only if y is one of the two square roots computed for
                // x.
                if (y != (yse[0]) && y != (yse[1]))
                    throw new Exception("bad curve point.");
                return new ECPoint(domain.Curve, x, y);
            }
            throw new Exception("invalid curve point format.");
        }

        public override Boolean Equals(Object obj)
        {
            // Only X and Y values are compared; the Infinity flag is not.
            return obj is ECPoint && IsEqualPoint((ECPoint)obj);
        }

        public override int GetHashCode()
        {
            // Equal points share X, so hashing X alone stays consistent with Equals.
            return X.GetHashCode();
        }

        /// <summary>
        /// Determines whether [is equal point] [the specified other].
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns>
        /// 	<c>true</c> if [is equal point] [the specified other]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsEqualPoint(ECPoint other)
        {
            return (this.X == other.X) && (this.Y == other.Y);
        }

        public static bool operator ==(ECPoint a, ECPoint b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ECPoint a, ECPoint b)
        {
            return !a.Equals(b);
        }

        public static ECPoint operator +(ECPoint a, ECPoint b)
        {
            return add(a, b);
        }

        public static ECPoint operator *(BigInteger a, ECPoint b)
        {
            return b.multiply(a);
        }

        public bool Validate()
        {
            // Checks y² = x³ + ax + b in the field.
            return Y * Y == X.power(3) + Curve.A * X + Curve.B;
        }

        /// <summary>
        /// Adds two points.
        /// </summary>
        public static ECPoint add(ECPoint a, ECPoint b)
        {
            // Compatibility is decided by ECCurve.Equals, that is by matching Key text.
            if (!a.Curve.Equals(b.Curve))
                throw new Exception("incompatible curve points");
            ECCurve c = a.Curve;
            // Deal with infinity: Geometrically we can justify
            // taking this to be a point (0, 0) on the curve.
            if (a.Infinity && b.Infinity)
                return a.Curve.Infinity;
            if (a.Infinity)
                return b;
            if (b.Infinity)
                return a;
            // Equal x with a different y means b = -a, and equal x with y = 0 is a doubling with a
            // vertical tangent. Both give infinity. Equal points with nonzero y fall through to
            // doubling.
            if (a.X == b.X)
            {
                if ((a.Y == (BigInteger)0) || (a.Y != b.Y))
                    return a.Curve.Infinity;
            }
            // http://en.wikipedia.org/wiki/Elliptic_curve_point_multiplication
            // Generic ECC mathematical operations (add, sub, and & mul)
            if (a.X != b.X)
            {   // distinct points
                // Chord rule: slope l = (y2 - y1)/(x2 - x1), x3 = l² - x1 - x2, y3 = l(x1 - x3) -
                // y1. The division is a multiplication by the modular inverse.
                FieldElement l = (b.Y - a.Y) / (b.X - a.X);
                var x = l.power(2) - a.X - b.X;
                var y = l * (a.X - x) - a.Y;
                return new ECPoint(c, x, y);
            }
            else
            {   // same point (doubling)
                // Tangent rule: slope (3x² + a)/(2y), then x3 = l² - 2x and y3 as in the chord
                // case.
                FieldElement l = (new BigInteger(3) * a.X.power(2) + c.A) / (new BigInteger(2) * a.Y);
                var x = l.power(2) - new BigInteger(2) * a.X;
                var y = l * (a.X - x) - a.Y;
                return new ECPoint(c, x, y);
            }
        }

        /// <summary>
        /// Multiplies the specified b.
        /// </summary>
        /// <param name="b">The b.</param>
        /// <returns></returns>
        public ECPoint multiply(BigInteger b)
        {
            // Right-to-left double-and-add. Example b = 5 (binary 101): bit 0 adds P, giving P,
            // and x doubles to 2P. Bit 1 is clear, and x becomes 4P. Bit 2 gives P + 4P = 5P. A
            // negative b skips the loop and returns infinity.
            if (Infinity || b == 0)
                return Curve.Infinity;
            var x = this;
            var product = Curve.Infinity;
            while (b > 0)
            {
                if (0 != (b & 1))
                    product = add(product, x);
                b >>= 1;
                x = add(x, x);
            }
            return product;
        }
    }

    /// <summary>
    /// An integer modulo its field's P, kept in [0, P) by Normalize on construction, with
    /// overloaded arithmetic and comparison operators.
    /// </summary>
    public class FieldElement
    {
        /// <summary>
        /// The underlying prmitive finite field with prime P parameter
        /// </summary>
        readonly PrimeField _field;

        public PrimeField Field { get { return _field; } }

        /// <summary>
        /// The Reminder value of this scalar in P-field
        /// </summary>
        public BigInteger Value { get; private set; }

        /// <summary>
        /// Initilaize new instance of
        /// </summary>
        /// <param name="f">prime field reference</param>
        public FieldElement(PrimeField f)
        {
            // Value is left at its default of 0 here; the two-argument constructor sets and
            // normalizes it.
            _field = f;
        }

        public FieldElement(PrimeField f, BigInteger v) : this(f)
        {
            Value = Normalize(v);
        }

        public override String ToString()
        {
            return String.Format("0x{0:X}", Value, Field.P);
        }

        /// <summary>
        /// C#'s % keeps the dividend's sign, so negatives are lifted once. Example with P = 7: -3 %
        /// 7 = -3, and adding 7 gives 4.
        /// </summary>
        public BigInteger Normalize(BigInteger v)
        {
            var r = v % Field.P;
            if (r < 0)
                r += Field.P;
            return r;
        }

        /// <summary>
        /// Compares each element's P with the first one's and throws on a mismatch. It is called by
        /// add and substract on two elements, by operator * and by the static Equals.
        /// </summary>
        internal static void ValidateParameterFields(params FieldElement[] es)
        {
            var e0 = es.First();
            if (es.Skip(1).Any(e => !e.Field.P.Equals(e0.Field.P)))
                    throw new Exception("prime field parameters must have same field.");
        }

        public static FieldElement add(FieldElement a, FieldElement b)
        {
            ValidateParameterFields(a, b);
            return new FieldElement(a.Field, a.Value + b.Value);
        }

        public static FieldElement add(FieldElement a, BigInteger b)
        {
            return new FieldElement(a.Field, a.Value + b);
        }

        public static FieldElement substract(FieldElement a, FieldElement b)
        {
            ValidateParameterFields(a, b);
            return new FieldElement(a.Field, a.Value - b.Value);
        }

        public static FieldElement substract(FieldElement a, BigInteger b)
        {
            ValidateParameterFields(a);
            return new FieldElement(a.Field, a.Value - b);
        }

        public FieldElement multiply(BigInteger b)
        {
            return new FieldElement(Field, Value * b);
        }
        
        public FieldElement multiply(FieldElement b)
        {
            return new FieldElement(Field, Value * b.Value);
        }

        /// <summary>
        /// Extended Euclid that tracks only the coefficient of Value. Example: Value 3, P 7 ends
        /// with r = 1 and t = -2, which normalizes to 5, and 3·5 = 15 ≡ 1.
        /// </summary>
        public FieldElement modularInverse()
        {
            BigInteger newr = Value, t = 0;
            BigInteger r = Field.P, newt = 1;
            while (newr > 0)
            {
                BigInteger rem;
                BigInteger q = BigInteger.DivRem(r, newr, out rem);
                BigInteger tmpt = newt;
                newt = t - q * newt;
                t = tmpt;
                r = newr;
                newr = rem;
            }
            // A Value of 0 skips the loop and leaves r = P, so it throws. Division by a zero
            // element therefore fails here.
            if (r == 1)
                return new FieldElement(Field, t);
            throw new Exception("must be comprime.");
        }

        /// <summary>
        /// BigInteger.ModPow requires a non-negative exponent.
        /// </summary>
        public FieldElement power(int k)
        {
            return new FieldElement(Field, BigInteger.ModPow(Value, k, Field.P));
        }

        public FieldElement power(BigInteger k)
        {
            return new FieldElement(Field, BigInteger.ModPow(Value, k, Field.P));
        }

        public bool IsEqual(FieldElement b)
        {
            return Value == b.Value;
        }

        public override Int32 GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// A BigInteger is reduced into this field first. In the field of 7, the element 3 equals
        /// the BigInteger 10.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj is FieldElement)
                return IsEqual(obj as FieldElement);
            if (obj is BigInteger)
                return IsEqual(new FieldElement(Field, (BigInteger)obj));
            return false;
        }

        /// <summary>
        /// Lets elements be passed where a BigInteger is expected, such as BigInteger.ModPow in
        /// SquareRoot and the cast in ECPoint.Uncompress.
        /// </summary>
        public static implicit operator BigInteger(FieldElement a)
        {
            return a.Value;
        }

        public BigInteger ToBigInteger()
        {
            return this;
        }

        public static FieldElement operator +(FieldElement a, FieldElement b)
        {
            return FieldElement.add(a, b);
        }
     
        public static FieldElement operator +(FieldElement a, BigInteger b)
        {
            return FieldElement.add(a, b);
        }

        public static FieldElement operator -(FieldElement a, FieldElement b)
        {
            return FieldElement.substract(a, b);
        }

        public static FieldElement operator -(FieldElement a, BigInteger b)
        {
            return FieldElement.substract(a, b);
        }

        public static FieldElement operator -(FieldElement a, int b)
        {
            return FieldElement.substract(a, b);
        }
        
        public static FieldElement operator *(FieldElement a, FieldElement b)
        {
            ValidateParameterFields(a, b);
            return a.multiply(b.Value);
        }
        public static FieldElement operator *(FieldElement a, BigInteger b)
        {
            return a.multiply(b);
        }
        public static FieldElement operator *(BigInteger a, FieldElement b)
        {
            return b.multiply(a);
        }
        
        /// <summary>
        /// Division multiplies by the divisor's modular inverse. For an even n, n / 2 therefore
        /// equals exact halving, because the result is below P and twice it gives n.
        /// </summary>
        public static FieldElement operator /(FieldElement a, FieldElement b)
        {
            return a.multiply(b.modularInverse());
        }
        public static FieldElement operator /(FieldElement a, BigInteger b)
        {
            return a.multiply(new FieldElement(a.Field, b).modularInverse());
        }
        public static FieldElement operator /(FieldElement a, int b)
        {
            return a.multiply(new FieldElement(a.Field, b).modularInverse());
        }
        
        /// <summary>
        /// Two nulls compare equal, and one null compares unequal to anything. Only non-null
        /// elements reach the field check.
        /// </summary>
        public static bool Equals(FieldElement a, FieldElement b)
        {
            if ((Object)a == null || (Object)b == null)
                return (Object)a == (Object)b;
            ValidateParameterFields(a, b);
            return a.IsEqual(b);
        }

        public static bool Equals(FieldElement a, BigInteger bi)
        {
            if ((Object)a == null || (Object)bi == null)
                return (Object)a == (Object)bi;
            FieldElement b = new FieldElement(a.Field, bi);
            return a.IsEqual(b);
        }

        public static bool operator ==(FieldElement a, FieldElement b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(FieldElement a, FieldElement b)
        {
            return !Equals(a, b);
        }

        public static bool operator ==(FieldElement a, BigInteger b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(FieldElement a, BigInteger b)
        {
            return !Equals(a, b);
        }

    }

    /// <summary>
    /// Performs modular arithmetic in Prime field P
    /// </summary>
    public class PrimeField
    {
        /// <summary>
        /// Prime P parameter
        /// </summary>
        BigInteger  _p;
        /// <summary>
        /// precalculted (P-1)/2 for Legendre purposes
        /// </summary>
        FieldElement       _p_1div2;

        public BigInteger P
        {
            get { return _p; }
        }

        /// <summary>
        /// Bits is floor(log₂ P) and Bytes rounds Bits up to whole bytes. For a P just below 2²⁵⁶,
        /// Bits is 255 and Bytes is 32.
        /// </summary>
        public int Bits { get; private set; }

        public int Bytes { get; private set; }

        /// <summary>
        /// shortcut reserved value of Zero
        /// </summary>
        public FieldElement Zero
        {
            get { return new FieldElement(this, (BigInteger)0); }
        }

        /// <summary>
        /// shortcut reserved value of One
        /// </summary>
        public FieldElement One
        {
            get { return new FieldElement(this, (BigInteger)1); }
        }

        public PrimeField(BigInteger p)
        {
            _p = p;
            // _p must be set first, because the FieldElement constructor normalizes against
            // Field.P. (P - 1)/2 is below P, so it stays unchanged.
            _p_1div2 = new FieldElement(this, (_p - 1) / 2);
            Bits = (int)Math.Floor(BigInteger.Log(P, 2.0));
            Bytes = (Bits + 7) / 8;
        }
        
        /// <summary>
        /// Gets a random value
        /// </summary>
        /// <param name="margin"></param>
        /// <returns></returns>
        public FieldElement GetRandom(int margin)
        {
            // The result lies in [margin, P - margin], because GetRandomInRange excludes its upper
            // bound. Example: P = 13 and margin 1 give 1..12. P must exceed 2·margin.
            if (P <= 2 * margin)
                throw new ArgumentException();
            BigInteger r = RandomSource.GetRandomInRange(margin, P - margin + 1);
            return new FieldElement(this, r);
        }

        private FieldElement normalize(BigInteger v)
        {
            return new FieldElement(this, v);
        }

        public int legendre(FieldElement e)
        {
            // Euler's criterion: e^((P-1)/2) is 1 for a nonzero square, P - 1 for a non-square and
            // 0 for zero. These map to 1, -1 and 0.
            FieldElement l = e.power(_p_1div2);
            if (l == P - 1)
                return -1;
            return (int)l.Value;
        }

        /// <summary>
        /// Square root method implemented using Tonelli-Shanks algorithm
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public FieldElement[] SquareRoot(FieldElement e)
        {
            // Any value whose Legendre symbol is not 1 gets an empty array, zero included.
            if (legendre(e) != 1)
                return new FieldElement[0];

            FieldElement nr = new FieldElement(this, 2);
            // Steps upward from 2 until it reaches a non-square (symbol -1). Example P = 7: 2 is a
            // square, so 3 is chosen.
            while (legendre(nr) > -1)
                nr += (BigInteger)1;

            // Writes P - 1 as n·2^s with n odd. Example P = 13: 12 → 6 → 3, so n = 3 and s = 2.
            FieldElement n = new FieldElement(this, P - (BigInteger)1);
            int s = 0;
            while (n.Value.IsEven)
            {
                n /= 2;
                s++;
            }
            
            FieldElement x = e.power(n);
            FieldElement b = nr.power(n);
            int r = 0;
            
            /*Calculate first r bit as most significant bit of b*/
            for (int i = 0; i < s; i++)
            {
                // Bit i of r is set when (x·b^r)^(2^(s-1-i)) equals -1. The bits of r are built
                // from the lowest up.
                BigInteger e1 = (BigInteger.Pow(2, s - 1 - i));
                FieldElement x1 = x * (b.power(r));
                
                if (BigInteger.ModPow(x1, e1, this.P) == this.P - 1)
                    r += (1 << i);
            }
            
            /*calculate roots of square */
            FieldElement y = e.power((n + (BigInteger)1) / 2);
            // The root is e^((n+1)/2)·b^(r/2). Example P = 7, e = 2: n = 3, s = 1, e³ = 1 so r =
            // 0, and j = 2² = 4. Indeed 4² = 16 ≡ 2.
            FieldElement b1 = b.power(r / 2);
            FieldElement j = new FieldElement(this, y * b1);

            // The second root is P - j, computed as Zero - j. For the example above it is 3.
            return new FieldElement[] { j, Zero - j };
        }
        
        /// <summary>
        /// An element x + y·w where w² = _w2, stored as a pair of FieldElements of _f.
        /// </summary>
        private struct FP2Element
        {
            public FieldElement _x, _y;
            FieldElement _w2;
            PrimeField _f;
            
            public FP2Element(PrimeField f, FieldElement x, FieldElement y, FieldElement w2)
            {
                _f = f;
                _x = x;
                _y = y;
                _w2 = w2;
            }
            
            /// <summary>
            /// Multiplies by the original element n - 1 times with (a + bw)(c + dw) = (ac + w²bd) +
            /// (ad + bc)w, so the cost grows linearly with n. An n of 1 or less returns the element
            /// itself.
            /// </summary>
            public FP2Element power(BigInteger n)
            {
                FieldElement x = this._x;
                FieldElement y = this._y;
                for (BigInteger i = 1; i < n; i++)
                {
                    FieldElement ax = x * this._x + _w2 * y * this._y;
                    FieldElement ay = x * this._y + y * this._x;
                    x = ax;
                    y = ay;
                }
                return new FP2Element(_f, x, y, _w2);
            }
        }
    }

    /// <summary>
    /// Source of the cryptographically strong random values.
    /// Internal implementation is based on RandomNumberGenerator. 
    /// </summary>
    public class RandomSource
    {
        /// <summary>
        /// One generator is shared by every static member.
        /// </summary>
        static RandomNumberGenerator _rnd = RandomNumberGenerator.Create();

        public static void GetBytes(byte[] bytes)
        {
            _rnd.GetBytes(bytes);
        }
        
        /// <summary>
        /// Returns a uniform value in [min, max). Example: min 1, max 13 give d = 12 and one octet,
        /// so dp = 255, rn = 21 and rm = 3. Draws below 252 are kept, and 1 + dn/21 falls in 1..12.
        /// </summary>
        public static BigInteger GetRandomInRange(BigInteger min, BigInteger max)
        {
            BigInteger bi;
            BigInteger d = max - min;
            int logb = (int)Math.Floor(BigInteger.Log(d, 2.0));
            int octets = (logb + 8) / 8;
            logb = 8 * octets;
            var dp = BigInteger.Pow(2, logb) - 1;
            BigInteger dn, rm, rn;
            while (true)
            {
                // The extra byte is zeroed, so BigInteger reads the random octets as a
                // non-negative value between 0 and dp.
                byte[] data = new byte[octets + 1];
                _rnd.GetBytes(data);
                data[octets] = 0;
                dn = new BigInteger(data);
                if (dn != dp)
                {
                    rn = BigInteger.DivRem(dp, d, out rm);
                    // Keeping only draws below dp - rm, which equals rn·d, gives every quotient
                    // dn/rn from 0 to d - 1 exactly rn draws, so there is no modulo bias.
                    if (dn < dp - rm)
                        break;
                }
            }
            bi = min + (dn / rn);
            return bi;
        }
    }
}

/*
 * Signs and verifies DSA-style signatures over elliptic-curve domain parameters, hashing the
 * message to an integer with the domain's H2E. Sign keeps drawing random nonces until both r and s
 * are nonzero. Verify throws on out-of-range values and returns false on a mismatch.
 */
using Security.Foundation;
using System.Numerics;
using Security.Exceptions;
using Security.Principals;
using Common;

#pragma warning disable CA1303 // Do not pass literals as localized parameters

namespace Security.Methods.Asymmetric
{
    static class DSASignCore
    {
        public static void Sign(byte[] m, ECDomainParameters domain, BigInteger key, out byte[] rout, out byte[] sout)
        {
            ECPoint G = domain.G;
            BigInteger P = domain.Group.P;
            BigInteger r;
            FieldElement k, s;
            BigInteger H = domain.H2E(m);

            // A zero r or s would give an unusable signature, so a fresh k is drawn until both are
            // nonzero.
            while (true)
            {
                k = domain.Group.GetRandom(1);  // returns number in field
                r = (((BigInteger)k * G).X) % P;

                if (0 == r)
                    continue;

                s = k.modularInverse() * (H + r * key);

                if (s == 0)
                    continue;

                break;
            }

            rout = BigIntegerEncoding.EncodeOctetString(r, domain.Group); // P octets
            sout = BigIntegerEncoding.EncodeOctetString(s); // R + 1 bytes
        }

        public static bool Verify(byte[] m, ECPoint key, byte[] rin, byte[] sin)
        {
            ECDomainParameters domain = key.Curve.Domain;
            ECPoint G = domain.G;
            BigInteger P = domain.Group.P;
            ECPoint X;
            BigInteger r = BigIntegerEncoding.DecodeOctetString(rin);
            BigInteger s = BigIntegerEncoding.DecodeOctetString(sin);
            FieldElement w;
            BigInteger H = domain.H2E(m);

            // Out-of-range input throws rather than returning false, so callers must handle
            // SecuritySignatureException as well as a false result.
            if (r <= 0 || r >= P || s <= 0 || s >= P)
                throw new SecuritySignatureException("DSA signature parameters are invalid.");

            w = new FieldElement(domain.Group, s).modularInverse();
            // With w = s^-1 this computes X = (w*H)*G + (w*r)*key; for a valid signature, the x
            // coordinate of X mod P equals r.
            X = ((BigInteger)(w * H)) * G + ((BigInteger)(w * r)) * key;

            return r == (((BigInteger)X.X) % P);
        }
    }
}

#pragma warning restore CA1303 // Do not pass literals as localized parameters

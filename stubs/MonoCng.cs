// Stand-in for CngKey, CngKeyBlobFormat and ECDsaCng of System.Core, which throw
// NotImplementedException under mono. Compiled into the download helper when not building on
// Windows; a type in source wins over System.Core's (warning CS0436). Only the members that
// Release.Verify calls are here. The verification is real ECDSA over NIST P-256 with SHA-256,
// done with System.Numerics.BigInteger so the program stays one file.
using System.Numerics;

namespace System.Security.Cryptography
{
    sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    sealed class CngKey : IDisposable
    {
        internal BigInteger X, Y;

        /// <summary>A BCRYPT_ECCPUBLIC_BLOB of P-256: the ECS1 magic, the length 32, then x and y.</summary>
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || keyBlob == null || keyBlob.Length != 72
                || BitConverter.ToInt32(keyBlob, 0) != 0x31534345 || BitConverter.ToInt32(keyBlob, 4) != 32)
                throw new CryptographicException("Unsupported key blob.");
            var key = new CngKey { X = P256.Number(keyBlob, 8, 32), Y = P256.Number(keyBlob, 40, 32) };
            if (!P256.OnCurve(key.X, key.Y)) throw new CryptographicException("The point is not on P-256.");
            return key;
        }

        public void Dispose() { }
    }

    sealed class ECDsaCng : IDisposable
    {
        readonly CngKey _key;

        public ECDsaCng(CngKey key) { _key = key ?? throw new ArgumentNullException(nameof(key)); }

        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

        /// <summary>Verifies a raw r||s signature of the SHA-256 of data.</summary>
        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (HashAlgorithm != CngAlgorithm.Sha256) throw new CryptographicException("Only SHA-256 is supported.");
            if (signature == null || signature.Length != 64) return false;
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            return P256.Verify(_key.X, _key.Y, P256.Number(hash, 0, 32), P256.Number(signature, 0, 32), P256.Number(signature, 32, 32));
        }

        public void Dispose() { }
    }

    /// <summary>The curve's arithmetic in affine coordinates; a null point is the point at infinity.</summary>
    static class P256
    {
        static readonly BigInteger Prime = Hex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
        static readonly BigInteger B = Hex("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
        static readonly BigInteger Order = Hex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
        static readonly BigInteger[] G = { Hex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296"), Hex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5") };

        static BigInteger Hex(string value) => BigInteger.Parse("0" + value, Globalization.NumberStyles.HexNumber);

        /// <summary>An unsigned big-endian number.</summary>
        public static BigInteger Number(byte[] bytes, int offset, int count)
        {
            var little = new byte[count + 1];
            for (int i = 0; i < count; i++) little[i] = bytes[offset + count - 1 - i];
            return new BigInteger(little);
        }

        static BigInteger Mod(BigInteger value, BigInteger modulus) { var r = value % modulus; return r.Sign < 0 ? r + modulus : r; }

        static BigInteger Inverse(BigInteger value, BigInteger modulus) => BigInteger.ModPow(Mod(value, modulus), modulus - 2, modulus);

        public static bool OnCurve(BigInteger x, BigInteger y) =>
            x < Prime && y < Prime && Mod(y * y - (x * x * x - 3 * x + B), Prime).IsZero;

        static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            if (p == null) return q;
            if (q == null) return p;
            BigInteger slope;
            if (p[0] == q[0])
            {
                if (Mod(p[1] + q[1], Prime).IsZero) return null;
                slope = Mod((3 * p[0] * p[0] - 3) * Inverse(2 * p[1], Prime), Prime);
            }
            else slope = Mod((q[1] - p[1]) * Inverse(q[0] - p[0], Prime), Prime);
            var x = Mod(slope * slope - p[0] - q[0], Prime);
            return new[] { x, Mod(slope * (p[0] - x) - p[1], Prime) };
        }

        static BigInteger[] Multiply(BigInteger k, BigInteger[] point)
        {
            BigInteger[] result = null;
            for (; !k.IsZero; k >>= 1, point = Add(point, point))
                if (!k.IsEven) result = Add(result, point);
            return result;
        }

        public static bool Verify(BigInteger x, BigInteger y, BigInteger hash, BigInteger r, BigInteger s)
        {
            if (r.Sign <= 0 || r >= Order || s.Sign <= 0 || s >= Order) return false;
            var w = Inverse(s, Order);
            var sum = Add(Multiply(Mod(hash * w, Order), G), Multiply(Mod(r * w, Order), new[] { x, y }));
            return sum != null && Mod(sum[0], Order) == r;
        }
    }
}

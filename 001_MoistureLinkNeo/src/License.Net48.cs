using System.Management;
using System.Security.Cryptography;

namespace MoistureLinkNeo
{
    public static partial class License
    {
        /// <summary>One WMI property of the first instance of a class; "" on any failure.</summary>
        private static string Wmi(string className, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className);
                foreach (ManagementObject o in searcher.Get())
                    using (o) return o[property]?.ToString()?.Trim() ?? "";
            }
            catch { }
            return "";
        }
    }
}

namespace System.Security.Cryptography
{
    /// <summary>net48 lacks this .NET 5 enum; License.Verify names it.</summary>
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    /// <summary>The two .NET 5 ECDsa members License.Verify calls, for a P-256 key on net48.</summary>
    internal static class ECDsaNet48
    {
        public static void ImportSubjectPublicKeyInfo(this ECDsa e, byte[] spki, out int bytesRead)
        {
            // An uncompressed P-256 point (04 || X || Y) ends the SubjectPublicKeyInfo.
            int n = spki.Length;
            if (n < 65 || spki[n - 65] != 0x04) throw new CryptographicException("unsupported key");
            e.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = spki.Skip(n - 64).Take(32).ToArray(), Y = spki.Skip(n - 32).ToArray() },
            });
            bytesRead = n;
        }

        public static bool VerifyData(this ECDsa e, byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            if (format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation) return e.VerifyData(data, signature, hash);
            // DER: SEQUENCE { INTEGER r, INTEGER s } → r || s, 32 bytes each.
            try
            {
                int p = 2 + (signature[1] > 0x80 ? signature[1] - 0x80 : 0);
                var fixedSig = new byte[64];
                for (int k = 0; k < 2; k++)
                {
                    if (signature[p] != 0x02) return false;
                    int len = signature[p + 1];
                    var v = signature.Skip(p + 2).Take(len).SkipWhile(b => b == 0).ToArray();
                    if (v.Length > 32) return false;
                    Array.Copy(v, 0, fixedSig, k * 32 + 32 - v.Length, v.Length);
                    p += 2 + len;
                }
                return e.VerifyData(data, fixedSig, hash);
            }
            catch (IndexOutOfRangeException) { return false; }
        }
    }
}

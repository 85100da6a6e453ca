/*
 * Checks that manifest bytes carry a valid ECDSA P-256 signature over SHA-256, using a fixed
 * public key. Callers get the signature file's path from SigName, then pass the manifest and that
 * file to Verify. Every failure surfaces as InvalidDataException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LongerLauncher_velbetro
{
    // 매니페스트 서명 검증. manifest.json 본문의 SHA-256 으로 서명 파일 이름을 정한다
    // (sig/<sha256>.sig, base64 of raw r||s). 공개키는 P-256 X/Y 좌표로 하드코딩.
    public static class Signature
    {
        const string PubX = "HQhTbRkGmiK/0+IVnLJC+npWc3PhOHKWEaGARQSzKqk=";
        const string PubY = "SSpb2hEblYE0p8fKD1l2ydc8vjTo5YaPyFvMaeVf3V8=";

        public static string SigName(byte[] manifestBytes)
        {
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(manifestBytes);
                // The 32-byte hash becomes 64 lowercase hex characters, giving "sig/" plus 64 hex
                // characters plus ".sig".
                return "sig/" + BitConverter.ToString(h).Replace("-", "").ToLowerInvariant() + ".sig";
            }
        }

        public static void Verify(byte[] manifestBytes, byte[] sigFile)
        {
            byte[] sig;
            // Trim tolerates a trailing newline, and any decode error is reported as a format
            // problem.
            try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(sigFile).Trim()); }
            catch { throw new InvalidDataException("manifest signature format"); }
            // The signature is 64 bytes, a 32-byte r followed by a 32-byte s, which is the
            // fixed-size form VerifyData accepts.
            if (sig.Length != 64) throw new InvalidDataException("manifest signature length");
            var pp = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint {
                X = Convert.FromBase64String(PubX), Y = Convert.FromBase64String(PubY) } };
            using (var ec = ECDsa.Create(pp))
            {
                if (!ec.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256))
                    throw new InvalidDataException("manifest signature mismatch");
            }
        }
    }
}

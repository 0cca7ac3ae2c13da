// Replacement for the maker's DORVETRO signature helpers, written for real: reads a file's
// Authenticode signatures (a PE file's certificate table, or a .cat file that is PKCS#7 SignedData
// itself) with SignedCms. Nothing here checks that a signature is valid or trusted.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace DORVETRO
{
    public class AuthenticodeSignatureEx
    {
        private const string NestedSignatureOid = "1.3.6.1.4.1.311.2.4.1";
        private const ushort WinCertTypePkcsSignedData = 0x0002;

        public X509Certificate2? SignerCertificate { get; }
        public AuthenticodeSignatureEx? NestedSignature { get; }

        private AuthenticodeSignatureEx(SignedCms cms)
        {
            SignerInfo signer = cms.SignerInfos[0];
            SignerCertificate = signer.Certificate;
            var nested = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>()
                .Where(attribute => attribute.Oid.Value == NestedSignatureOid)
                .SelectMany(attribute => attribute.Values.Cast<AsnEncodedData>())
                .FirstOrDefault();
            if (nested != null)
            {
                NestedSignature = Decode(nested.RawData);
            }
        }

        /// <summary>
        /// The file's signatures, outermost first; none for an unsigned or unreadable file.
        /// </summary>
        public static List<AuthenticodeSignatureEx> GetAuthenticodeSignatures(string path)
        {
            var signatures = new List<AuthenticodeSignatureEx>();
            try
            {
                byte[] file = File.ReadAllBytes(path);
                if (file.Length > 1 && file[0] == 'M' && file[1] == 'Z')
                {
                    foreach (byte[] blob in ReadCertificateTable(file))
                    {
                        var signature = Decode(blob);
                        if (signature != null)
                        {
                            signatures.Add(signature);
                        }
                    }
                }
                else
                {
                    var signature = Decode(file);
                    if (signature != null)
                    {
                        signatures.Add(signature);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
            }
            return signatures;
        }

        private static AuthenticodeSignatureEx? Decode(byte[] signedData)
        {
            try
            {
                var cms = new SignedCms();
                cms.Decode(signedData);
                return cms.SignerInfos.Count > 0 ? new AuthenticodeSignatureEx(cms) : null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// The PKCS#7 blobs of the WIN_CERTIFICATE entries that the PE security directory points at.
        /// </summary>
        private static IEnumerable<byte[]> ReadCertificateTable(byte[] file)
        {
            if (file.Length < 0x40)
            {
                yield break;
            }
            int pe = BitConverter.ToInt32(file, 0x3C);
            if (pe < 0 || pe + 24 + 2 > file.Length || BitConverter.ToUInt32(file, pe) != 0x00004550)
            {
                yield break;
            }
            int optionalHeader = pe + 24;
            ushort magic = BitConverter.ToUInt16(file, optionalHeader);
            // The data directories follow the optional header's fixed part; the security
            // directory is the fifth.
            int directories = optionalHeader + (magic == 0x20B ? 112 : 96);
            int securityEntry = directories + 4 * 8;
            if (securityEntry + 8 > file.Length)
            {
                yield break;
            }
            long offset = BitConverter.ToUInt32(file, securityEntry);
            long end = Math.Min(file.Length, offset + BitConverter.ToUInt32(file, securityEntry + 4));
            while (offset > 0 && offset + 8 <= end)
            {
                int length = BitConverter.ToInt32(file, (int)offset);
                ushort type = BitConverter.ToUInt16(file, (int)offset + 6);
                if (length <= 8 || offset + length > end)
                {
                    yield break;
                }
                if (type == WinCertTypePkcsSignedData)
                {
                    yield return file.AsSpan((int)offset + 8, length - 8).ToArray();
                }
                // Entries are aligned on eight bytes.
                offset += (length + 7) & ~7;
            }
        }
    }

    public static class FileVersionInfoExtensions
    {
        /// <summary>
        /// The signer certificate of the file's first signature, or null.
        /// </summary>
        public static X509Certificate2? GetCertificate(this FileVersionInfo versionInfo)
        {
            return AuthenticodeSignatureEx.GetAuthenticodeSignatures(versionInfo.FileName).FirstOrDefault()?.SignerCertificate;
        }
    }

    public static class ConsoleExtensions
    {
        /// <summary>
        /// Writes "name: value", or the exception's message where the getter throws.
        /// </summary>
        public static void TryWriteProperty<T>(string name, Func<T> getter)
        {
            string text;
            try
            {
                text = $"{getter()}";
            }
            catch (Exception e)
            {
                text = e.Message;
            }
            Console.WriteLine($"{name}: {text}");
        }
    }
}

/*
 * Installs a process-wide TLS validation callback. A server is accepted only when the platform
 * reports no policy errors and its certificate chain, hashed root first, begins with one of a
 * fixed set of pinned hash sequences. Signed files are checked with the same pin matching.
 * WinVerifyTrust first confirms that the file matches its embedded signature, then the signer's
 * chain is built and compared with a separate pinned list. Initialise sets ServicePointManager
 * state for the whole process, so it must run before any request that relies on pinning.
 */
using Daybreak.Core;
using Daybreak.Util;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using static Daybreak.Core.Lumberjack;

namespace Daybreak.Net
{
    public static class CertificatePinner
    {
        public static void Initialise()
        {
            ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidationCallback;
            // Restricts connections made through ServicePointManager to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Hashes the certificate's public key, exported as ASN.1 by Wincrypt, with SHA-1, then
        /// base64-encodes it and adds the "sha1/" prefix so it can be compared with the pin
        /// strings. It returns null on failure, and a null can never equal a pin, so that chain
        /// fails to match.
        /// </summary>
        private static string ComputeCertificateHash(X509Certificate2 cert)
        {
            try
            {
                using (var sha1 = SHA1.Create())
                {
                    var keyBytes = Wincrypt.ExportAsn1PublicKey(cert);
                    var base64Hash = Convert.ToBase64String(sha1.ComputeHash(keyBytes));
                    return "sha1/" + base64Hash;
                }
            }
            catch (Exception e)
            {
                Log(Severity.Error, $"Exception hashing certificate:{Environment.NewLine}{e}");
                return null;
            }
        }

        private static bool ValidateCertificateChain(X509Chain chain, string[][] trustedChains)
        {
            // ChainElements runs from the leaf to the root, so Reverse puts the root first. For a
            // chain of leaf, intermediate and root, the list becomes [root, intermediate, leaf].
            var certificates = chain.ChainElements.Cast<X509ChainElement>().Select(elt => ComputeCertificateHash(elt.Certificate)).Reverse().ToList();

            foreach (var trustChain in trustedChains)
            {
                // A pin of length n matches when the first n hashes, root first, equal it in
                // order. With a two-entry pin, the root and intermediate must match and the leaf
                // is not checked. A chain shorter than the pin never matches.
                if (certificates.Count >= trustChain.Length &&
                   certificates.Take(trustChain.Length).SequenceEqual(trustChain))
                {
                    return true;
                }
            }

            // The chain is logged root first, joined as "root <- intermediate <- leaf".
            Log(Severity.Warning, $"Couldn't validate certificate chain: {string.Join(" <- ", certificates)}");
            Log(Severity.Debug, $"Full chain details:{Environment.NewLine}{chain.PrettyPrint()}");
            return false;
        }

        /// <summary>
        /// Any platform policy error rejects the certificate before pins are checked. An exception
        /// during matching counts as a failure, so the connection is refused rather than allowed.
        /// </summary>
        private static bool ServerCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Log(Severity.Warning, $"Rejecting SSL certificate due to policy error:  {sslPolicyErrors}.");
                return false;
            }

            bool chainOk = false;
            try
            {
                chainOk = ValidateCertificateChain(chain, TrustedSslCertificateChains);
            }
            catch (Exception e)
            {
                Log(Severity.Error, $"Exception validating SSL certificate!{Environment.NewLine}{e}");
                chainOk = false;
            }

            if (!chainOk)
            {
                Log(Severity.Warning, "SSL certificate failed validation!");
            }
            return chainOk;
        }

        public static bool ValidateCodeSignature(string path, bool disableRevocationCheck = false)
        {
            try
            {
                // The signer's chain alone does not show that the file is unchanged since signing;
                // WinVerifyTrust checks the file against its signature.
                if (!VerifyFileSignature(path, disableRevocationCheck))
                {
                    Log(Severity.Error, $"File '{path}' does not match its signature.");
                    return false;
                }

                // Takes the signer certificate from the file's signature.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));

                var chain = new X509Chain();
                // When revocation checks are disabled, both WinVerifyTrust and the chain build
                // skip them.
                if (disableRevocationCheck)
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                }
                // If the chain can't be built, each element and status is logged at Debug level
                // and the file is rejected. Pins are compared only against a chain that was built.
                if (!chain.Build(cert))
                {
                    var chainEnumerator = chain.ChainElements.GetEnumerator();
                    while (chainEnumerator.MoveNext())
                    {
                        var nextElement = chainEnumerator.Current;
                        Log(Severity.Debug, "Chain element " + nextElement.Certificate.ToString() + ":  " + nextElement.Information);
                    }
                    foreach (var status in chain.ChainStatus)
                    {
                        Log(Severity.Debug, "Chain status: " + status.StatusInformation);
                    }
                    Log(Severity.Error, "Constructing X509Chain failed.");
                    return false;
                }

                // Code signatures are matched against the code pin list, not the SSL list.
                return ValidateCertificateChain(chain, TrustedCodeCertificateChains);
            }
            catch (Exception e)
            {
                Log(Severity.Error, $"Exception validating code signature:{Environment.NewLine}{e}");
                return false;
            }
        }

        /// <summary>
        /// Allocates WINTRUST_FILE_INFO in unmanaged memory because WINTRUST_DATA refers to it by
        /// pointer. A result of 0 means the file was verified, and any other value counts as
        /// failure.
        /// </summary>
        private static bool VerifyFileSignature(string path, bool disableRevocationCheck)
        {
            var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path
            }, fileInfo, false);
            try
            {
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = disableRevocationCheck ? WTD_REVOKE_NONE : WTD_REVOKE_WHOLECHAIN,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY
                };
                // data is passed by ref, so the verify call can write state into hWVTStateData,
                // which the close call below reads back.
                var result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

                // Releases the state that the verify step kept.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // The result of the close call is ignored; only the verify result decides the
                // outcome.
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                return result == 0;
            }
            finally
            {
                // DestroyStructure frees the marshalled path string inside the block before
                // FreeHGlobal frees the block itself.
                Marshal.DestroyStructure(fileInfo, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(fileInfo);
            }
        }

        /// <summary>
        /// These values are passed to WinVerifyTrust as they are, to choose no UI, revocation
        /// scope, a file subject and the verify or close action.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>
        /// The field order and types must match the native layout exactly, and cbStruct holds the
        /// marshalled size of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// UnmanagedType.LPStruct passes the Guid as a pointer to a GUID.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Each inner array is a prefix of key hashes, listed root first. A server is accepted when
        /// its chain begins with any one of these arrays.
        /// </summary>
        private static readonly string[][] TrustedSslCertificateChains = new string[][]{
            new string[] {
                "sha1/gzF+YoVCU9bXeDGQ7JGQVumRueM=",
                "sha1/3lKvjNsfmrn+WmfDhvr2iVh/yRs=", // Thawte
            },
            // DVR Upload
            new string[] {
                "sha1/1ww8E0AYsR2oX5lndk2hwp2Uosk=" // Blue Coat
            },
            // Parse *.parse.com
            new string[] {
                "sha1/MKTmT952ivztWpCEKDBGeSwpFXA=", // GlobalSign
                "sha1/4hWDB5AgSukEjv9gSHiPDTjSHgM=", // GlobalSign
            },
            // Amazon S3 buckets
            new string[] {
                "sha1/pAxBOexXG4LaNLWfIl+M4ZIFdRY=", // Amazon
            },
        };

        /// <summary>
        /// Both entries share their first two hashes and differ only in the third, so either
        /// third-level certificate is accepted.
        /// </summary>
        private static readonly string[][] TrustedCodeCertificateChains = new string[][] {
            new string[]
            {
                "sha1/aDMOYTWFIVkpg6PI0tLhQG56s8E=", // Microsoft
                "sha1/l1Lo1CjFiAJWwPEKd7BZuRiSQrg=", // Microsoft
                "sha1/E7qIhHjhav4NXFmvYEf3jVWCplM=",
            },
            new string[]
            {
                "sha1/aDMOYTWFIVkpg6PI0tLhQG56s8E=", // Microsoft
                "sha1/l1Lo1CjFiAJWwPEKd7BZuRiSQrg=", // Microsoft
                "sha1/ohY563ozPxmTzp20Os/Mn09covI=",
            },
        };
    }
}

using Daybreak.Core;
using Daybreak.Util;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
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
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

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
            var certificates = chain.ChainElements.Cast<X509ChainElement>().Select(elt => ComputeCertificateHash(elt.Certificate)).Reverse().ToList();

            foreach (var trustChain in trustedChains)
            {
                if (certificates.Count >= trustChain.Length &&
                   certificates.Take(trustChain.Length).SequenceEqual(trustChain))
                {
                    return true;
                }
            }

            Log(Severity.Warning, $"Couldn't validate certificate chain: {string.Join(" <- ", certificates)}");
            Log(Severity.Debug, $"Full chain details:{Environment.NewLine}{chain.PrettyPrint()}");
            return false;
        }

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
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));

                var chain = new X509Chain();
                if (disableRevocationCheck)
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                }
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

                return ValidateCertificateChain(chain, TrustedCodeCertificateChains);
            }
            catch (Exception e)
            {
                Log(Severity.Error, $"Exception validating code signature:{Environment.NewLine}{e}");
                return false;
            }
        }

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

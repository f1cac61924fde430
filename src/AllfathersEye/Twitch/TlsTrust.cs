using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// Certificate validation for the mod's TLS connections.
    ///
    /// When the runtime's own chain validation fails, the chain can be rebuilt against a small set of pinned root
    /// certificates and is accepted only if it ends at one of them. A missing certificate or a certificate for another
    /// host name is never accepted, whatever the mode.
    /// </summary>
    public static class TlsTrust
    {
        // ------------------------------------------------------------ pinned roots

        private const string AmazonRootCa1 = "MIIEkjCCA3qgAwIBAgITBn+USionzfP6wq4rAfkI7rnExjANBgkqhkiG9w0BAQsFADCBmDELMAkGA1UEBhMCVVMxEDAOBgNVBAgTB0FyaXpvbmExEzARBgNVBAcTClNjb3R0c2RhbGUxJTAjBgNVBAoTHFN0YXJmaWVsZCBUZWNobm9sb2dpZXMsIEluYy4xOzA5BgNVBAMTMlN0YXJmaWVsZCBTZXJ2aWNlcyBSb290IENlcnRpZmljYXRlIEF1dGhvcml0eSAtIEcyMB4XDTE1MDUyNTEyMDAwMFoXDTM3MTIzMTAxMDAwMFowOTELMAkGA1UEBhMCVVMxDzANBgNVBAoTBkFtYXpvbjEZMBcGA1UEAxMQQW1hem9uIFJvb3QgQ0EgMTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBALJ4gHHKeNXjca9HgFB0fW7Y14h29Jlo91ghYPl0hAEvrAIthtOgQ3pOsqTQNroBvo3bSMgHFzZM9O6II8c+6zf1tRn4SWiw3te5djgdYZ6k/oI2peVKVuRF4fn9tBb6dNqcmzU5L/qwIFAGbHrQgLKm+a/sRxmPUDgH3KKHOVj4utWp+UhnMJbulHheb4mjUcAwhmahRWa6VOujw5H5SNz/0egwLX0tdHA114gk957EWW67c4cX8jJGKLhD+rcdqsq08p8kDi1L93FcXmn/6pUCyziKrlA4b9v7LWIbxcceVOF34GfID5yHI9Y/QCB/IIDEgEw+OyQmjgSubJrIqg0CAwEAAaOCATEwggEtMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgGGMB0GA1UdDgQWBBSEGMyFNOy8DJSULghZnMeyEE4KCDAfBgNVHSMEGDAWgBScXwDfqgHXMCs4iKK4bUqc8hGRgzB4BggrBgEFBQcBAQRsMGowLgYIKwYBBQUHMAGGImh0dHA6Ly9vY3NwLnJvb3RnMi5hbWF6b250cnVzdC5jb20wOAYIKwYBBQUHMAKGLGh0dHA6Ly9jcnQucm9vdGcyLmFtYXpvbnRydXN0LmNvbS9yb290ZzIuY2VyMD0GA1UdHwQ2MDQwMqAwoC6GLGh0dHA6Ly9jcmwucm9vdGcyLmFtYXpvbnRydXN0LmNvbS9yb290ZzIuY3JsMBEGA1UdIAQKMAgwBgYEVR0gADANBgkqhkiG9w0BAQsFAAOCAQEAYjdCXLwQtT6LLOkMm2xF4gcAevnFWAu5CIw+7bMlPLVvUOTNNWqnkzSWMiGpSESrnO09tKpzbeR/FoCJbM8oAxiDR3mjEH4wW6w7sGDgd9QIpuEdfF7Au/maeyKdpwAJfqxGF4PcnCZXmTA5YpaP7dreqsXMGz7KQ2hsVxa81Q4gLv7/wmpdLqBKbRRYh5TmOTFffHPLkIhqhBGWJ6bt2YFGpn6jcgAKUj6DiAdjd4lpFw85hdKrCEVN0FE6/V1dN2RMfjCyVSRCnTawXZwXgWHxyvkQAiSr6w10kY17RSlQOYiypok1JR4UakcjMS9cmvqtmg5iUaQqqcT5NJ0hGA==";

        private const string StarfieldServicesRootG2 = "MIID7zCCAtegAwIBAgIBADANBgkqhkiG9w0BAQsFADCBmDELMAkGA1UEBhMCVVMxEDAOBgNVBAgTB0FyaXpvbmExEzARBgNVBAcTClNjb3R0c2RhbGUxJTAjBgNVBAoTHFN0YXJmaWVsZCBUZWNobm9sb2dpZXMsIEluYy4xOzA5BgNVBAMTMlN0YXJmaWVsZCBTZXJ2aWNlcyBSb290IENlcnRpZmljYXRlIEF1dGhvcml0eSAtIEcyMB4XDTA5MDkwMTAwMDAwMFoXDTM3MTIzMTIzNTk1OVowgZgxCzAJBgNVBAYTAlVTMRAwDgYDVQQIEwdBcml6b25hMRMwEQYDVQQHEwpTY290dHNkYWxlMSUwIwYDVQQKExxTdGFyZmllbGQgVGVjaG5vbG9naWVzLCBJbmMuMTswOQYDVQQDEzJTdGFyZmllbGQgU2VydmljZXMgUm9vdCBDZXJ0aWZpY2F0ZSBBdXRob3JpdHkgLSBHMjCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBANUMOsQq+U7i9b4Zl1+OiFOxHz/Lz58gE20pOsgPfTz3a3Y4Y9k2YKibXlwAgLIvWX/2h/klQ4bnaRtSmpDhcePYLQ1Ob/bISdm28xpWriu2dBTrz/sm4xq6HZYuajtYlIlHVv8loJNwU4PahHQUw2eeBGg6345AWh1KTs9DkTvnVtYAcMtS7nt9rjrnvDH5RfbCYM8TWQIrgMw0R9+53pBlbQLPLJGmpufehRhJfGZOozptqbXuNC66DQO4M99H67FrjSXZm86B0UVGMpZwh94CDklDhbZsc7tk6mFBrMnUVN+HL8cisibMn1lUaJ/8viovxFUcdUBgF4UCVTmLfwUCAwEAAaNCMEAwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCAQYwHQYDVR0OBBYEFJxfAN+qAdcwKziIorhtSpzyEZGDMA0GCSqGSIb3DQEBCwUAA4IBAQBLNqaEd2ndOxmfZyMIbw5hyf2E3F/YNoHN2BtBLZ9g3ccaaNnRbobhiCPPE95Dz+I0swSdHynVv/heyNXBve6SbzJ08pGCL72CQnqtKrcgfU28elUSwhXqvfdqlS5sdJ/PHLTyxQGjhdByPq1zqwubdQxtRbeOlKyWN7Wg0I8VRw7j6IPdj/3vQQF3zCepYoUz8jcI73HPdwbeyBkdiEDPfUYd/x7H4c7/I9vG+o1VTqkC50cRRj70/b17KSa7qWFiNyi2LSr2EIZkyXCn0q23KXB56jzaYyWf/Wi3MOxw+3WKt21gZ7IeyLnp2KhvAotnDU0mV3HaIPzBSlCNsSi6";

        private const string IsrgRootX1 = "MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAwTzELMAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdyb3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBYMTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygch77ct984kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+0TM8ukj13Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6UA5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0ttov0DiNewNwIRt18jA8+o+u3dpjq+sWT8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg4VMk7BPZ7hm/ELNKjD+Jo2FR3qyHB5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8mxdAQ4Q7e2RCOFvu396j3x+UCB5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf1b0SHzUvKBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWnOlFuhjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTnjh8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWBfEbwrbwqHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y53CIrU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY9umbbjANBgkqhkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZLubhzEFnTIZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ3BebYhtF8GaV0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KKNFtY2PwByVS5uCbMiogziUwthDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5ORAzI4JMPJ+GslWYHb4phowim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7UrTkXWStAmzOVyyghqpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdCjNPElpzVmbUq4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVcoyi3B43njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq4RgqsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TPAmRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzwxA57demyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+jh5Xos1AnX5iItreGCc=";

        /// <summary>Base64 of the pinned root certificates (DER).</summary>
        private static readonly string[] PinnedRootsBase64 =
        {
            // Amazon Root CA 1 (RSA 2048).
            AmazonRootCa1,
            // Starfield Services Root Certificate Authority - G2.
            StarfieldServicesRootG2,
            // ISRG Root X1 (RSA 4096) — Let's Encrypt.
            IsrgRootX1,
        };

        private static X509Certificate2Collection _pinnedRoots;

        /// <summary>
        /// Every call returns the same cached collection, so a caller that adds or removes entries
        /// changes what all later validations pin against.
        /// </summary>
        public static X509Certificate2Collection PinnedRoots()
        {
            if (_pinnedRoots != null)
            {
                return _pinnedRoots;
            }

            X509Certificate2Collection collection = new X509Certificate2Collection();
            for (int i = 0; i < PinnedRootsBase64.Length; i++)
            {
                // Bad base64 throws FormatException, and bytes that are not a certificate throw
                // CryptographicException; either reaches the caller of Validate.
                collection.Add(new X509Certificate2(Convert.FromBase64String(PinnedRootsBase64[i])));
            }
            // Cached only once every root has parsed, so a throw above leaves _pinnedRoots null
            // and the next call retries instead of keeping a partial set.
            _pinnedRoots = collection;
            return _pinnedRoots;
        }

        /// <summary>
        /// One validation decision, made only from its inputs.
        /// </summary>
        /// <param name="mode">Relaxation requested by configuration.</param>
        /// <param name="certificate">Server certificate, or null.</param>
        /// <param name="presentedChain">The chain the server actually presented, used to build the path.</param>
        /// <param name="errors">What the framework's own validation returned; None means it is already trusted.</param>
        public static bool Validate(TlsValidationMode mode, X509Certificate certificate, X509Chain presentedChain, SslPolicyErrors errors, out string failure)
        {
            failure = null;
            // Already trusted by the runtime, so neither the mode nor the pinned set is consulted.
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            // No certificate at all is never acceptable, whatever the mode: there is nothing to pin and no host to
            // check.
            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                failure = "the server sent no certificate";
                return false;
            }

            // A name mismatch is a certificate for someone else's host. Pinning the root does not make that safer.
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                failure = "the certificate is not valid for this host name";
                return false;
            }

            // Past the two checks above only RemoteCertificateChainErrors can remain; SystemOnly
            // refuses it, and only PinnedRoots gets a second look.
            if (mode != TlsValidationMode.PinnedRoots)
            {
                failure = "this runtime could not verify the certificate chain (" + errors + ") and pinned-root verification is not in use";
                return false;
            }

            return VerifyAgainstPinnedRoots(certificate, presentedChain, out failure);
        }

        /// <summary>
        /// Builds the chain with the pinned set available and accepts only if it completes to a certificate whose
        /// public key matches one of the pinned roots.
        /// </summary>
        private static bool VerifyAgainstPinnedRoots(
            X509Certificate certificate, X509Chain presentedChain, out string failure)
        {
            failure = null;
            if (certificate == null)
            {
                failure = "no certificate to verify";
                return false;
            }

            X509Certificate2Collection pinned = PinnedRoots();
            using (X509Chain chain = new X509Chain())
            {
                // With no revocation lookups the chain builds offline and raises no
                // revocation-unknown statuses, which the status loop would otherwise refuse.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Lets a chain ending at a root outside the OS store complete with just
                // UntrustedRoot; whether that root is acceptable is left to IsPinned.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

                // The pinned roots are offered to the chain builder so it can reach them from the leaf.
                chain.ChainPolicy.ExtraStore.AddRange(pinned);

                // Intermediates the server presented are context for building the path, not extra trust.
                if (presentedChain != null)
                {
                    for (int i = 0; i < presentedChain.ChainElements.Count; i++)
                    {
                        // These elements may include the leaf and the server's own root; a root
                        // supplied this way is still accepted only if its key matches a pinned
                        // one.
                        chain.ChainPolicy.ExtraStore.Add(presentedChain.ChainElements[i].Certificate);
                    }
                }

                X509Certificate2 leaf = new X509Certificate2(certificate);
                // The bool result is not used; the decision rests on ChainStatus and on the last
                // chain element.
                chain.Build(leaf);

                // Any chain status other than an untrusted root fails the verification.
                for (int i = 0; i < chain.ChainStatus.Length; i++)
                {
                    X509ChainStatusFlags status = chain.ChainStatus[i].Status;
                    // An expired certificate (NotTimeValid), a bad signature or a path that stops
                    // short (PartialChain) is refused here. A self-signed root that is not pinned
                    // shows only UntrustedRoot and passes this loop, which is why the top of the
                    // chain is checked afterwards.
                    if (status == X509ChainStatusFlags.NoError || status == X509ChainStatusFlags.UntrustedRoot)
                    {
                        continue;
                    }

                    // Only the first offending status is reported; a null StatusInformation shows
                    // as empty parentheses.
                    failure = status + " (" + (chain.ChainStatus[i].StatusInformation ?? "").Trim() + ")";
                    return false;
                }

                // UntrustedRoot is expected here: the root is not in the OS store, which is exactly why we pinned
                // it. Everything BELOW the root must still build, which the statuses above guarantee.
                if (chain.ChainElements.Count == 0)
                {
                    failure = "the certificate chain could not be built";
                    return false;
                }

                // The last element is the far end of the built path, the root when the chain is
                // complete.
                X509Certificate2 top = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                if (IsPinned(top, pinned))
                {
                    return true;
                }

                failure = "the chain ends at '" + top.Subject + "', which is not a pinned root";
                return false;
            }
        }

        private static bool IsPinned(X509Certificate2 candidate, X509Certificate2Collection roots)
        {
            // Roots are matched by public key, not thumbprint, so a re-issued root carrying the
            // same key still counts as pinned. The key string is hex, hence the case-insensitive
            // compare.
            string publicKey = candidate.GetPublicKeyString();
            for (int i = 0; i < roots.Count; i++)
            {
                if (string.Equals(publicKey, roots[i].GetPublicKeyString(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

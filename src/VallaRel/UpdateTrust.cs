/*
 * Holds the fixed constants for checking and fetching updates. These are a key identifier, an RSA
 * public key split into base64 modulus and exponent, and a hex SHA-256 certificate fingerprint.
 * They also include the update host name, a fixed server address, and the paths for the feed and
 * for blob downloads. All are internal constants, so changing any of them means rebuilding every
 * consumer in the assembly.
 */
namespace VallaRel
{
    internal static class UpdateTrust
    {
        internal const string KeyId = "landato-update-20261001-v1";
        internal const string PublicModulusBase64 =
            "pV2XJMR567lBlXRtDab5N/CL7cCclDhtk7oICxSsRX/pQdk6zB7m+1UCEQ67a7dk" +
            "cDehIaynKfmH3g5cVTQo/rQ9mbzlZ2FaDwhU6UWkZy2r2gNkMiE4r+vBZ3d8EtaV" +
            "uVSHqyWJvnBIqxdulSPp5egf9CNFCrLutmE7Qq7d4L3fopqLchVdLC2PK+zI3aQV" +
            "bSfrLWNxgkUASijH9vz+MGF2K7e4xLwrn6Ke0jGEKaERqr6gbBzjPQAxZFOcYY/C" +
            "R1WCNSEkpSsxn5bGApWaUu87UNQxxfvrEihP0ydr/rTfJay6SDPYzLSh5AqEVyf5" +
            "dc/W6X9qrxOaGunwH/H5LmhnKIGKG695McB95hgNfM2HYb1YttlF/sYRuKPggiw3" +
            "k13MOaXRtvlY9kXhC+I+eModeTEHPzf3A39g+/rm2IAVSVIEIpcEsH42O3ljV7ih" +
            "69XyaZq+bgh7YGVtEkg5iW+oUqflE37A3t+XLCaxWjluhrPIzdsTiGbpDi7ctnl3";
        internal const string PublicExponentBase64 = "AQAB";
        internal const string CertificateSha256 =
            "c08085fe7c0c2e88a533499c260a787f4766b132db82594732e84f9a75a34bdc";
        internal const string Host = "apitest.launcher-updates.example";
        internal const string ServerAddress = "203.0.113.10";
        internal const string FeedPath = "/updates/v1/stable.json";
        internal const string BlobPrefix = "/updates/v1/blobs/";
    }
}

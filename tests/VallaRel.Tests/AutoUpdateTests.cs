using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace VallaRel.Tests
{
    public class AutoUpdateTests
    {
        private static readonly string Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":1}"));
        private static readonly string Signature = Convert.ToBase64String(new byte[384]);

        private static string Envelope(string keyId, string payload, string signature, string extra)
        {
            return "{\"version\":1,\"keyId\":\"" + keyId + "\",\"algorithm\":\"RS256\",\"payload\":\"" + payload + "\",\"signature\":\"" + signature + "\"" + extra + "}";
        }

        public static IEnumerable<object[]> RefusedEnvelopes()
        {
            yield return new object[] { "{\"version\":1,\"keyId\":\"" + UpdateTrust.KeyId + "\",\"payload\":\"" + Payload + "\",\"signature\":\"" + Signature + "\"}" };
            yield return new object[] { Envelope(UpdateTrust.KeyId, Payload, Signature, ",\"extra\":1") };
            yield return new object[] { Envelope("landato-update-other", Payload, Signature, "") };
            yield return new object[] { Envelope(UpdateTrust.KeyId, " " + Payload, Signature, "") };
            yield return new object[] { Envelope(UpdateTrust.KeyId, Payload, Convert.ToBase64String(new byte[383]), "") };
        }

        [Theory]
        [MemberData(nameof(RefusedEnvelopes))]
        public void VerifyRefusesAnEnvelopeOutsideTheContract(string envelope)
        {
            Assert.Throws<InvalidDataException>(() => AutoUpdate.Verify(Encoding.UTF8.GetBytes(envelope)));
        }

        [Fact]
        public void VerifyRefusesASignatureThatDoesNotVerify()
        {
            Assert.Throws<CryptographicException>(() => AutoUpdate.Verify(Encoding.UTF8.GetBytes(Envelope(UpdateTrust.KeyId, Payload, Signature, ""))));
        }

        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("{\"a\":01}")]
        [InlineData("{\"a\":tru}")]
        [InlineData("{\"a\":1} {}")]
        public void StrictJsonRefusesWhatTheSerializerWouldAccept(string json)
        {
            Assert.Throws<InvalidDataException>(() => AutoUpdate.JsonObject(Encoding.UTF8.GetBytes(json)));
        }

        [Theory]
        [InlineData("Game/client-installation.json")]
        [InlineData("Game/remote-client.ini")]
        [InlineData("config/settings.ini")]
        [InlineData("Game/nul.txt")]
        [InlineData("Game/../VallaRel.exe")]
        [InlineData("Game/server.pem")]
        public void ValidateRelativeRefusesPrivateAndAmbiguousPaths(string relative)
        {
            Assert.Throws<InvalidDataException>(() => AutoUpdate.ValidateRelative(relative));
        }

        [Fact]
        public void ValidateRelativeAllowsTheTwoGameKeyFiles()
        {
            AutoUpdate.ValidateRelative("Game/ANet.key");
            AutoUpdate.ValidateRelative("Game/ca.pem");
        }

        [Fact]
        public void CanonicalRefusesAPathThatIsNotALocalDrivePath()
        {
            Assert.Throws<InvalidDataException>(() => AutoUpdate.Canonical(TestFiles.NewFolder()));
        }
    }
}

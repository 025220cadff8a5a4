/*
 * Checks the Caltetia adapter's CosemXmlParser on CMS signed data built in the test. Cms wraps a
 * small XML document in a signed-data message, with the content encapsulated and signed by a fresh
 * RSA key. The document holds an ext:logical_name element plus optional extra markup. The parser
 * methods are given only the encoded bytes.
 */
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using TRuDI.HanAdapter.Caltetia;
using Xunit;

namespace TRuDI.Tests.Caltetia
{
    public class CosemXmlParserTests
    {
        private static byte[] Cms(string logicalName, string extra = "")
        {
            var generator = new CmsSignedDataGenerator();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            var pair = keys.GenerateKeyPair();
            generator.AddSigner(pair.Private, new byte[] { 1 }, CmsSignedGenerator.DigestSha256);
            var xml = $"<p xmlns:ext='urn:k461-dke-de:extension-1' xmlns:us='urn:u'><ext:logical_name>{logicalName}</ext:logical_name>{extra}</p>";
            return generator.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(xml)), true).GetEncoded();
        }

        /// <summary>
        /// A trailing .sm is dropped and the text after the first dot is kept. A name that starts
        /// with a dot keeps that dot, and a name with neither a dot nor .sm comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData("gw.TAF1.sm", "TAF1")]
        [InlineData("gw.a.b.sm", "a.b")]
        [InlineData(".TAF1.sm", ".TAF1")]
        [InlineData("TAF1", "TAF1")]
        public void GetLogicalName_DropsSmAndKeepsThePartAfterTheFirstDot(string logicalName, string expected)
        {
            Assert.Equal(expected, CosemXmlParser.GetLogicalName(Cms(logicalName)));
        }

        [Fact]
        public void GetConsumerIdFromComProfile_DropsSm_AndReadsAProfileWithABlankedPassword()
        {
            // The password text a<b& is inserted unescaped, so the content is not well-formed XML.
            // The consumer id must still come out, without its .sm.
            Assert.Equal("consumer.01", CosemXmlParser.GetConsumerIdFromComProfile(Cms("consumer.01.sm", "<us:password>a<b&</us:password>")));
        }

        [Fact]
        public void BadCmsData_GivesAnEmptyString()
        {
            Assert.Equal(string.Empty, CosemXmlParser.GetLogicalName(new byte[] { 1, 2, 3 }));
            Assert.Equal(string.Empty, CosemXmlParser.GetConsumerIdFromComProfile(new byte[] { 1, 2, 3 }));
        }
    }
}

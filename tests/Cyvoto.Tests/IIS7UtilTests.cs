/*
 * Writes applicationHost.config beside the test assembly and then runs IIS7UtilWrapper as the
 * program does. The outcome is read back from the same file. Both tests rewrite that file first,
 * and xUnit runs the tests of one class one after another, so they do not clash.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Cyvoto.CertManager;
using Xunit;

namespace Cyvoto.Tests
{
    /// <summary>
    /// IIS through the wrapper as the program calls it; the tests run elevated, so IISAdmin loads
    /// the stand-in of stubs/Microsoft.Web.Administration, whose configuration file is written here.
    /// </summary>
    public class IIS7UtilTests
    {
        /// <summary>
        /// This has to be the file ServerManager reads beside its own assembly, which holds when
        /// both assemblies are built into one output folder.
        /// </summary>
        static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(IIS7UtilTests).Assembly.Location), "applicationHost.config");

        static void WriteConfig(XElement applicationHost)
        {
            new XDocument(new XElement("configuration", applicationHost)).Save(ConfigPath);
        }

        static XElement Pool(string name, string identityType)
        {
            return new XElement("add", new XAttribute("name", name), new XElement("processModel", new XAttribute("identityType", identityType)));
        }

        /// <summary>
        /// Single throws if Default Web Site is missing, so a lost site fails here rather than
        /// giving an empty result.
        /// </summary>
        static XElement[] HttpsBindings()
        {
            return XDocument.Load(ConfigPath).Descendants("site").Single(s => (string)s.Attribute("name") == "Default Web Site")
                .Descendants("binding").Where(b => (string)b.Attribute("protocol") == "https").ToArray();
        }

        [Fact]
        public void OnlyPoolsRunAsTheirOwnIdentityAreListedAndAnUnreadablePoolGivesNone()
        {
            // The NetworkService pool is skipped because only pools whose identity type is
            // ApplicationPoolIdentity are listed.
            WriteConfig(new XElement("system.applicationHost", new XElement("applicationPools",
                Pool("DefaultAppPool", "ApplicationPoolIdentity"), Pool("NetworkPool", "NetworkService"))));
            Assert.Equal(new[] { "DefaultAppPool" }, IIS7UtilWrapper.GetAppPoolsIdentities());

            // NoSuchIdentity makes IdentityType throw while the pools are enumerated.
            // GetAppPoolsIdentities catches this and clears the list, so DefaultAppPool is dropped
            // as well.
            WriteConfig(new XElement("system.applicationHost", new XElement("applicationPools",
                Pool("DefaultAppPool", "ApplicationPoolIdentity"), Pool("BrokenPool", "NoSuchIdentity"))));
            Assert.Empty(IIS7UtilWrapper.GetAppPoolsIdentities());
        }

        [Fact]
        public void TheDefaultSitesHttpsBindingIsSetReplacedAndDeleted()
        {
            WriteConfig(new XElement("system.applicationHost", new XElement("sites",
                new XElement("site", new XAttribute("name", "Default Web Site"), new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:80:")))))));
            // These are two 20-byte hashes, 1..20 and 101..120, which show in hex as 01..14 and
            // 65..78.
            byte[] first = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
            byte[] second = Enumerable.Range(101, 20).Select(i => (byte)i).ToArray();

            // The site has only an http binding, so this call adds a new https binding on *:443:
            // in store My.
            IIS7UtilWrapper.SetSslCert(first);
            var binding = Assert.Single(HttpsBindings());
            Assert.Equal("*:443:", (string)binding.Attribute("bindingInformation"));
            Assert.Equal("0102030405060708090A0B0C0D0E0F1011121314", (string)binding.Attribute("certificateHash"));
            Assert.Equal("My", (string)binding.Attribute("certificateStoreName"));

            // The binding from the first call is found and its hash overwritten in place, so there
            // is still only one https binding.
            IIS7UtilWrapper.SetSslCert(second);
            binding = Assert.Single(HttpsBindings());
            Assert.Equal("65666768696A6B6C6D6E6F707172737475767778", (string)binding.Attribute("certificateHash"));

            // Deletion matches on hash across all sites. The http binding has no certificateHash,
            // so it stays.
            IIS7UtilWrapper.DeleteSslCert(second);
            Assert.Empty(HttpsBindings());
            Assert.Single(XDocument.Load(ConfigPath).Descendants("binding"), b => (string)b.Attribute("protocol") == "http");
        }
    }
}

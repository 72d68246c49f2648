/*
 * Holds one property name and its value as a pair, both settable after construction.
 */
namespace DeployManager
{
    public class CertificateExtensionPair
    {
        public CertificateExtensionPair(string property, string value)
        {
            this.Property = property;
            this.Value = value;
        }

        public string Property { get; set; }
        public string Value { get; set; }

    }
}

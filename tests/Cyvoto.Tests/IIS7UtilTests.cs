using System;
using Cyvoto.CertManager;
using Xunit;

namespace Cyvoto.Tests
{
    /// <summary>
    /// This machine has no IIS, so there is no server manager to load.
    /// </summary>
    public class IIS7UtilTests
    {
        [Fact]
        public void WithoutIISThereAreNoAppPoolsAndSslChangesAreRefused()
        {
            Assert.Empty(IIS7UtilWrapper.GetAppPoolsIdentities());
            Assert.Throws<InvalidOperationException>(() => IIS7UtilWrapper.SetSslCert(new byte[20]));
            Assert.Throws<InvalidOperationException>(() => IIS7UtilWrapper.DeleteSslCert(new byte[20]));
        }
    }
}

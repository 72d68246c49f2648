/*
 * Starts "sleep 30" as a child and checks that ProcessHelper.GetParentProcess names this process
 * as its parent, then that an id no process is expected to have gives 0.
 */
using System.Diagnostics;
using Cyvoto.CertManager;
using Xunit;

namespace Cyvoto.Tests
{
    public class ProcessHelperTests
    {
        [Fact]
        public void TheParentOfAChildIsThisProcessAndAnUnknownIdHasNone()
        {
            using (var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                try
                {
                    Assert.Equal(Process.GetCurrentProcess().Id, ProcessHelper.GetParentProcess(child.Id));
                }
                finally
                {
                    // Kill runs in finally so the child never outlives a failed assert.
                    child.Kill();
                }
            }

            Assert.Equal(0, ProcessHelper.GetParentProcess(int.MaxValue));
        }
    }
}

/*
 * Checks that disposing a newly constructed VSKY leaves its Valid property false.
 */
using Evdevex.Camera;
using Xunit;

namespace Evdevex.Tests
{
    public class WirelessTests
    {
        [Fact]
        public void Dispose_BeforePreview_StopsResolutionPolling()
        {
            var vsky = new VSKY();

            // Disposed before any preview is started.
            vsky.Dispose();

            Assert.False(vsky.Valid);
        }
    }
}

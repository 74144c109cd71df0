/*
 * Checks that a fresh app shows 13:20, the 800-second default, both in the overlay and in the
 * /status JSON.
 */
using Xunit;

namespace _quateVel.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsAt1320AndAnswersStatus()
        {
            using (RunningApp app = RunningApp.Start())
            {
                Assert.Equal("13:20", app.Ui(() => app.Form.GetDisplayText()));
                Assert.Contains("\"displayText\":\"13:20\"", app.Text("/status"));
            }
        }
    }
}

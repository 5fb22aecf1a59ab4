using Xunit;

namespace Gluttony.Raid.Tests
{
    public class OpeningTests
    {
        [Fact]
        public void OpeningChapterEndsAtHome()
        {
            var world = Game.ReachHome();
            Assert.True(world.Progress.HasAppraisal);
        }
    }
}

/*
 * Runs the console player with a scripted input and checks the order of its output. The studio
 * logo must finish before the update screen, the hero intro must follow it, and the level label
 * appears only after that.
 */
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class BootTests
    {
        [Fact]
        public void NewGameShowsLogoUpdateScreenAndHeroIntroBeforePlay()
        {
            var (code, output) = Game.Player("wait 2\nscreen\nwait 2\nscreen\nclick Продолжить игру\nwait 1\nscreen\nwait 3\nscreen\nquit\n");
            Assert.Equal(0, code);
            // Uses LastIndexOf for the level label so the last screen dump is found, while the
            // check below rules out any earlier one.
            int logo = output.IndexOf("CINEMATIC_COMPLETED StudioLogo"), update = output.IndexOf("[button] Повторить проверку"),
                hero = output.IndexOf("CINEMATIC_COMPLETED HeroAwakening"), play = output.LastIndexOf("label: Уровень 1");
            Assert.True(logo >= 0 && update > logo && output.IndexOf("[button] Продолжить игру") > logo, output);
            Assert.True(hero > update && play > hero, output);
            Assert.DoesNotContain("label: Уровень 1", output.Substring(0, hero));
        }
    }
}

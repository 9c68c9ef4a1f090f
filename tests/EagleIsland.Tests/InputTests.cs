using Xunit;

namespace Eagle_Island.Tests
{
    public class InputTests
    {
        [Fact]
        public void KeyboardStartsOnArrowsAndSwitchesToWasdAndBack()
        {
            Input.Init();
            Assert.Equal(Input.KeyboardModes.Arrows, Input.KeyboardMode);

            Input.SwitchKeyboardMode();
            Assert.Equal(Input.KeyboardModes.WASD, Input.KeyboardMode);

            Input.SwitchKeyboardMode();
            Assert.Equal(Input.KeyboardModes.Arrows, Input.KeyboardMode);
        }
    }
}

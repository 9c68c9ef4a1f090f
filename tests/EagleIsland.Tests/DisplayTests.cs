/*
 * Drives the running game through the shared "Game" fixture to check the display keys: each test
 * taps keys and reads back graphics state, partly through reflection on private static fields of
 * Graphics. The HUD test reads the interface render target's pixels to see what was drawn. Each
 * toggle is pressed again to restore the setting, and F12 is tapped four times, a full cycle back
 * to the starting scale.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    [Collection("Game")]
    public class DisplayTests
    {
        // The overscan margin and the render mode have no public state.
        private static readonly FieldInfo titleSafe = typeof(Graphics).GetField("titleSafe", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo renderMode = typeof(Graphics).GetField("renderMode", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly GameFixture game;

        public DisplayTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Copies the interface render target into a row-major 432x240 array, so pixel (x, y) sits
        /// at y * 432 + x; hud[8 * 432 + 314] is column 314 of row 8.
        /// </summary>
        private Color[] Hud()
        {
            return game.Do(() =>
            {
                Color[] data = new Color[432 * 240];
                Graphics.RtInterface.GetData(data);
                return data;
            });
        }

        [Fact]
        public void HudDrawsTheKeysHeldBesideTheMinimapAndF4HidesAndShowsIt()
        {
            Play.InPlay(game);
            // UseKey is called until it returns false, leaving no keys, then exactly two are
            // given, so only two key icons are drawn.
            game.Do(() => { while (GameState.Quinn.UseKey()) { } GameState.Quinn.GetKey(); GameState.Quinn.GetKey(); });
            game.Frames(1);
            // Keys are drawn 6 apart leftward from x 320.
            Color[] hud = Hud();
            // Column 314 lies in the second key's place and must be mostly red; 308, the third
            // place, stays transparent with two keys held. The last two checks only show the rest
            // of the HUD is drawn.
            Assert.True(hud[8 * 432 + 314].R > 2 * hud[8 * 432 + 314].G);
            Assert.Equal(0, hud[8 * 432 + 308].A);
            Assert.NotEqual(0, hud[5 * 432 + 5].A);
            Assert.NotEqual(0, hud[10 * 432 + 400].A);

            game.Tap(Keys.F4);
            // With the HUD hidden every pixel of the target has zero alpha.
            Assert.All(Hud(), c => Assert.Equal(0, c.A));
            game.Tap(Keys.F4);
            Assert.NotEqual(0, Hud()[5 * 432 + 5].A);
            game.Do(() => { while (GameState.Quinn.UseKey()) { } });
        }

        [Fact]
        public void DisplayKeysSwitchFullScreenWindowScaleOverscanRenderModeAndHitboxes()
        {
            Play.InPlay(game);
            GraphicsDeviceManager gdm = Play.Gdm(game);
            bool full = game.Do(() => gdm.IsFullScreen);
            game.Tap(Keys.F11);
            Assert.NotEqual(full, game.Do(() => gdm.IsFullScreen));
            game.Tap(Keys.F11);
            Assert.Equal(full, game.Do(() => gdm.IsFullScreen));

            // F12 steps the window scale 2, 3, 4, 1, the window a whole multiple of 432x240.
            for (int i = 0; i < 4; i++)
            {
                // Expected scale after one tap: 4 % 4 + 1 gives 1, 2 % 4 + 1 gives 3.
                int next = (int)game.Do(() => Graphics.Scale) % 4 + 1;
                game.Tap(Keys.F12);
                Assert.Equal(next, game.Do(() => Graphics.Scale));
                Assert.Equal(new Point(432 * next, 240 * next), game.Do(() => new Point(gdm.PreferredBackBufferWidth, gdm.PreferredBackBufferHeight)));
            }

            // Minus and plus shrink and grow the margin by 0.01 a frame held, and 0 resets it.
            game.Frames(3, Keys.OemMinus);
            // Three frames held give three steps of -0.01; the 4 sets the decimal places compared,
            // absorbing float rounding.
            Assert.Equal(-0.03f, game.Do(() => (float)titleSafe.GetValue(null)), 4);
            game.Tap(Keys.D0);
            game.Frames(2, Keys.OemPlus);
            Assert.Equal(0.02f, game.Do(() => (float)titleSafe.GetValue(null)), 4);
            game.Tap(Keys.D0);
            Assert.Equal(0f, game.Do(() => (float)titleSafe.GetValue(null)));

            game.Tap(Keys.F7);
            // The two taps assume the mode starts as Pixel, so the second returns it there.
            Assert.Equal(Graphics.RenderMode.Smooth, game.Do(() => (Graphics.RenderMode)renderMode.GetValue(null)));
            game.Tap(Keys.F7);
            Assert.Equal(Graphics.RenderMode.Pixel, game.Do(() => (Graphics.RenderMode)renderMode.GetValue(null)));

            game.Tap(Keys.F8);
            Assert.True(game.Do(() => Graphics.DrawHitboxes));
            game.Tap(Keys.F8);
            Assert.False(game.Do(() => Graphics.DrawHitboxes));
        }
    }
}

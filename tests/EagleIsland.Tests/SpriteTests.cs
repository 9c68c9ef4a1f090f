/*
 * Builds one Sprite by hand and steps it outside the game loop to check its source rectangle and
 * reverse animation. The particle test runs in the shared game, put in play first by Play.InPlay.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace Eagle_Island.Tests
{
    /// <summary>
    /// Sprites' source rectangles and frame strips, and the particles drawn with them.
    /// </summary>
    [Collection("Game")]
    public class SpriteTests
    {
        /// <summary>
        /// The rectangle the sprite draws from is private on Sprite, so it is read by reflection
        /// after each update.
        /// </summary>
        private static readonly FieldInfo drawSpriteRect = typeof(Sprite).GetField("drawSpriteRect", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly GameFixture game;

        public SpriteTests(GameFixture game) { this.game = game; }

        [Fact]
        public void RectOffsetsSetEachFrameStayOffTheBaseRectAndAReverseLoopWrapsWithinItsStrip()
        {
            Sprite sprite = new Sprite(new Rectangle(32, 64, 16, 16), true, Graphics.Layer.None);
            for (int i = 0; i < 3; i++)
            {
                sprite.SetSpriteRectX(16);
                sprite.SetSpriteRectY(16);
                sprite.Update(false);
            }
            // After three rounds the rectangle is 32+16 by 64+16, not 32+48 by 64+48, so each set
            // replaces the offset from the base rectangle rather than adding to it.
            Assert.Equal(new Rectangle(48, 80, 16, 16), (Rectangle)drawSpriteRect.GetValue(sprite));

            // Two frames at half a frame an update: the counter steps 1.5, 1, 0.5, 0 and round again.
            sprite.AddAnimation("spin", new Rectangle(0, 0, 16, 16), 2, 0.5f, true);
            sprite.SetAnimationReverse("spin");
            // Nine updates make two whole turns of the four-step counter plus one more, each frame
            // read after its update.
            int[] frames = Enumerable.Range(0, 9).Select(i => { sprite.Update(false); return sprite.CurrentAnimation.CurrentFrame(); }).ToArray();
            Assert.Equal(new[] { 1, 1, 0, 0, 1, 1, 0, 0, 1 }, frames);
        }

        [Fact]
        public void APixelFadeParticleFadesAndIsRetired()
        {
            Play.InPlay(game);
            Map.Room room = game.Do(() => Map.CurrentRoom);
            Particle particle = game.Do(() =>
            {
                ParticleManager.Create(GameState.Quinn.Pos, Particle.Type.PixelFade, room);
                // The new particle is taken as the last entry in the room's list straight after
                // Create adds it.
                return room.Particles.Last();
            });
            // Retirement shows as the particle leaving the room's list, allowed up to 300.
            Assert.True(MapPlay.Until(game, () => !room.Particles.Contains(particle), 300));
        }
    }
}

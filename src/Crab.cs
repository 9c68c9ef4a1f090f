/*
 * A small crab that scuttles along the ground, turning back where the next tile can't be stood on,
 * and startles when Quinn comes within 32 pixels. UpdateUnique runs a three-state cycle held in
 * shocked: walking, startled until Quinn is more than 64 pixels away, then recovering, then
 * walking again. Position and frame are set during update, and DrawI only queues the sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    class Crab : Scenery
    {
        float anim;
        float speed;

        /// <summary>
        /// Crab state: 0 walking, 1 startled, 2 recovering.
        /// </summary>
        int shocked;

        Sprite sprite;

        public Crab(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(0, 1520, 16, 16), true, Graphics.Layer.Scenery);
            // Random starting direction at a tenth of a pixel per frame.
            speed = CMath.ChanceIn(2) ? -0.1f : 0.1f;
        }

        public override void UpdateUnique()
		{
            if (shocked == 1)
            {
                // The startled frames climb to anim 3 and then hold on x = 64 + 3 * 16 = 112 until
                // Quinn moves away.
                if (anim < 3) anim += 0.2f;
                sprite.SetSpriteRectX(64 + (int)anim * 16);
                if (Vector2.Distance(GameState.Quinn.Pos, pos) > 64)
                {
                    shocked = 2;
                    anim = 0;
                }
            }
            else if (shocked == 2)
            {
                anim += 0.1f;
                sprite.SetSpriteRectX(112 + (int)anim * 16);
                if (anim >= 7)
                {
                    anim = 0;
                    shocked = 0;
                }
            }
            // This is a plain if rather than else-if, so a crab that has just finished recovering
            // resumes walking in the same frame.
            if (shocked == 0)
            {
                if (Vector2.Distance(GameState.Quinn.Pos, pos) < 32)
                {
                    shocked = 1;
                    anim = 0;
                }
                anim += 0.1f;
                if (anim >= 4) anim -= 4;
                pos.X += speed;
                // The probe sits 6 pixels ahead after the step is already taken, so the crab turns
                // only once it has reached the edge.
                if (!room.CanStandOnTileFromPos(pos + new Vector2(speed > 0 ? 6 : -6, 0)))
                {
                    speed = -speed;
                }
                sprite.SetSpriteEffect(speed < 0 ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
                sprite.SetPos(pos);
                sprite.SetSpriteRectX((int)anim * 16);
            }
		}

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

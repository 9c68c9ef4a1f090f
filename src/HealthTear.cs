/*
 * A health pickup that hovers over its collector but gets no launch velocity from the base class.
 * Unlike the other pickups it expires: while uncollected, each update lowers its timer. When the
 * timer reaches zero it spawns an EnemyBurst at its position and flags itself for destruction.
 * Collecting it stops the countdown and calls GetHealth.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public class HealthTear : PickUp
    {
        #region Fields

        private int time;

        #endregion



        public HealthTear(Vector2 pos, Map.Room room, Vector2 velocity, bool bigDelay) :
            base(pos, room, velocity, bigDelay, true, false)
        {
            sprite = new Sprite(new Rectangle(0, 320, 16, 16), true, Graphics.Layer.Enemies);
            sprite.AddAnimation("spin", new Rectangle(0, 320, 16, 16), 6, .2f, true);
            sprite.SetAnimation("spin");
            sprite.RandomiseAnimationFrame();
            SetPhysics(6);
            SetBounce(0.66f);
            SetSize(6, 6);
            time = 600;
        }



        protected override void UpdateMethod()
        {
            if (!collected)
            {
                // time starts at 600, so an uncollected tear lasts 600 frames.
                time--;
                if (time == 0)
                {
                    room.AddScenery(new EnemyBurst(pos, room, 16, true));
                    destroy = true;
                }
            }

            if (HitFloor)
                Audio.Play("gem_bounce", this, 0, LastVelocity.Y * 3);

            sprite.Update(false);
        }
        protected override void Collect()
        {
            collected = true;
            Flash();
            GameState.Quinn.GetHealth(this);
        }
    }
}

/*
 * A health pickup built like the gem. It hovers over its collector, launches on spawn and spins
 * through six frames with a bounce factor of 0.66. It reuses the gem bounce sound scaled by its
 * last vertical speed. Collecting it flashes it and passes it to Quinn's GetHealth.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public class Health : PickUp
    {
        public Health(Vector2 pos, Map.Room room, Vector2 velocity, bool bigDelay) : 
            base(pos, room, velocity, bigDelay, true, true)
        {
            sprite = new Sprite(new Rectangle(0, 352, 16, 16), true, Graphics.Layer.Enemies);
            sprite.AddAnimation("spin", new Rectangle(0, 352, 16, 16), 6, .2f, true);
            sprite.SetAnimation("spin");
            sprite.RandomiseAnimationFrame();
            SetPhysics(6);
            SetBounce(0.66f);
            SetSize(6, 6);
        }

        protected override void UpdateMethod()
        {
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

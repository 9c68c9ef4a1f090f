/*
 * A straight-flying ice shard whose sprite frame is chosen from the sign of each component of its
 * direction, giving a separate frame for each of the eight directions. The direction becomes the
 * velocity unchanged. The shard removes itself, with a sound, on its first obstacle contact.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    class IceProjectile : WorldObject
    {
        Sprite sprite;
        public IceProjectile(Vector2 pos, Map.Room room, Vector2 direction) : base(pos, room)
        {
            // Vertical shots use 5x7 frames, horizontal shots 7x5 and diagonal shots 6x6. For
            // example, direction (1.5, -1.5) takes the 6x6 frame at x 67.
            if (direction.X == 0)
            {
                if (direction.Y < 0)
                    sprite = new Sprite(new Rectangle(32, 0, 5, 7), true, Graphics.Layer.Enemies);
                if (direction.Y > 0)
                    sprite = new Sprite(new Rectangle(38, 0, 5, 7), true, Graphics.Layer.Enemies);
            }
            else if (direction.Y == 0)
            {
                if (direction.X > 0)
                    sprite = new Sprite(new Rectangle(44, 0, 7, 5), true, Graphics.Layer.Enemies);
                if (direction.X < 0)
                    sprite = new Sprite(new Rectangle(52, 0, 7, 5), true, Graphics.Layer.Enemies);
            }
            else
            {
                if (direction.X > 0 && direction.Y < 0)
                    sprite = new Sprite(new Rectangle(67, 0, 6, 6), true, Graphics.Layer.Enemies);
                if (direction.X < 0 && direction.Y < 0)
                    sprite = new Sprite(new Rectangle(60, 0, 6, 6), true, Graphics.Layer.Enemies);
                if (direction.X > 0 && direction.Y > 0)
                    sprite = new Sprite(new Rectangle(74, 0, 6, 6), true, Graphics.Layer.Enemies);
                if (direction.X < 0 && direction.Y > 0)
                    sprite = new Sprite(new Rectangle(81, 0, 6, 6), true, Graphics.Layer.Enemies);
            }
            this.velocity = direction;
            SetPhysics();
        }

        protected override void UpdateI()
        {
            sprite.SetPos(pos);
            // The shard has no lifetime limit; it lives until HitObstacle reports contact.
            if (HitObstacle)
            {
                ReadyToRemove(false);
                Audio.Play("burster_ice_hit", this);
            }
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

/*
 * Plays a short one-shot dust puff. The constructor picks the sprite strip, frame count and a
 * randomized frame rate. Each update advances the frame, drifts the puff right and removes it once
 * the strip has played.
 */
using Microsoft.Xna.Framework;
using System;

namespace Eagle_Island
{
    class Dust : WorldObject
    {
        public enum Type
        {
            Canyon,
        }

        Type type;
        float anim;
        float animSpeed;
        int length;

        Sprite sprite;

        public Dust(Type type, Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            this.type = type;
            // The puff starts 4 pixels above the given position.
            this.pos.Y -= 4;

            if (type == Type.Canyon)
            {
                sprite = new Sprite(new Rectangle(1440, 128, 16, 16), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
                length = 6;
                // The frame rate is 0.08 plus up to 0.099, so the 6-frame strip lasts roughly 34
                // to 76 updates before removal.
                animSpeed = 0.08f + CMath.Random(100)/1000f;
            }

            sprite.SetPos(this.pos);
        }


        protected override void UpdateI()
        {
            anim += animSpeed;

            pos.X += 0.1f;

            sprite.SetPos(pos);

            sprite.SetSpriteRectX((int)anim * sprite.Width);

            if (anim > length)
                ReadyToRemove(false);
        }

        protected override void DrawI()
        {
            sprite.AddToQueue(Graphics.DrawMode.Normal);
        }

    }
}

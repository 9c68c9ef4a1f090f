/*
 * A puff of smoke that swells to its maximum size, shrinks away, and then asks to be removed,
 * drifting in a random direction when given a speed. It grows at four times lifeSpeed and shrinks
 * at lifeSpeed. For example, size 1 with lifeSpeed 0.01 grows for 25 frames and shrinks for 100.
 * The scale starts at 0 and is only refreshed every fourth frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Smoke : WorldObject
    {
        Sprite sprite;

        bool shrinking;
        float maxSize;
        float size;
        public float Size
        {
            get { return size; }
        }
        float lifeSpeed;

        public Smoke(Vector2 pos, Map.Room room, float size, float lifeSpeed, float speed, Color color) : base(pos, room)
        {
            splashType = SplashTypes.None;
            sprite = new Sprite(new Rectangle(1280, 224, 64, 64), true, Graphics.Layer.Smoke, Graphics.Textures["b"], true);
            sprite.SetPos(pos);
            sprite.SetColor(color);
            sprite.SetScale(0);
            maxSize = size;
            this.lifeSpeed = lifeSpeed;
            if (speed > 0)
            {
                // A random whole-degree heading; with speed 0 the smoke stays put.
                velocity = CMath.SinCosPos(Vector2.Zero, MathHelper.ToRadians(CMath.Random(360)), speed);
            }
        }

        protected override void UpdateI()
        {
            if (shrinking)
            {
                size -= lifeSpeed;
            }
            else
            {
                size += lifeSpeed * 4;
                if (size >= maxSize) shrinking = true;
            }
            if (size <= 0) ReadyToRemove(false);
            pos += velocity;
            sprite.SetPos(pos);
            if (GameState.CountFrames % 4 == 0)
            {
                // Because this runs every fourth frame, the visible size changes in small steps.
                sprite.SetScale(size);
            }
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

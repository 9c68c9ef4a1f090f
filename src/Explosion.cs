/*
 * Plays a one-shot sprite-strip effect chosen by type. The constructor sets the strip, frame
 * count, frame rate and any scale, flip or origin for that type. Each update steps the frame index
 * across the strip and removes the object after the last frame. The effect can be queued normally,
 * drawn straight to a SpriteBatch, or stretched between two objects.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Eagle_Island
{
    class Explosion : WorldObject
    {
        public enum Type
        {
            Transform,
            BirdHit,
            Explosion,
            SmallExplosion,
            BigSplash,
            GroundImpact,
            LightningBolt,

            HealthBreak,
        }

        Type type;
        Sprite sprite;

        float anim;
        float animSpeed;
        int length;

        public Explosion(Type type, Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            this.type = type;
            // The default rate is a quarter frame per update; types that need faster or slower
            // playback override it.
            animSpeed = 0.25f;

            switch (type)
            {
                case Type.Transform:
                    sprite = new Sprite(new Rectangle(1248, 0, 32, 32), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
                    length = 5; 
                    break;
                case Type.BirdHit:
                    sprite = new Sprite(new Rectangle(1216, 64, 32, 32), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
                    length = 6;
                    animSpeed = 0.4f;
                    break;
                case Type.Explosion:
                    sprite = new Sprite(new Rectangle(1408, 0, 32, 32), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
                    length = 7;
                    break;
                case Type.SmallExplosion:
                    sprite = new Sprite(new Rectangle(1408, 64, 32, 32), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
                    sprite.SetScale(0.5f);
                    animSpeed = 0.4f;
                    length = 7;
                    break;
                case Type.BigSplash:
                    sprite = new Sprite(new Rectangle(944, 16, 48, 48), true, Graphics.Layer.Explosions, Graphics.Textures["scenery"]);
                    // Mirrored on half the spawns, chosen at random.
                    sprite.SetSpriteEffect(CMath.ChanceIn(2)?SpriteEffects.None : SpriteEffects.FlipHorizontally);
                    // A bottom origin anchors the sprite's base at the given point, so the effect
                    // rises up from it.
                    sprite.SetOriginBottom();
                    length = 8;
                    break;
                case Type.GroundImpact:
                    sprite = new Sprite(new Rectangle(1152, 128, 48, 16), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
                    sprite.SetOriginBottom();
                    animSpeed = 0.6f;
                    length = 6;
                    break;
                case Type.LightningBolt:
                    sprite = new Sprite(new Rectangle(1280, 160, 32, 32), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
                    animSpeed = 0.3f;
                    length = 10;
                    break;
                case Type.HealthBreak:
                    sprite = new Sprite(new Rectangle(0, 336, 48, 48), false, Graphics.Layer.Interface, Graphics.Textures["interface"]);
                    animSpeed = 0.2f;
                    length = 4;
                    break;
            }

            sprite.SetPos(pos);
        }

        /// <summary>
        /// Centres the effect on the midpoint of a and b and rotates it to the angle from a to b.
        /// It overwrites the constructor's position, so it must be called after construction.
        /// </summary>
        public void LinkBetweenObjects(WorldObject a, WorldObject b)
        {
            pos = (a.Pos + b.Pos) / 2;
            sprite.SetPos(pos);
            sprite.SetRotate(CMath.AngleVectors(a.Pos, b.Pos));
        }

        protected override void UpdateI()
        {
            anim += animSpeed;


            // Selects the frame by moving the source rectangle's x in whole frame widths; the
            // fractional part of anim holds each frame for several updates.
            sprite.SetSpriteRectX((int)anim * sprite.Width);

            // For Type.Explosion (rate 0.25, length 7), frames 0 to 7 each show for four updates
            // and removal happens on update 29, when anim is 7.25.
            if (anim > length)
                ReadyToRemove(false);

            
        }

        /// <summary>
        /// Draws immediately to the given batch instead of going through the shared queue used by
        /// DrawI.
        /// </summary>
        public void Draw(SpriteBatch sb, bool normals)
        {
            sprite.Draw(sb, normals);
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

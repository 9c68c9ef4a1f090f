/*
 * A dandelion that sways slowly through four frames until Quinn comes within 16 pixels, then
 * bursts into eight drifting seeds and stays on its bare frame. The seeds are private Floater
 * objects kept in a list. Each UpdateUnique updates every seed and then drops those flagged as
 * outside the room. DrawI draws the flower first and its seeds after it. Once spawned, a seed only
 * reads the room and never affects the flower.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{

    class Dandelion : Scenery
    {
        float anim;

        bool blown;

        Sprite sprite;

        /// <summary>
        /// Seeds from the burst. The list starts empty and shrinks as seeds leave the room.
        /// </summary>
        List<Floater> floaters;

        public Dandelion(Vector2 pos, Map.Room room) : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(0, 1488, 16, 16), true, Graphics.Layer.Scenery);
            sprite.SetPos(pos + new Vector2(0, 2));
            // A random start phase keeps neighbouring dandelions from swaying in step.
            anim = CMath.Random(40) / 10f;
            sprite.SetSpriteEffect(CMath.ChanceIn(2) ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
            floaters = new List<Floater>();
        }

        public override void UpdateUnique()
        {
            if (!blown)
            {
                // At 0.0075 per frame, one pass through the four frames takes about 533 frames.
                anim += 0.0075f;
                if (anim >= 4) anim -= 4;
                sprite.SetSpriteRectX((int)anim * 16);
                if (Vector2.Distance(GameState.Quinn.Pos, pos) < 16)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        floaters.Add(new Floater(pos));
                    }
                    // Setting blown right after spawning means the burst happens once per
                    // dandelion.
                    blown = true;
                }
            }
            else
            {
                sprite.SetSpriteRectX(64);
            }
            foreach (Floater f in floaters)
            {
                f.Update(room);
            }
            // Removal comes after the loop because a List can't be changed while foreach walks it.
            floaters.RemoveAll(f => f.Remove);
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
            foreach (Floater f in floaters)
            {
                f.Draw();
            }
        }

        private class Floater
        {
            float anim;

            bool remove;
            public bool Remove
            {
                get { return remove; }
            }

            Sprite sprite;
            Vector2 pos;
            Vector2 velocity;

            public Floater(Vector2 pos)
            {
                pos += new Vector2(0, 3);
                sprite = new Sprite(new Rectangle(80, 1488, 16, 16), true, Graphics.Layer.Scenery);
                // Each seed starts 3 pixels below the flower's position and is then scattered
                // within an 8-pixel box.
                this.pos = pos + new Vector2(-4 + CMath.Random(8), -4 + CMath.Random(8));
                sprite.SetPos(pos);
                // X is never negative and Y is never positive, so seeds start drifting right and
                // upward.
                velocity = new Vector2(CMath.Random(10) / 10f, CMath.Random(10) / -10f);
            }

            public void Update(Map.Room room)
            {
                anim += 0.05f;
                if (anim >= 4) anim -= 4;
                // Small random pushes each frame keep speeding the seed rightward and upward until
                // it leaves the room.
                velocity.X += CMath.Random(10) / 30000f;
                velocity.Y += -CMath.Random(2) / 10000f;
                pos += velocity;
                sprite.SetPos(pos);
                sprite.SetSpriteRectX((int)anim * 16);
                if (room.IsPosOutside(pos)) remove = true;
            }

            public void Draw()
            {
                sprite.AddToQueue();
            }
        }
    }
}

/*
 * Places one of three underwater plant sprites at a tile, animates it and now and then releases
 * bubble particles. The constructor rolls the type. For the taller types it falls back to the
 * stacking type 1 when there is no water 32 px above, then builds the sprite list. UpdateUnique
 * advances the frame for the animated types 0 and 2.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    class SeaWeed : Scenery
    {
        int type;
        float anim;
        List<Sprite> sprites;
        Graphics.Layer layer;
        SpriteEffects flip;

        public SeaWeed(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            sprites = new List<Sprite>();
            // Flip and layer are rolled once and shared by every piece, so a stacked plant stays
            // consistent.
            flip = CMath.ChanceIn(2) ? SpriteEffects.None : SpriteEffects.FlipHorizontally;
            layer = CMath.ChanceIn(2) ? Graphics.Layer.BackScenery : Graphics.Layer.Scenery;

            type = CMath.Random(3);
            int n = 0;


            Vector2 tilePos = pos / 16;
            Map.Room.Tile tile = room.GetTileFromPos(pos + new Vector2(0, -32));
            // A tall type needs water two tiles up; a missing tile there leaves the type
            // unchanged.
            if (type == 0 || type == 2)
            {
                if (tile != null)
                {
                    if (!tile.Water)
                    {
                        type = 1;
                    }
                }
            }

            switch (type)
            {
                case 0:
                    anim = CMath.Random(4);
                    Sprite s = new Sprite(new Rectangle(48, 1184, 16, 32), true, layer);
                    s.SetPos(this.pos + new Vector2(8, 0));
                    s.SetSpriteEffect(flip);
                    sprites.Add(s);
                    break;
                case 1:
                    int rowOffset = CMath.ChanceIn(2) ? 0 : 16;
                    // Stacks 16 px pieces upward, starting at the plant's own tile. It stops on a
                    // random roll or at the first tile that is missing, solid or dry, so the stack
                    // can end up empty. rowOffset picks one of two leaf rows for the whole stack.
                    while (!CMath.ChanceIn(3))
                    {
                        Map.Room.Tile t = room.GetTile(tilePos + new Vector2(0, -n));
                        if (t == null || t.Solid || !t.Water)
                        {
                            n--;
                            break;
                        }
                        Sprite s2 = new Sprite(new Rectangle(32, 1184 + rowOffset, 16, 16), true, layer);
                        s2.SetPos(this.pos + new Vector2(0, n * -16) + new Vector2(8, 8));
                        s2.SetSpriteEffect(flip);
                        sprites.Add(s2);
                        n++;
                    }
                    break;
                case 2:
                    anim = CMath.Random(11);
                    Sprite s3 = new Sprite(new Rectangle(176, 1152, 32, 32), true, layer);
                    s3.SetOriginBottom();
                    s3.SetSpriteEffect(flip);
                    s3.SetPos(this.pos + new Vector2(8, 16));
                    sprites.Add(s3);
                    break;
            }
        }

        public override void UpdateUnique()
        {
            switch (type)
            {
                case 0:
                    // At 0.01 per update each frame shows for 100 updates; type 0 loops through 4
                    // frames and type 2 through 12.
                    anim += 0.01f;
                    if (anim >= 4)
                    {
                        anim -= 4;
                    }
                    sprites[0].SetSpriteRectX((int)anim * 16);
                    break;
                case 2:
                    anim += 0.01f;
                    if (anim >= 12)
                    {
                        anim -= 12;
                    }
                    sprites[0].SetSpriteRectX((int)anim * 32);
                    break;
            }
            // Type 1 has no case above and stays still. Bubbles can come from any type, offset
            // from pos by Random(16) on each axis.
            if (CMath.ChanceIn(1500))
            {
                ParticleManager.Create(pos + new Vector2(CMath.Random(16), CMath.Random(16)), Particle.Type.Bubble, room);
            }
        }

        protected override void DrawI()
        {
            foreach (Sprite s in sprites)
            {
                s.AddToQueue();
            }
        }
    }
}

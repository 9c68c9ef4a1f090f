/*
 * Draws a column of animated falling water from a ledge down to its own tile, with a splash at the
 * bottom. The constructor climbs up to 8 tiles looking for the ledge. It builds the body, top and
 * splash sprites only if a ledge is found or the room has a ceiling. All waterfalls share two
 * static animation counters, advanced by SUpdate through Scenery.StaticUpdate, so they stay in
 * step; DrawI reads them to pick frames.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    class Waterfall : Scenery
    {
        static float animateMain;
        static float animateSplash;
        bool valid;
        Vector2 tilePos;
        int height;
        List<Sprite> sprites;
        Sprite spriteBottom;
        Sprite spriteBottomInverse;
        
        public Waterfall(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            tilePos = pos / 16;
            height = 0;
            
            // Each step moves tilePos up one tile. A ledge is a solid platform tile whose leftTile
            // and right2Tile are also solid. Going more than 8 tiles without one marks the
            // waterfall invalid and returns, so HasCeiling cannot rescue that case.
            while (tilePos.Y >= room.TilePosY)
            {
                tilePos.Y--;
                height++;
                Map.Room.Tile t = room.GetTile(tilePos);
                if (t.Platform && t.PrimarySolid && t.leftTile.PrimarySolid && t.right2Tile.PrimarySolid)
                {
                    valid = true;
                    break;
                }
                else if (height > 8)
                {
                    valid = false;
                    return;
                }
            }

            if (room.HasCeiling)
            {
                valid = true;
            }

            if (valid)
            {
                int baseY = room.Section.Theme.BaseY;
                sprites = new List<Sprite>();
                // Rows below BaseY are 0 for the top, 32 under the top, 64 for the body and 96 for
                // the splash. With height 4, the body pieces sit 16 and 32 px up, s3 sits at 48 px
                // just under the ledge, and s2 sits at 64 px on the ledge itself, on a layer above
                // the tiles.
                for (int i = 1; i < height - 1; i++)
                {
                    Sprite s = new Sprite(new Rectangle(1920, baseY + 64, 16, 16), true, Graphics.Layer.ForeScenery, Graphics.Textures["tiles"]);
                    s.SetPos(pos + new Vector2(0, i * -16) + new Vector2(8));
                    sprites.Add(s);
                }
                Sprite s2 = new Sprite(new Rectangle(1920, baseY + 0, 16, 16), true, Graphics.Layer.SceneryAboveTiles, Graphics.Textures["tiles"]);
                s2.SetPos(pos + new Vector2(0, height * -16) + new Vector2(8));
                sprites.Add(s2);

                Sprite s3 = new Sprite(new Rectangle(1920, baseY + 32, 16, 16), true, Graphics.Layer.ForeScenery, Graphics.Textures["tiles"]);
                s3.SetPos(pos + new Vector2(0, (height - 1) * -16) + new Vector2(8));
                sprites.Add(s3);

                // Two copies of the splash frame straddle the bottom edge, and the lower one is
                // flipped.
                spriteBottom = new Sprite(new Rectangle(1920, baseY + 96, 16, 16), true, Graphics.Layer.ForeScenery, Graphics.Textures["tiles"]);
                spriteBottom.SetPos(pos + new Vector2(8, 8));
                spriteBottomInverse = new Sprite(new Rectangle(1920, baseY + 96, 16, 16), true, Graphics.Layer.ForeScenery, Graphics.Textures["tiles"]);
                spriteBottomInverse.SetPos(pos + new Vector2(8, -8));
                spriteBottom.SetSpriteEffect(SpriteEffects.FlipVertically);
            }
        }

        public static void SUpdate()
        {
            // The main water loops 8 frames at 0.5 per call, 16 calls per loop; the splash loops
            // at 0.3, about 27 calls.
            animateMain += 0.5f;
            animateSplash += 0.3f;
            if (animateMain >= 8)
            {
                animateMain -= 8;
            }
            if (animateSplash >= 8)
            {
                animateSplash -= 8;
            }
        }

        public override void EnterRoom(bool itsBeenAWhile)
        {

        }

        /// <summary>
        /// Overriding UpdateI bypasses UpdateUnique. tilePos now holds the ledge tile, so adding
        /// height returns to the base tile, which splashes when the splash counter has just
        /// wrapped.
        /// </summary>
        protected override void UpdateI()
        {
            if (valid)
            {
                if (animateSplash <= 0.3f)
                {
                    room.GetTile(tilePos + new Vector2(0, height)).Splash(3);
                }
            }
        }

        protected override void DrawI()
        {
            if (valid)
            {
                foreach (Sprite s in sprites)
                {
                    // Frames are set at draw time from the shared counters.
                    s.SetSpriteRectX((int)animateMain * 16);
                    s.AddToQueue();
                }
                spriteBottom.SetSpriteRectX((int)animateSplash * 16);
                spriteBottomInverse.SetSpriteRectX((int)animateSplash * 16);
                spriteBottom.AddToQueue();
                spriteBottomInverse.AddToQueue();
            }
        }
    }
}

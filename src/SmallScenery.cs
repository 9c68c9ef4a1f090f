/*
 * Draws a single decoration from the scenery texture on a tile. Only a platform tile gets a
 * position, a random column of Random(15) steps of 16 px, a row chosen by theme at 64 px per theme
 * Id, and a random flip.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    class SmallScenery : Scenery
    {
        Sprite sprite;
        bool noGood;

        public SmallScenery(Map.Room.Tile tile)
            : base(tile.Pos, tile.Room)
        {

            sprite = new Sprite(new Rectangle(0, 0, 16, 32), true, Graphics.Layer.Scenery, Graphics.Textures["scenery"], true);
            if (tile.Platform)
            {
                sprite.SetOriginBottomLeft();
                sprite.SetSpriteRectX(CMath.Random(15) * 16);
                sprite.SetSpriteRectY(tile.Room.Section.Theme.Id * 64);
                sprite.SetPos(pos);

                if (CMath.ChanceIn(2))
                {
                    sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
                }
            }
        }

        protected override void DrawI()
        {
            if (!noGood)
            {
                sprite.AddToQueue();
            }
        }
    }
}

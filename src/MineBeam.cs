/*
 * Builds a mine support from a tile. A column of post sprites climbs to the first solid, unsloped
 * tile above. On each side, a bracket goes where the solid tile two columns over gives way,
 * further down, to an open or sloped tile. A tall post may also add a Lantern partway up if none
 * is nearby. Everything is built in the constructor, and drawing only queues the stored sprites.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static Eagle_Island.Map;

namespace Eagle_Island
{
    class MineBeam : Scenery
    {
        #region Fields

        private HashSet<Sprite> sprites;

        #endregion

        #region Construct
        public MineBeam(Vector2 pos, Room room, Room.Tile tile) : base(pos, room)
        {
            sprites = new HashSet<Sprite>();


            //Add a post going up until we hit a solid, non-sloped tile
            int timesUp = 0;
            Room.Tile upTile = tile;
            bool first = true;
            // The first tile always gets a post. The climb continues while tiles are open or
            // sloped, and the solid tile that stops it gets no post but is left in upTile.
            // Reaching the room's top ends the column on the topmost tile.
            while (first || (!upTile.Solid || upTile.Slope != Room.Tile.SlopeType.None))
            {
                timesUp++;
                Sprite post = new Sprite(new Rectangle(0, 960, 16, 16), true,
                    Graphics.Layer.BackScenery, Graphics.Textures["scenery"], true);
                post.SetPos(upTile.Pos + new Vector2(0, -2));
                post.SetOriginTopLeft();
                sprites.Add(post);

                first = false;

                if (upTile.upTile == null)
                    break;

                upTile = upTile.upTile;
            }

            //Add a sliding bracket - left
            Room.Tile left = upTile.left2Tile;
            // The search starts two columns out from the stopping tile and walks down through
            // primary-solid tiles. The bracket goes on the first open or sloped tile below, and no
            // bracket is added if the starting neighbour is not primary solid.
            while(left != null && left.PrimarySolid)
            {
                left = left.downTile;
                if (left != null && (!left.PrimarySolid || left.Slope != Room.Tile.SlopeType.None))
                {
                    Sprite bracket = new Sprite(new Rectangle(48, 960, 32, 32), true,
                        Graphics.Layer.BackScenery, Graphics.Textures["scenery"], true);
                    bracket.SetPos(left.Pos + new Vector2(2, -5));
                    bracket.SetOriginTopLeft();
                    sprites.Add(bracket);
                    break;
                }
            }

            //Add a sliding bracket - right
            Room.Tile right = upTile.right2Tile;
            while(right != null && right.PrimarySolid)
            {
                right = right.downTile;
                if (right != null && (!right.PrimarySolid || right.Slope != Room.Tile.SlopeType.None))
                {
                    Sprite bracket = new Sprite(new Rectangle(16, 960, 32, 32), true,
                        Graphics.Layer.BackScenery, Graphics.Textures["scenery"], true);
                    // The right bracket uses the other sprite and shifts 18 px left instead of 2
                    // px right.
                    bracket.SetPos(right.Pos + new Vector2(-18, -5));
                    bracket.SetOriginTopLeft();
                    sprites.Add(bracket);
                    break;
                }
            }


            //Maybe add a lantern
            if (timesUp > 2 && !Lantern.IsLanternNearby(pos, room))
            {
                // The lantern sits 16 px per post tile minus 64 above pos, clamped to 32–64 px: 3
                // or 5 posts give 32, 7 give 48 and 10 give 64.
                int dif = timesUp * 16 - 64;

                if (dif > 64)
                    dif = 64;
                else if (dif < 32)
                    dif = 32;

                room.AddScenery(new Lantern(room.GetTileFromPos(pos + new Vector2(0, -dif)), room, true));
            }
        }
        #endregion


        protected override void UpdateI()
        {
            base.UpdateI();
        }
        protected override void DrawI()
        {
            foreach (Sprite s in sprites)
                s.AddToQueue();
        }
    }
}

/*
 * Lays a one-tile-high bridge across the full width of a room and adds posts or supports to match
 * the section theme's bridge style. The constructor fixes the bridge row, marks each tile on it
 * square and creates one plank sprite per column. Any plank tile that is not primary solid is
 * given secondary solidity with wood footsteps. AddSupports is called separately and relies on
 * that secondary solidity. It either places a post above bridge ends or calls AddDownPosts to hang
 * posts and brackets below. All sprites go into one set that is queued every draw.
 */
using System;
using SelveNor;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static Eagle_Island.Map;

namespace Eagle_Island
{
    public class Bridge : Scenery
    {
        #region Fields

        /// <summary>
        /// Tile row of the bridge deck, in tile units; AddSupports walks this same row and Y
        /// exposes it.
        /// </summary>
        private int y;
        private HashSet<Sprite> sprites;

        #endregion

        #region Properties
        public int Y { get { return y; } }
        #endregion



        #region Create
        public Bridge(Vector2 pos, Room room) : base(pos, room)
        {
            sprites = new HashSet<Sprite>();

            //Find a good y position
            y = room.TilePosYBottom - room.FloorHeight;
            // The row sits FloorHeight above the room bottom but is capped at TilePosY +
            // LiquidHeight; e.g. bottom 40, floor height 5, TilePosY 20 and liquid height 12 give
            // 35, which is capped to 32.
            if (y >= room.TilePosY + room.LiquidHeight)
                y = room.TilePosY + room.LiquidHeight;


            //Make all the tiles solid at that point
            for (int x = room.TilePosX; x < room.TilePosXRight; x++)
            {
                // Precondition: every column of the room has a tile on this row, since t is used
                // without a null check.
                Room.Tile t = room.GetTile(new Coord(x, y));

                //Add a square tile
                t.MustBeSquare = true;
                if (!t.Solid)
                    t.downTile.UnsetPrimarySolid();

                //Create a sprite
                Sprite s = new Sprite(new Rectangle(1376, 0, 16, 16), true,
                    Graphics.Layer.Scenery, Graphics.Textures["tiles"], true);
                // One of three plank variants 16 px apart; the row comes from the theme Id, with
                // each theme taking a 192-px band of the tiles sheet.
                s.SetSpriteRectX(CMath.Random(3) * 16);
                s.SetSpriteRectY(t.Room.Section.Theme.Id * 192);
                // Tile coordinates times 16 give the pixel position; with a zero origin the plank
                // covers its tile exactly.
                s.SetPos(new Vector2(x, y) * 16);
                s.SetOrigin(Vector2.Zero);
                sprites.Add(s);

                //Set the tile solidity
                if (!t.PrimarySolid)
                    t.SetSecondarySolid(Theme.FootstepSound.wood);
            }
        }
        /// <summary>
        /// Styles other than PostAbove and SupportBelow add nothing.
        /// </summary>
        public void AddSupports()
        {
            //Work out if we need any posts
            for (int x = room.TilePosX; x < room.TilePosXRight; x++)
            {
                Room.Tile t = room.GetTile(x, y);
                Theme.BridgeStyleTypes style = t.Room.Section.Theme.BridgeStyle;
                switch (style)
                {
                    //Bridge just has a post going up the center
                    case Theme.BridgeStyleTypes.PostAbove:
                        // A post goes only on a primary-solid deck tile that has an open neighbour
                        // on at least one side and two clear tiles above it.
                        if (!t.PrimarySolid || (t.rightTile.PrimarySolid && t.leftTile.PrimarySolid) ||
                            t.upTile.Solid || t.up2Tile.Solid)
                            continue;

                        {
                            Sprite s = new Sprite(new Rectangle(1424, 0, 48, 32), true,
                            Graphics.Layer.ForeScenery, Graphics.Textures["tiles"], true);
                            // The 48-px post starts at the tile when the left neighbour is solid;
                            // otherwise it moves two tiles left and is flipped. E.g. x 10, y 20
                            // with the left side open gives (8, 18) * 16 + (0, 2) = (128, 290).
                            s.SetPos(new Vector2(x + (t.leftTile.PrimarySolid ? 0 : -2), y - 2) * 16 + new Vector2(0, 2));
                            s.SetSpriteRectY(t.Room.Section.Theme.Id * 192);
                            if (!t.leftTile.PrimarySolid)
                                s.SetSpriteEffect(SpriteEffects.FlipHorizontally);
                            s.SetOrigin(Vector2.Zero);
                            sprites.Add(s);
                        }
                        break;

                    //Bridges have a post underneath
                    case Theme.BridgeStyleTypes.SupportBelow:
                        // Down posts go under a secondary-solid plank whose neighbour is open and
                        // whose tile two steps further on that side is primary solid; the null
                        // checks stop this at the room edges.
                        if (t.SecondarySolid && !t.leftTile.PrimarySolid && t.left2Tile != null && t.left2Tile.PrimarySolid)
                            AddDownPosts(t);
                        else if (t.SecondarySolid && !t.rightTile.PrimarySolid && t.right2Tile != null && t.right2Tile.PrimarySolid)
                            AddDownPosts(t);
                        break;
                }
            }
        }
        /// <summary>
        /// Stacks post pieces from the given tile downward, with a top piece first and middle
        /// pieces after. It stops at the first primary-solid tile, which gets a foot piece, or
        /// where the room runs out. Two brackets are then added beside the starting tile.
        /// </summary>
        private void AddDownPosts(Room.Tile fromTile)
        {
            Room.Tile start = fromTile;

            //Add the posts downwards
            bool topTile = true;
            while (fromTile != null)
            {
                //Which sprite should we use?
                Sprite s;
                bool endSprite = false;
                if (fromTile.PrimarySolid)
                {
                    s = new Sprite(new Rectangle(1408, 32, 16, 16), true,
                        Graphics.Layer.SceneryAboveTiles, Graphics.Textures["tiles"], true);

                    // On a sloped ground tile the foot uses the next variant and drops to the
                    // Tiles layer.
                    if (fromTile.Slope != Room.Tile.SlopeType.None)
                    {
                        s.SetSpriteRectX(16);
                        s.SetLayer(Graphics.Layer.Tiles);
                    }

                    endSprite = true;
                }
                else
                    s = new Sprite(new Rectangle(1424, topTile ? 0 : 32, 16, 16), true,
                        Graphics.Layer.Tiles, Graphics.Textures["tiles"], true);

                //Setup the sprite
                s.SetSpriteRectY(fromTile.Room.Section.Theme.Id * 192);
                s.SetPos(fromTile.Pos);
                s.SetOriginTopLeft();
                sprites.Add(s);

                //End
                fromTile = fromTile.downTile;
                topTile = false;
                // Breaking after the primary-solid tile means each column gets exactly one foot
                // piece.
                if (endSprite)
                    break;
            }

            //Add bracket sprites
            Sprite s2 = new Sprite(new Rectangle(1440, 0, 24, 32), true, Graphics.Layer.Tiles, Graphics.Textures["tiles"], true);
            s2.SetSpriteRectY(start.Room.Section.Theme.Id * 192);
            s2.SetOriginTopLeft();
            s2.SetPos(start.Pos + new Vector2(13, 8));

            Sprite s3 = new Sprite(new Rectangle(1464, 0, 24, 32), true, Graphics.Layer.Tiles, Graphics.Textures["tiles"], true);
            s3.SetSpriteRectY(start.Room.Section.Theme.Id * 192);
            s3.SetOriginTopLeft();
            s3.SetPos(start.Pos + new Vector2(-21, 8));

            sprites.Add(s2);
            sprites.Add(s3);
        }
        #endregion


        protected override void DrawI()
        {
            foreach (Sprite s in sprites)
                s.AddToQueue();
        }

    }
}

/*
 * Generates up to three raised buildings in a room. Each is drawn from 16-px sheet pieces, with
 * stilts down to solid ground and small huts along its top. SizeAndPosition picks a random
 * primary-platform tile away from the room's side edges and places a rectangle above it. It may
 * add one rectangle on each side, checking every rectangle with CheckValidity. The constructor
 * then turns each tile rectangle into frame, stilt and hut sprites. A SeaSide theme returns before
 * anything is built.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static Eagle_Island.Map;

namespace Eagle_Island
{
    class Building : Scenery
    {
        //Not a scenery but has all functionality of a scenery minus position

        #region Fields

        private HashSet<Sprite> sprites;
        private HashSet<Light> lights;

        #endregion

        #region Create
        public Building(Map.Room room) : base(Vector2.Zero, room)
        {
            sprites = new HashSet<Sprite>();
            lights = new HashSet<Light>();

            //Pick a style of buildings
            if (room.Section.Theme.Name == Map.Theme.ThemeName.SeaSide)
                return;

            // Sheet x offset for the theme, 176 for Canyon and 0 otherwise; every piece below adds
            // its own offset to it.
            int building = 0;
            switch (room.Section.Theme.Name)
            {
                case Map.Theme.ThemeName.Canyon: building = 176; break;
                case Map.Theme.ThemeName.SeaSide: building = 352; break;
            }


            //Create rectangles
            List<Rectangle> rects = SizeAndPosition(room);

            for (int i = 0; i < rects.Count; i++)
            {
                // Rectangles arrive in tile units already shifted by room.TilePos, so they go
                // straight to GetTile and are multiplied by 16 for pixels.
                Rectangle rect = rects[i];

                //Create the main structure
                for (int x = rect.X; x < rect.X + rect.Width; x++)
                {
                    for (int y = rect.Y; y < rect.Y + rect.Height; y++)
                    {
                        //Create a tile
                        Sprite s = new Sprite(new Rectangle(building, 0, 16, 16), true,
                            Graphics.Layer.Scenery, Graphics.Textures["buildings"], true);
                        // The piece depends on its place in the rectangle. Rows use variant 0 for
                        // the top, 32 for the second, 96 for the bottom and 64 otherwise, so
                        // height 4 gives 0, 32, 64, 96. Columns use 0 at the left edge, 16 inside
                        // and 32 at the right edge.
                        s.SetOriginTopLeft();
                        s.SetPos(new Vector2(x, y) * 16);

                        //Depending on where we are set the right sprite
                        if (y == rect.Y) s.SetSpriteRectY(0);
                        else if (y == rect.Y + 1) s.SetSpriteRectY(32);
                        else if (y == rect.Y + rect.Height - 1) s.SetSpriteRectY(96);
                        else s.SetSpriteRectY(64);

                        if (x == rect.X) s.SetSpriteRectX(0);
                        else if (x < rect.X + rect.Width - 1) s.SetSpriteRectX(16);
                        else if (x == rect.X + rect.Width - 1) s.SetSpriteRectX(32);

                        //Add sprite
                        sprites.Add(s);
                    }


                    //Add supports underneath
                    Room.Tile t = room.GetTile(x, rect.Y + rect.Height - 1);
                    // Stilts start below the bottom row and go down while the tile left behind is
                    // open. The first solid tile reached still gets a piece, and later pieces
                    // after the first switch row through SetSpriteRectY(32).
                    bool first = true;

                    while(t != null && !t.Solid)
                    {
                        t = t.downTile;
                        if (t == null)
                            break;

                        //Create a tile
                        Sprite s = new Sprite(new Rectangle(building, 128, 16, 16), true,
                            Graphics.Layer.Scenery, Graphics.Textures["buildings"], true);

                        //Depending on where we are set the right sprite
                        if (x == rect.X + rect.Width - 1) s.SetSpriteRectX(32);
                        else if (x > rect.X) s.SetSpriteRectX(16);

                        if (!first)
                            s.SetSpriteRectY(32);

                        s.SetOriginTopLeft();
                        s.SetPos(t.Pos);

                        //Add sprite
                        sprites.Add(s);
                        first = false;
                    }
                }

                //Create a hut
                bool createdHut = false;
                // Hut slots are every second column inside the walls, one row above the bottom;
                // e.g. X 10 and width 8 give 11, 13 and 15. The first slot to pass
                // CMath.ChanceIn(3) gets the large hut with stilts, and every other slot gets a
                // small hut drawn 8 px higher.
                for (int x = rect.X + 1; x < rect.X + rect.Width - 1; x += 2)
                {
                    Room.Tile t = room.GetTile(x, rect.Y + rect.Height - 2);
                    //Which tile should be draw at?
                    if (t == null)
                        break;

                    Sprite s;
                    if (createdHut == false && CMath.ChanceIn(3))
                    {
                        s = new Sprite(new Rectangle(building + 48, 0, 32, 32), true,
                            Graphics.Layer.Scenery, Graphics.Textures["buildings"], true);
                        createdHut = true;
                        s.SetPos(t.Pos);

                        //Create supports
                        Room.Tile supp = t;
                        if (supp.rightTile != null)
                        {
                            // The large hut's stilts are 32 px wide and continue while the tile
                            // and its right neighbour are both open; a missing tile or neighbour
                            // below ends them.
                            while (!supp.Solid && !supp.rightTile.Solid)
                            {
                                supp = supp.downTile;
                                if (supp == null || supp.rightTile == null)
                                    break;

                                Sprite s2 = new Sprite(new Rectangle(building + 48, 64, 32, 16), true,
                                    Graphics.Layer.Scenery, Graphics.Textures["buildings"], true);
                                s2.SetPos(supp.Pos);
                                s2.SetOriginTopLeft();
                                sprites.Add(s2);
                            }
                        }
                    }
                    else
                    {
                        s = new Sprite(new Rectangle(building + 80, 0, 32, 32), true,
                            Graphics.Layer.Scenery, Graphics.Textures["buildings"], true);
                        s.SetPos(t.Pos + new Vector2(0, -8));
                    }
                    s.SetOriginTopLeft();
                    sprites.Add(s);
                }
            }
        }

        /// <summary>
        /// Candidates are primary-platform tiles more than 7 tiles in from both side edges,
        /// shuffled so tiles[0] is random; with no candidates no buildings are made.
        /// </summary>
        private List<Rectangle> SizeAndPosition(Map.Room room)
        {
            //Load a bunch of garbage
            List<Rectangle> rects = new List<Rectangle>();
            List<Map.Room.Tile> tiles = (from t in room.Tiles.Values where t.PrimaryPlatform select t).ToList();

            //Remove tiles near edges of the room
            tiles.RemoveAll(t => t.TilePos.X <= room.TilePosX + 7);
            tiles.RemoveAll(t => t.TilePos.X >= room.TilePosXRight - 7);

            CMath.Shuffle(tiles);
            if (tiles.Count == 0)
                return rects;

            //Create the first structure
            Map.Room.Tile firstTile = tiles[0];
            int structHeight = CreateHeight();
            // The rectangle's bottom edge rests on the tile's row; e.g. a Glade height of 4, a
            // tile at (20, 30) and width 6 give (20, 26, 6, 4), whose last row is 29.
            Rectangle rect1 = new Rectangle(firstTile.X, firstTile.Y - structHeight, CreateWidth(), structHeight);

            // If the first rectangle fails, no side buildings are tried.
            if (CheckValidity(rect1))
                rects.Add(rect1);
            else
                return rects;


            //Create the chances for other buildings
            if (CMath.ChanceIn(2))
            {
                //Left hand side
                int width = CreateWidth();
                int height = CreateHeight();

                // A side building keeps a gap of at least one tile and bases itself on the first
                // tile's row. E.g. a first X of 20 and width 6 put a right-hand building at 27
                // plus CMath.Random(2).
                Rectangle rect2 = new Rectangle(rects[0].X - width - 1 - CMath.Random(2), firstTile.Y - height, width, height);
                if (CheckValidity(rect2))
                    rects.Add(rect2);
            }
            if (CMath.ChanceIn(2))
            {
                //Right hand side
                int width = CreateWidth();
                int height = CreateHeight();

                Rectangle rect2 = new Rectangle(rects[0].X + rects[0].Width + 1 + CMath.Random(2), firstTile.Y - height, width, height);

                if (CheckValidity(rect2))
                    rects.Add(rect2);
            }


            //We have to move all rectangles round to the correct offset
            for (int i = 0; i < rects.Count; i++ )
            {
                Rectangle r = rects[i];
                // Each rectangle may be raised by CMath.Random(2) rows before being shifted into
                // room coordinates. Validation ran earlier on the unshifted rectangles, which is
                // why CheckValidity adds TilePosX and TilePosY itself.
                r.Offset(0, -CMath.Random(2));
                r.Offset(room.TilePos);
                rects[i] = r;
            }

            return rects;
        }
        /// <summary>
        /// Always even: 4 plus twice a random step, so a step of 3 gives 10.
        /// </summary>
        private int CreateWidth()
        {
            return 4 + CMath.Random(4) * 2;
        }
        private int CreateHeight()
        {
            switch (room.Section.Theme.Name)
            {
                case Map.Theme.ThemeName.Glade:
                    return 4;
                    
                case Map.Theme.ThemeName.Canyon:
                    return 4 + CMath.Random(2);

                default:
                    return 10;
            }
        }
        /// <summary>
        /// Tests the tiles just under both bottom corners; both must exist and each column must hit
        /// a primary-solid tile within 5 steps. A column that runs out of the room also stops the
        /// count. E.g. ground 3 rows down passes, while 6 open rows fail.
        /// </summary>
        private bool CheckValidity(Rectangle rect)
        {
            Map.Room.Tile t = room.GetTile(room.TilePosX + rect.X, room.TilePosY + rect.Y + rect.Height);
            Map.Room.Tile t2 = room.GetTile(room.TilePosX + rect.X + rect.Width - 1, room.TilePosY + rect.Y + rect.Height);

            if (t == null || t2 == null)
                return false;

            int depth = 0, depth2 = 0;

            while (t != null && !t.PrimarySolid)
            {
                t = t.downTile;
                depth++;
            }
            while (t2 != null && !t2.PrimarySolid)
            {
                t2 = t2.downTile;
                depth2++;
            }

            if (depth > 5 || depth2 > 5)
                return false;

            return true;
        }

        #endregion


        public override void UpdateUnique()
        {
            foreach (Light light in lights)
                light.Update();
        }
        protected override void DrawI()
        {
            foreach (Light light in lights)
                Graphics.AddLight(light);
            foreach (Sprite s in sprites)
                s.AddToQueue();
        }
    }
}

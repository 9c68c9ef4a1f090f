/*
 * Builds and draws one procedurally generated room on the map grid. It covers the exits that link
 * the room to neighbouring grid cells, the tile dictionary the room is carved from, per-tile
 * sprite and collision flags, parallax backdrops, and a text dump for rooms that fail validation.
 * AddExit picks random edge slots and mirrors each link into the neighbouring room through the
 * copy constructor, so both doorways share their heights. Carve fills the tiles, lets each exit
 * shape its passage, retries the Terraformer until it reports success, and runs ConfigureTiles
 * before and after the background and edge steps. The tiles dictionary, keyed by absolute tile
 * Coord, is the state that the lookups, drawing and dump all read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using SelveNor;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Eagle_Island
{
    public static partial class Map
    {
        public partial class Room
        {
            #region exits

            public partial class Exit
            {
                //references
                private BlankObject soundSource;

                //story
                private AccessType access;

                //graphics & collision
                private Rectangle unlockBox;
                /// <summary>
                /// Three 16-pixel pieces on the SceneryAboveTiles layer, all in the room's outer
                /// edge column: the top and glass pieces sit one row above the door tiles, and the
                /// bottom piece sits one row below the exit's base row.
                /// </summary>
                private Sprite topSprite;
                private Sprite glassSprite;
                private Sprite bottomSprite;
                private List<Sprite> sprites;

                //positioning
                private int x;
                /// <summary>
                /// toX and toY are absolute map-grid coordinates of the cell on the far side of the
                /// doorway. They are the room's grid coordinate plus the local cell, shifted one
                /// cell outward on the exit's side.
                /// </summary>
                private int y;
                private int toX;
                private int toY;
                /// <summary>
                /// pos is in pixels and tilePos in tiles. Both point at the exit's base tile: the
                /// first or last tile column of local cell x, and the row baseHeight tiles up from
                /// the bottom of local cell y.
                /// </summary>
                private Vector2 pos;
                private Vector2 tilePos;
                /// <summary>
                /// baseHeight counts tiles from the bottom of the cell up to the doorway floor.
                /// passageHeight is how many tiles tall the opening is. ConfigureTiles and
                /// SetFloorHeight both read these values.
                /// </summary>
                private int baseHeight;
                private int passageHeight;

                //opening closing
                private int wait;
                private bool onRight;
                private bool open;
                private bool aboveGround;
                private bool bouncing;
                private bool locked;
                private float bounce;
                private float lerpOpen;
                private int openY;
                
                /// <summary>
                /// The room that owns this exit. x and y are local cell indices inside it, not map
                /// coordinates.
                /// </summary>
                private Map.Room room;

                public AccessType Access { get { return access; } }
                public Vector2 Pos { get { return pos; } }
                public float LerpOpen { get { return lerpOpen; } }
                public int OpenY { get { return openY; } }
                public bool AboveGround { get { return aboveGround; } }
                /// <summary>
                /// Local cell of the exit inside its room, as (x, y).
                /// </summary>
                public Vector2 Coord { get { return new Vector2(x, y); } }
                /// <summary>
                /// An exit counts as closed when it is shut or less than half open, but never while
                /// aboveGround is set. For example, open with lerpOpen 0.3 gives true; the same
                /// state with aboveGround gives false.
                /// </summary>
                public bool Closed { get { return (!open || lerpOpen < 0.5f) && !aboveGround; } }

                public int BaseHeight { get { return baseHeight; } }
                public int PassageHeight { get { return passageHeight; } }
                public int X { get { return x; } }
                public int ToX { get { return toX; } }
                public int Y { get { return y; } }
                public int ToY { get { return toY; } }
                public bool OnRight { get { return onRight; } }
                public Map.Room Room { get { return room; } }
                public Map.Room ToRoom
                {
                    // Computes the same far-side cell as toX and toY: the room's grid position
                    // plus the local cell, plus one cell right for right exits or one cell left
                    // for left exits.
                    get { return GetRoomAtCoordinate(room.CoordVec + this.Coord + new Vector2(this.OnRight ? 1 : -1, 0)); }
                }

                // CONSTRUCTORS

                //copy an exit from another room for the room on the other side
                public Exit(int x, int y, bool onRight, Map.Room room, Exit fromExit)
                {
                    // Builds the matching doorway in the neighbouring room. It reuses the other
                    // exit's base and passage heights so both sides line up. Access is always
                    // Normal here, whatever the source exit had.
                    Init(x, y, onRight, room, fromExit.baseHeight, fromExit.passageHeight, AccessType.Normal);
                }

                //create new exit based on random stuff
                public Exit(int x, int y, bool onRight, Map.Room room, AccessType access)
                {
                    // Any exit made in the start room gets FirstSection access, replacing the
                    // access passed in.
                    if (room.startRoom)
                        access = AccessType.FirstSection;

                    // The base height is 4 plus RandomR(5). A base of 8 or more caps the passage
                    // at 3 tiles; lower bases get 3 plus RandomR(2).
                    int baseHeight = 4 + room.RandomR(5);
                    int passageHeight = (baseHeight >= 8) ? 3 : 3 + room.RandomR(2);

                    Init(x, y, onRight, room, baseHeight, passageHeight, access);
                }

                private void Init(int x, int y, bool onRight, Map.Room room, int baseHeight, int passageHeight, AccessType access)
                {
                    this.x = x;
                    this.y = y;
                    this.onRight = onRight;
                    this.room = room;
                    this.baseHeight = baseHeight;
                    this.passageHeight = passageHeight;
                    this.access = access;

                    // Only Key access starts locked; every other access leaves locked at its
                    // default of false.
                    if (access == AccessType.Key)
                        locked = true;

                    // Example: in a room at grid (10, 4), a right exit in local cell (1, 0) gives
                    // toX 12 and toY 4.
                    toX = room.CoordX + x + (onRight ? 1 : -1);
                    toY = room.CoordY + y;

                    sprites = new List<Sprite>();
                    // The column is the room's first tile column for left exits or the last column
                    // of cell x for right exits. With x = 1 on the right, that is TilesWide * 2 -
                    // 1. The row is baseHeight tiles above the bottom of cell y.
                    pos = room.Pos + new Vector2((x * Map.TilesWide + (onRight ? Map.TilesWide - 1 : 0)) * Tile.Size, (y * Map.TilesHigh + Map.TilesHigh - baseHeight) * Tile.Size);
                    tilePos = room.TilePos + new Vector2((x * Map.TilesWide + (onRight ? Map.TilesWide - 1 : 0)), (y * Map.TilesHigh + Map.TilesHigh - baseHeight));
                    
                    // Exits start fully open. Closing happens only through Close.
                    open = true;
                    lerpOpen = 1;

                    topSprite = new Sprite(new Rectangle(1296, 0, 16, 16), true, Graphics.Layer.SceneryAboveTiles);
                    // Right-edge pieces are placed 16 pixels inside PosXRight so the sprite's
                    // right side meets the room edge; left pieces start at posX. The origin is set
                    // to zero so SetPos places the top-left corner.
                    topSprite.SetPos(new Vector2((onRight ? room.PosXRight - 16 : room.posX), room.posY + ((y + 1) * Map.TilesHigh - baseHeight - passageHeight) * Tile.Size));
                    topSprite.SetOrigin(Vector2.Zero);

                    glassSprite = new Sprite(new Rectangle(1408, 0, 16, 16), true, Graphics.Layer.SceneryAboveTiles);
                    glassSprite.SetPos(new Vector2((onRight ? room.PosXRight - 16 : room.posX), room.posY + ((y + 1) * Map.TilesHigh - baseHeight - passageHeight) * Tile.Size));
                    glassSprite.SetOrigin(Vector2.Zero);

                    bottomSprite = new Sprite(new Rectangle(1296, 32, 16, 16), true, Graphics.Layer.SceneryAboveTiles);
                    bottomSprite.SetPos(new Vector2((onRight ? room.PosXRight - 16 : room.posX), room.posY + ((y + 1) * Map.TilesHigh - baseHeight + 1) * Tile.Size));
                    bottomSprite.SetOrigin(Vector2.Zero);

                    // Sound for this exit is anchored at the base tile's pixel position.
                    soundSource = new BlankObject(pos, room);
                    // The box starts 16 pixels left of pos.X and is 48 pixels wide. It starts
                    // passageHeight * 16 pixels above pos.Y and is passageHeight tiles plus 16
                    // pixels tall.
                    unlockBox = new Rectangle((int)pos.X - 16, (int)pos.Y + passageHeight * -16, 48, passageHeight * Tile.Size + 16);
                }

                // METHODS //

                public void Open(int wait)
                {
                    // Has no effect while already open, so a second call does not restart the
                    // wait.
                    if (!open)
                    {
                        this.wait = wait;
                        open = true;
                    }
                }

                public void Open(bool withWait)
                {
                    if (!open)
                    {
                        // With a wait, the delay comes from RandomR(30); without one, it is 1.
                        wait = withWait ? room.RandomR(30) : 1;
                        open = true;
                    }
                }

                public void Close()
                {
                    if (open)
                    {
                        // Only acts when open. Each close draws a fresh random wait from
                        // RandomR(30).
                        wait = room.RandomR(30);
                        open = false;
                    }
                }
            }

            /// <summary>
            /// Finds the exit on the given side of local cell (x, y), or returns null. The
            /// predicate is evaluated by Exists and then again by First.
            /// </summary>
            public Exit GetExit(int x, int y, bool onRight)
            {
                if (exits.Exists(e => e.OnRight == onRight && e.X == x && e.Y == y))
                    return exits.First(e => e.OnRight == onRight && e.X == x && e.Y == y);
                return null;
            }

            #endregion

            #region tiles

            /// <summary>
            /// Rebuilds tiles from a character grid. The tile area covers 16 rows above the room
            /// top to one row below the bottom, and one column past each side. The top 15 rows are
            /// made blank. From row tilePosY - 1 on, each tile consumes one character, so the
            /// string needs (TilePosYBottom - tilePosY + 2) * (TilePosXRight - tilePosX + 2)
            /// characters, or indexing throws.
            /// </summary>
            public void CarveFromString(string obstacleData)
            {
                tiles = new Dictionary<Coord, Map.Room.Tile>();
                
                int dataIndex = 0;
                for(int y = tilePosY - 16; y < TilePosYBottom + 1; y++)
                {
                    for (int x = tilePosX - 1; x < TilePosXRight + 1; x++)
                    {
                        if (y >= tilePosY - 1)
                        {
                            // Characters are read row by row, left to right. '1' makes a solid
                            // tile that must be a slope, 'F' makes one that must be square, and
                            // any other character leaves the tile open.
                            char c = obstacleData[dataIndex];

                            // Tile coordinates are relative to the room's top-left tile. The last
                            // argument marks tiles above the room's top row.
                            Map.Room.Tile tile = new Map.Room.Tile(x - tilePosX, y - tilePosY, this, y < tilePosY);
                            tiles.Add(new Coord(x, y), tile);

                            if(c == '1')
                            {
                                tile.MustBeSlope = true;
                                tile.SetPrimarySolid(Map.Room.Tile.CreationMethod.FromString);
                            }
                            else if(c == 'F')
                            {
                                tile.MustBeSquare = true;
                                tile.SetPrimarySolid(Map.Room.Tile.CreationMethod.FromString);
                            }

                            //SURFACE WATER TYPE
                            if (y - tilePosY > liquidHeight)
                                tile.SetWater(true);

                            dataIndex++;
                        }
                        else
                            tiles.Add(new Coord(x, y), new Map.Room.Tile(x - tilePosX, y - tilePosY, this, y < tilePosY));
                    }
                }
                // Neighbours are linked only after every tile has been added, so each neighbour
                // lookup sees the complete dictionary.
                foreach (Map.Room.Tile tile in tiles.Values)
                    tile.SetNeighbours();
            }

            /// <summary>
            /// Runs in a fixed order: fill tiles, let exits shape their tiles, carve, then do exit
            /// above-ground checks, backgrounds, pillars and edges. Each step works on the tiles
            /// left by the step before it.
            /// </summary>
            public void Carve(bool canGoUnderwater)
            {
                bool successfulCarve = false;

                FillWithTiles();

                foreach (Map.Room.Exit exit in exits)
                    exit.ConfigureTiles();

                // One Terraformer is reused across attempts. The loop has no cap;
                // generationAttempts only records how many tries it took before Carve returned
                // true.
                Terraformer terraformer = new Terraformer(this);
                while (!successfulCarve)
                {
                    successfulCarve = terraformer.Carve();
                    generationAttempts++;
                }

                foreach (Map.Room.Exit exit in exits)
                    exit.ConfigureAboveGround();

                // The first full ConfigureTiles runs before CarveBackground and DestroyPillars.
                // The second runs after FindEdgeTiles, so sprite numbers and flags are recomputed
                // once those steps have run.
                SetSidePrimaryBackground();
                ConfigureTiles(null);
                terraformer.CarveBackground();
                terraformer.DestroyPillars(true);

                FindEdgeTiles();
                ConfigureTiles(null);

                // Only rooms that may not go underwater get their water columns blocked.
                if (canGoUnderwater == false)
                    BlockUnderwater();

                // Each room counts once, from whichever thread carved it: the start room may be
                // carved again for its door, and a warp room for its pad.
                if (!carved)
                    Interlocked.Increment(ref roomsReady);
                carved = true;
            }

            /// <summary>
            /// For every tile that is both water and solid, each tile below it down the downTile
            /// chain becomes an invisible solid. For example, a solid water tile at row 10 fills
            /// rows 11, 12 and onward until downTile is null. A tile under several such tiles is
            /// simply set again.
            /// </summary>
            private void BlockUnderwater()
            {
                foreach (Tile tile in tiles.Values)
                {
                    if (tile.Water && tile.Solid)
                    {
                        Tile underTile = tile.downTile;
                        while (underTile != null)
                        {
                            underTile.SetInvisibleSolid();
                            underTile = underTile.downTile;
                        }
                    }
                }
            }

            /// <summary>
            /// Finds the bounding box of open tiles, skipping ExtraAboveTile ones, and stores its
            /// midpoint as centerPos. First throws if the room has no such tile.
            /// </summary>
            private void FindEdgeTiles()
            {
                Tile firstOpenTile = tiles.First(t => t.Value.Solid == false && t.Value.ExtraAboveTile == false).Value;
                edgeTileBottom = firstOpenTile;
                edgeTileTop = firstOpenTile;
                edgeTileLeft = firstOpenTile;
                edgeTileRight = firstOpenTile;

                foreach (Tile tile in tiles.Values.Where(t => t.Solid == false && t.ExtraAboveTile == false))
                {
                    if (tile.X < edgeTileLeft.X)
                        edgeTileLeft = tile;

                    if (tile.X > edgeTileRight.X)
                        edgeTileRight = tile;

                    if (tile.Y < edgeTileTop.Y)
                        edgeTileTop = tile;

                    if (tile.Y > edgeTileBottom.Y)
                        edgeTileBottom = tile;
                }

                // Example: left Pos.X 32 and right Pos.X 288 give 32 + 128 = 160. The Y axis is
                // handled the same way, and RoundVector rounds the result.
                centerPos = CMath.RoundVector(new Vector2(
                    edgeTileLeft.Pos.X + (edgeTileRight.Pos.X - edgeTileLeft.Pos.X) / 2,
                    edgeTileTop.Pos.Y + (edgeTileBottom.Pos.Y - edgeTileTop.Pos.Y) / 2
                    ));
            }

            #endregion

            #region creation

            public void Discover()
            {
                if (discovered == false)
                    discovered = true;
            }

            /// <summary>
            /// Reports whether any edge slot is still usable. It returns false at five exits;
            /// otherwise it checks each row on the left and right edges for a slot with no exit
            /// whose outside cell has no room nearby. Unlike AddExit, this never accepts a slot
            /// that faces an existing room.
            /// </summary>
            public bool CanAddExit()
            {
                if (exits.Count >= 5)
                    return false;
                for (int exitY = 0; exitY < height; exitY++)
                {
                    if (exits.Any(e => e.X == 0 && e.Y == exitY && e.OnRight == false) == false && IsCoordinateRoomNearby(coordX - 1, coordY + exitY) == false)
                        return true;
                    if (exits.Any(e => e.X == width - 1 && e.Y == exitY && e.OnRight == true) == false && IsCoordinateRoomNearby(coordX + width, coordY + exitY) == false)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Tries up to 20 random edge slots. The Random is rebuilt on each call from
            /// Map.randomSeed plus roomId, so repeated calls for the same room draw the same
            /// sequence of sides and rows.
            /// </summary>
            public Exit AddExit(List<Map.Room> toAvoid, Map.Room.Exit.AccessType access, bool justTesting)
            {
                ThreadLocal<Random> rand = new ThreadLocal<Random>(() => new Random(Map.randomSeed + roomId));
                for (int testTimes = 0; testTimes < 20; testTimes++)
                {
                    bool onRight = (rand.Value.Next(2) == 0);
                    int exitX = (onRight) ? width - 1 : 0;
                    int exitY = rand.Value.Next(height);

                    // Slots already holding an exit on that side and row are skipped and use up
                    // one of the 20 tries.
                    if (exits.Any(e => e.X == exitX && e.Y == exitY && e.OnRight == onRight) == false)
                    {
                        int neighbourX = coordX + exitX + (onRight ? 1 : -1);
                        int neighbourY = coordY + exitY;
                        // When the far cell belongs to a room, the link is refused if this room
                        // already leads there, if the room is in toAvoid, if it is the start room,
                        // or when ChanceInR(3) is true.
                        if (IsCoordinateRoom(neighbourX, neighbourY))
                        {
                            Map.Room room = GetRoomAtCoordinate(neighbourX, neighbourY);

                            bool roomAlreadyHasExitFromThismap = false;
                            foreach (Map.Room.Exit exit in exits)
                                if (GetRoomAtCoordinate(exit.ToX, exit.ToY) == room)
                                    roomAlreadyHasExitFromThismap = true;

                            if (roomAlreadyHasExitFromThismap == false && toAvoid.Contains(room) == false && room != Map.startRoom && ChanceInR(3) == false)
                            {
                                // Outside test mode, the neighbour gets a mirrored exit through
                                // the copy constructor on its opposite edge, with the row
                                // converted to its own local cell. This branch does not return:
                                // the loop keeps drawing picks, and only the empty-cell branch or
                                // the final null supplies the result.
                                Map.Room.Exit exit = new Exit(exitX, exitY, onRight, this, access);

                                if (justTesting == false)
                                {
                                    exits.Add(exit);
                                    room.AddExit((onRight == false) ? room.width - 1 : 0, neighbourY - room.coordY, !onRight, exit);
                                }
                            }
                        }
                        else if (IsCoordinateRoomNearby(neighbourX, neighbourY) == false)
                        {
                            Map.Room.Exit exit = new Exit(exitX, exitY, onRight, this, access);
                            if (justTesting == false)
                                exits.Add(exit);
                            return exit;
                        }

                    }
                }
                // Reached after 20 tries without an exit into an empty cell, even if linked exits
                // were added along the way.
                return null;
            }

            /// <summary>
            /// Adds a Normal-access exit with random heights. Unlike the other overloads, it does
            /// not create the doorway on the other side.
            /// </summary>
            public void AddExit(int x, int y, bool onRight)
            {
                exits.Add(new Exit(x, y, onRight, this, Exit.AccessType.Normal));
            }

            /// <summary>
            /// Adds the far side of a link made by another room. In a room more than one cell tall,
            /// the first exit sets accessFrom: row 0 means Top and row 1 means Bottom, and any
            /// other row leaves it unchanged.
            /// </summary>
            public Exit AddExit(int x, int y, bool onRight, Exit fromExit)
            {
                Exit exit = new Exit(x, y, onRight, this, fromExit);
                exits.Add(exit);
                if (height > 1 && exits.Count == 1)
                {
                    if (exit.Y == 0)
                        accessFrom = AccessFrom.Top;
                    if (exit.Y == 1)
                        accessFrom = AccessFrom.Bottom;
                }
                return exit;
            }

            public void SetCeilingHeight(int force)
            {
                ceilingHeight = force;
            }

            public void SetFloorHeight(int force)
            {
                floorHeight = force;
            }

            /// <summary>
            /// The floor starts at 3 plus RandomR(4). Each exit on the bottom cell row caps it
            /// below that exit's base. Example: floor 5 with an exit base of 4 gives a cap of 3, so
            /// the floor becomes 3 minus RandomR(3). A later exit whose cap is 1 can push it to 0
            /// or below, which the final clamp raises to 1.
            /// </summary>
            private void SetFloorHeight()
            {
                floorHeight = 3 + RandomR(4);

                foreach (Exit exit in exits.Where(e => e.Y == height - 1))
                {
                    int exitHeight = exit.BaseHeight - 1;
                    if (floorHeight > exitHeight)
                        floorHeight = exitHeight - RandomR(3);
                }
                if (floorHeight < 1)
                    floorHeight = 1;
            }

            /// <summary>
            /// Makes the ceiling sticky: after this call, SetHasCeiling can no longer turn it off.
            /// </summary>
            public void ForceHasCeiling()
            {
                forceHasCeiling = true;
                hasCeiling = true;

                if (backdrop != null)
                    backdrop.SetSpriteRectY(0);
            }

            /// <summary>
            /// hasCeiling ends up true when it is forced or requested, and false otherwise.
            /// </summary>
            public void SetHasCeiling(bool hasCeiling)
            {
                if (forceHasCeiling || hasCeiling)
                {
                    this.hasCeiling = true;
                    if (backdrop != null)
                        backdrop.SetSpriteRectY(0);
                }
                else
                {
                    this.hasCeiling = false;
                    if (backdrop != null)
                        backdrop.SetSpriteRectY(0);
                }
            }

            /// <summary>
            /// Compares grid rectangles with every other room. XNA's Rectangle.Intersects needs
            /// real overlap, so rooms that only share an edge do not count.
            /// </summary>
            public bool Intersects()
            {
                Rectangle thisRect = new Rectangle(coordX, coordY, width, height);
                foreach (Map.Room room in rooms)
                {
                    Rectangle roomRect = new Rectangle(room.coordX, room.coordY, room.width, room.height);
                    if (room != this)
                        if (thisRect.Intersects(roomRect))
                            return true;
                }
                return false;
            }

            #endregion

            #region stuff

            /// <summary>
            /// Converts pixels to tiles by truncating integer division by 16. Casting before
            /// dividing rounds toward zero, so -5 maps to tile 0, not -1.
            /// </summary>
            public Map.Room.Tile GetTileFromPos(Vector2 pos)
            {
                return GetTile(new Coord((int)pos.X / 16, (int)pos.Y / 16));
            }

            public Map.Room.Tile GetTile(Vector2 v)
            {
                return GetTile(new Coord(v));
            }

            public Map.Room.Tile GetTile(float x, float y)
            {
                return GetTile(new Coord(x, y));
            }

            public Map.Room.Tile GetTile(int x, int y)
            {
                return GetTile(new Coord(x, y));
            }

            /// <summary>
            /// Returns null for any Coord not in the dictionary, which means anything outside the
            /// built tile area.
            /// </summary>
            public Map.Room.Tile GetTile(Coord pos)
            {
                if (tiles.ContainsKey(pos))
                    return tiles[pos];
                return null;
            }

            /// <summary>
            /// True only when both tiles exist, the tile at pos is not solid, and the tile 16
            /// pixels lower is not SpaceOrSlope.
            /// </summary>
            public bool CanStandOnTileFromPos(Vector2 pos)
            {
                Tile aboveTile = GetTileFromPos(pos);
                Tile curTile = GetTileFromPos(pos + new Vector2(0, 16f));

                return (aboveTile != null && curTile != null && aboveTile.Solid == false && curTile.SpaceOrSlope == false);
            }

            /// <summary>
            /// Missing tiles count as solid, so queries past the built area behave like walls.
            /// </summary>
            public bool IsTileSolidOrNull(Coord coord)
            {
                Tile tile = GetTile(coord);
                if (tile == null)
                    return true;
                return tile.Solid;
            }

            /// <summary>
            /// Places a warp pad on a tile found by FindAGoodTilePos and marks the room with the
            /// Warp event. When no tile is found it returns false and changes nothing.
            /// </summary>
            public bool AddWarpPad()
            {
                Map.Room.Tile tile = FindAGoodTilePos(FromHor.Random, FromVert.Random, WidthTest.Four, true, 3);
                if (tile == null)
                    return false;

                Vector2 pos = tile.TilePos;

                int minDistance = 1000;
                if (modifyingWarpPads == false)
                    foreach (WarpPad warpPad in warpPads)
                        minDistance = (int)Math.Min(minDistance, Vector2.Distance(pos, warpPad.TilePos));

                warpPad = new WarpPad(this, pos);
                roomEvent = Events.Warp;
                warpPads.Add(warpPad);
                return true;
            }

            /// <summary>
            /// Queues up to four parallax layers. backdrop4 is always used, while backdrop,
            /// backdrop2 and backdrop3 are optional. The local floorHeight is the pixel gap between
            /// the room bottom and lowestPrimaryBackgroundY divided by 8, and it lifts the three
            /// front layers.
            /// </summary>
            public void DrawBackdrop()
            {
                int floorHeight = (PosYBottom - lowestPrimaryBackgroundY) / 8;
                // Rooms with a ceiling switch every backdrop's source rectangle X to Tile.Size / 2
                // * 63.
                if(hasCeiling)
                {
                    if(backdrop != null)
                    {
                        backdrop.SetSpriteRectX(Tile.Size / 2 * 63);
                        backdrop2.SetSpriteRectX(Tile.Size / 2 * 63);
                        backdrop3.SetSpriteRectX(Tile.Size / 2 * 63);
                    }
                    backdrop4.SetSpriteRectX(Tile.Size / 2 * 63);
                }
                
                // The first layer takes half the camera shake and the second a quarter; the last
                // two take none.
                Vector2 bgPos = Camera.DisplayPos - Camera.ShakePos / 2;      //floor
                Vector2 bgPos2 = Camera.DisplayPos - Camera.ShakePos / 4;     //floor2
                Vector2 bgPos3 = Camera.DisplayPos;    //floor3
                Vector2 bgPos4 = Camera.DisplayPos;    //background

                // BACKGROUND //
                //back Background
                bgPos.X += (PosX - Camera.DisplayPos.X) / 6;
                bgPos.Y += (PosY - Camera.DisplayPos.Y) / 10 + Tile.Size - floorHeight;
                //middle Background
                bgPos2.X += (PosX - Camera.DisplayPos.X) / 12;
                bgPos2.Y += (PosY - Camera.DisplayPos.Y) / 16 + Tile.Size - floorHeight;
                //front Background
                bgPos3.X += (PosX - Camera.DisplayPos.X) / 20;
                bgPos3.Y += (PosY - Camera.DisplayPos.Y) / 26 + Tile.Size - floorHeight;

                if (backdrop != null)
                {
                    bgPos = ForceBackdropInRoom(bgPos, backdrop);
                    bgPos2 = ForceBackdropInRoom(bgPos2, backdrop2);
                    bgPos3 = ForceBackdropInRoom(bgPos3, backdrop3);
                }
                bgPos4 = ForceBackdropInRoom(bgPos4, backdrop4);

                // DRAW BACKGROUND //
                backdrop4.SetPos(bgPos4); backdrop4.AddToQueue();
                foreach (BackdropSprite bs in backdropSprites)
                    bs.Draw(4, bgPos4);

                if (backdrop3 != null) { backdrop3.SetPos(bgPos3); backdrop3.AddToQueue(); }
                foreach (BackdropSprite bs in backdropSprites)
                    bs.Draw(3, bgPos4);

                if (backdrop2 != null) { backdrop2.SetPos(bgPos2); backdrop2.AddToQueue(); }
                foreach (BackdropSprite bs in backdropSprites)
                    bs.Draw(2, bgPos4);

                if (backdrop != null) { backdrop.SetPos(bgPos); backdrop.AddToQueue(); }
                foreach (BackdropSprite bs in backdropSprites)
                    bs.Draw(1, bgPos4);
            }

            /// <summary>
            /// Clamps only X. The left edge stays at or right of posX, and the right bound lines
            /// the backdrop's right side up with the room's right side. Example: two cells of 320
            /// pixels and a 480-pixel backdrop give a bound of posX + 160. A backdrop wider than
            /// the room ends at the right bound, because that check runs last.
            /// </summary>
            private Vector2 ForceBackdropInRoom(Vector2 pos, Sprite backdrop)
            {
                int roomWidth = (width - 1) * TilesWide * Tile.Size;
                if (pos.X < posX)
                    pos.X = posX;
                if (pos.X > posX + roomWidth - (backdrop.Width - Tile.Size * TilesWide))
                    pos.X = posX + roomWidth - (backdrop.Width - Tile.Size * TilesWide);
                return pos;
            }

            /// <summary>
            /// For the theme name checked first, nothing is drawn. Otherwise scenery and particles
            /// always draw, while objects, exits, pickups, tiles, the warp pad, the black blocker
            /// and the boss need currentOrLastRoom.
            /// </summary>
            public void Draw(bool currentOrLastRoom)
            {
                if (section.Theme.Name == Map.Theme.ThemeName.Kickstarter)
                    return;

                if (currentOrLastRoom)
                {
                    foreach (WorldObject worldObject in worldObjects)
                        worldObject.Draw();
                    foreach (Exit exit in exits)
                        exit.Draw();
                    foreach (PickUp pickUp in pickUps)
                        pickUp.Draw();
                }

                foreach (Scenery scenery in scenery)
                    scenery.Draw();
                foreach (Particle particle in particles)
                    particle.Draw();

                if (currentOrLastRoom)
                {
                    // With a ceiling, tiles above the room's top row are skipped.
                    foreach (KeyValuePair<Coord, Map.Room.Tile> tile in tiles)
                        if (hasCeiling == false || tile.Key.Y - tilePosY >= 0)
                            tile.Value.Draw();

                    if (warpPad != null)
                        warpPad.Draw();
                }

                //when the camera has gone into the next room below, or above a room with a roof, draw black over the neighbouring area to cover graphical errors
                if (currentOrLastRoom)
                {
                    // Only one blocker is queued per frame. The band below the room wins over the
                    // band above a ceilinged room, and each band is as wide as the room and one
                    // cell tall.
                    if (Camera.DisplayPos.Y >= (TilePosYBottom - Map.TilesHigh) * Tile.Size)
                    {
                        blackBlocker.SetPos(new Vector2(posX, TilePosYBottom * Tile.Size));
                        blackBlocker.SetScale(new Vector2(Map.TilesWide * width * Tile.Size, Map.TilesHigh * Tile.Size));
                        blackBlocker.AddToQueue();
                    }
                    else if (hasCeiling && Camera.DisplayPos.Y < PosY) //top of camera is above the room's top
                    {
                        blackBlocker.SetPos(new Vector2(posX, tilePosY * Tile.Size - Map.TilesHigh * Tile.Size));
                        blackBlocker.SetScale(new Vector2(Map.TilesWide * width * Tile.Size, Map.TilesHigh * Tile.Size));
                        blackBlocker.AddToQueue();
                    }
                }

                if (currentOrLastRoom && roomEvent == Events.Boss && boss != null)
                    boss.Draw();
            }

            /// <summary>
            /// Assigns sprite numbers and collision flags. Pass 0 handles solid tiles with Primary
            /// sprites, and pass 1 handles PrimaryBackground tiles. The scan covers one extra
            /// column and 16 rows above the room, and every such Coord must already exist or the
            /// indexer throws. Passing specifics limits the work to those tiles and skips the
            /// resets, door pieces and position types.
            /// </summary>
            public void ConfigureTiles(List<Map.Room.Tile> specifics = null)
            {
                if (specifics == null)
                {
                    // The sentinel top value lets the first open tile replace it. With specifics,
                    // the old bounds are kept and can only widen.
                    posYBottomSpace = 0;
                    posYTopSpace = 1000000000;
                }

                for (int pass = 0; pass < 2; pass++)
                {
                    Map.Room.Tile.SpriteType spriteType;
                    if (pass == 0)
                        spriteType = Map.Room.Tile.SpriteType.Primary;
                    else
                        spriteType = Map.Room.Tile.SpriteType.PrimaryBackground;

                    for (int x = 0; x < (width * TilesWide) + 1; x++)
                    {
                        for (int y = -16; y < height * TilesHigh; y++)
                        {
                            Map.Room.Tile tile = tiles[new Coord(x + tilePosX, y + tilePosY)];

                            if (specifics == null || specifics.Contains(tile) || specifics == null)
                            {
                                if ((pass == 0 && tile.Solid) || (pass == 1 && tile.PrimaryBackground))
                                {
                                    //assign spritenum
                                    if (spriteType == Map.Room.Tile.SpriteType.Primary)
                                    {
                                        // Slope and corner are reset at the start of the Primary
                                        // pass, so each run decides them from scratch.
                                        tile.SetSlope(Map.Room.Tile.SlopeType.None);
                                        tile.SetCorner(Map.Room.Tile.CornerType.None);
                                    }
                                    Map.Room.SurroundingTiles st = new Map.Room.SurroundingTiles(tile, spriteType);

                                    int spriteNum = 0;
                                    // The first matching neighbour pattern wins. Most families
                                    // pick one of four variants, for example 1 + RandomR(4) when
                                    // only the tile above is clear. Pillar and strip shapes get
                                    // fixed numbers, and a tile matching nothing keeps 0.
                                    if ((spriteType == Map.Room.Tile.SpriteType.Primary && tile.PrimarySolid) || (spriteType == Map.Room.Tile.SpriteType.PrimaryBackground && tile.PrimaryBackground))
                                    {
                                        if (st.AboveOnlyClear)
                                            spriteNum = 1 + RandomR(4);
                                        else if (st.BelowOnlyClear)
                                            spriteNum = 37 + RandomR(4);
                                        else if (st.LeftOnlyClear)
                                            spriteNum = 5 + RandomR(4);
                                        else if (st.RightOnlyClear)
                                            spriteNum = 9 + RandomR(4);
                                        else if (st.TopOfPillar)
                                            spriteNum = 65;
                                        else if (st.BottomOfPillar)
                                            spriteNum = 66;
                                        else if (st.LeftOfPillar)
                                            spriteNum = 67;
                                        else if (st.RightOfPillar)
                                            spriteNum = 68;
                                        else if (st.AboveBelowLeftClear)
                                            spriteNum = 71;
                                        else if (st.AboveBelowRightClear)
                                            spriteNum = 72;
                                        else if (st.LeftRightAboveClear)
                                            spriteNum = 74;
                                        else if (st.LeftRightBelowClear)
                                            spriteNum = 73;
                                        else if (st.LeftRightClear)
                                            spriteNum = 70;
                                        else if (st.AboveBelowClear)
                                            spriteNum = 69;
                                        else if (st.Above == false && st.Left == false)
                                        {
                                            // Top-left shapes: a surface water tile (water with no
                                            // water above) gets a square corner, st.BelowLeft
                                            // gives a TopLeft slope, and anything else gets a
                                            // corner. Only the Primary pass decides this; the
                                            // background pass reads whatever slope is already set.
                                            if (spriteType == Map.Room.Tile.SpriteType.Primary)
                                            {
                                                if (tile.Water && tile.upTile.Water == false)
                                                {
                                                    tile.SetSlope(Map.Room.Tile.SlopeType.None);
                                                    tile.SetCorner(Map.Room.Tile.CornerType.TopLeft);
                                                }
                                                else if (st.BelowLeft == true)
                                                {
                                                    tile.SetSlope(Map.Room.Tile.SlopeType.TopLeft);
                                                    tile.SetCorner(Map.Room.Tile.CornerType.None);
                                                }
                                                else
                                                {
                                                    tile.SetSlope(Map.Room.Tile.SlopeType.None);
                                                    tile.SetCorner(Map.Room.Tile.CornerType.TopLeft);
                                                }
                                            }

                                            if (tile.Slope == Map.Room.Tile.SlopeType.TopLeft)
                                                spriteNum = 21 + RandomR(4);
                                            else
                                                spriteNum = 13 + RandomR(4);
                                        }
                                        else if (st.Above == false && st.Right == false)
                                        {
                                            if (spriteType == Map.Room.Tile.SpriteType.Primary)
                                            {
                                                if (tile.Water && tile.upTile.Water == false)
                                                {
                                                    tile.SetSlope(Map.Room.Tile.SlopeType.None);
                                                    tile.SetCorner(Map.Room.Tile.CornerType.TopRight);
                                                }
                                                else if (st.BelowRight == true)
                                                {
                                                    tile.SetSlope(Map.Room.Tile.SlopeType.TopRight);
                                                    tile.SetCorner(Map.Room.Tile.CornerType.None);
                                                }
                                                else
                                                {
                                                    tile.SetSlope(Map.Room.Tile.SlopeType.None);
                                                    tile.SetCorner(Map.Room.Tile.CornerType.TopRight);
                                                }
                                            }

                                            if (tile.Slope == Map.Room.Tile.SlopeType.TopRight)
                                                spriteNum = 25 + RandomR(4);
                                            else
                                                spriteNum = 17 + RandomR(4);
                                        }
                                        else if (st.Below == false && st.Left == false)
                                        {
                                            // Bottom corners become slopes only in the Primary
                                            // pass when st.AboveLeft is true. Otherwise SetCorner
                                            // runs, in either pass.
                                            if (spriteType == Map.Room.Tile.SpriteType.Primary && st.AboveLeft == true)
                                                tile.SetSlope(Map.Room.Tile.SlopeType.BottomLeft);
                                            else
                                                tile.SetCorner(Map.Room.Tile.CornerType.BottomLeft);

                                            if (tile.Slope == Map.Room.Tile.SlopeType.BottomLeft)
                                                spriteNum = 49 + RandomR(4);
                                            else
                                                spriteNum = 41 + RandomR(4);
                                        }
                                        else if (st.Below == false && st.Right == false)
                                        {
                                            if (spriteType == Map.Room.Tile.SpriteType.Primary && st.AboveRight == true)
                                                tile.SetSlope(Map.Room.Tile.SlopeType.BottomRight);
                                            else
                                                tile.SetCorner(Map.Room.Tile.CornerType.BottomRight);

                                            if (tile.Slope == Map.Room.Tile.SlopeType.BottomRight)
                                                spriteNum = 53 + RandomR(4);
                                            else
                                                spriteNum = 45 + RandomR(4);
                                        }
                                        else if (st.AboveLeft == false)
                                            spriteNum = 29 + RandomR(4);
                                        else if (st.AboveRight == false)
                                            spriteNum = 33 + RandomR(4);
                                        else if (st.BelowLeft == false)
                                            spriteNum = 57 + RandomR(4);
                                        else if (st.BelowRight == false)
                                            spriteNum = 61 + RandomR(4);
                                    }
                                    tile.SetType(spriteNum, spriteType);

                                    if (spriteType == Map.Room.Tile.SpriteType.Primary)
                                    {
                                        // Platform means solid, no slope and open above;
                                        // PlatformOrSlope drops the slope rule. The Primary
                                        // variants test PrimarySolid instead of Solid. A tile with
                                        // no upTile gets none of these.
                                        tile.SetPlatform(tile.Solid && tile.Slope == Map.Room.Tile.SlopeType.None && tile.upTile != null && tile.upTile.Solid == false);
                                        tile.SetPlatformOrSlope(tile.Solid && tile.upTile != null && tile.upTile.Solid == false);

                                        tile.SetPrimaryPlatform(tile.PrimarySolid && tile.Slope == Map.Room.Tile.SlopeType.None && tile.upTile != null && tile.upTile.Solid == false);
                                        tile.SetPrimaryPlatformOrSlope(tile.PrimarySolid && tile.upTile != null && tile.upTile.Solid == false);

                                        // A wide platform must be flat, have solid left and right
                                        // neighbours and open space above, and have TRClear and
                                        // TLClear set.
                                        tile.SetWidePlatform(tile.Solid && tile.Slope == Map.Room.Tile.SlopeType.None && st.Left && st.Right && st.TRClear && st.TLClear && st.Above == false);

                                        // Ceiling means solid and flat with open space below.
                                        // RightWall needs the left side open and LeftWall the
                                        // right side, and both need SolidButNotSlope.
                                        tile.SetCeiling(tile.Solid && st.Below == false && tile.Slope == Map.Room.Tile.SlopeType.None);
                                        tile.SetRightWall(tile.SolidButNotSlope && st.Left == false);
                                        tile.SetLeftWall(tile.SolidButNotSlope && st.Right == false);
                                    }
                                }
                                else if (spriteType == Map.Room.Tile.SpriteType.Primary)
                                {
                                    // Open tiles in pass 0 clear Platform, PrimaryPlatform,
                                    // WidePlatform and Ceiling.
                                    tile.SetPlatform(false);
                                    tile.SetPrimaryPlatform(false);
                                    tile.SetWidePlatform(false);
                                    tile.SetCeiling(false);
                                }

                                if (pass == 0)
                                {
                                    // Open tiles widen the vertical range kept in posYTopSpace and
                                    // posYBottomSpace, in pixels.
                                    if (tile.Solid == false)
                                    {
                                        if (tile.Pos.Y > posYBottomSpace)
                                            posYBottomSpace = (int)tile.Pos.Y;
                                        if (tile.Pos.Y < posYTopSpace)
                                            posYTopSpace = (int)tile.Pos.Y;
                                    }
                                    
                                    //set platform height
                                    if(tile.PlatformOrSlope == false)
                                    {
                                        tile.SetPassageHeight(0);
                                    }
                                    else
                                    {
                                        // Counts open tiles straight up until a solid tile or the
                                        // top of the dictionary. Example: a platform with three
                                        // open tiles above and then rock gets 3.
                                        Tile currentTile = tile.upTile;
                                        byte height = 0;
                                        while (currentTile != null && currentTile.Solid == false)
                                        {
                                            height++;
                                            currentTile = currentTile.upTile;
                                        }
                                        tile.SetPassageHeight(height);
                                    }
                                }
                            }
                        }
                    }
                }

                if (specifics == null)
                {
                    foreach (Exit exit in exits)
                    {
                        // Marks PassageHeight tiles upward from the exit's base row in the edge
                        // column. Right exits use TilePosXRight - 1. Example: base row 100 with
                        // passage 3 marks rows 100, 99 and 98.
                        int baseY = TilePosY + (exit.Y + 1) * Map.TilesHigh - exit.BaseHeight;
                        int doorX = exit.OnRight ? TilePosXRight - 1 : TilePosX;
                        for (int y = baseY; y > baseY - exit.PassageHeight; y--)
                            tiles[new Coord(doorX, y)].SetDoorPiece(true);
                    }

                    SetPositionTypeTiles();
                }
                
            }

            /// <summary>
            /// Stores the largest pixel Y among tiles that are neither PrimaryBackground nor
            /// SolidButNotSlope. DrawBackdrop turns the gap below it into a backdrop lift: a bottom
            /// at 640 and a value of 560 raise the front layers by 10 pixels. It starts at 0, so
            /// only positive Y values can replace it.
            /// </summary>
            public void ConfigureLimits()
            {
                lowestPrimaryBackgroundY = 0;
                foreach (Tile tile in tiles.Values)
                {
                    if(tile.Pos.Y > lowestPrimaryBackgroundY && tile.PrimaryBackground == false && tile.SolidButNotSlope == false)
                    {
                        lowestPrimaryBackgroundY = (int)tile.Pos.Y;
                    }
                }
            }

            public void SaveMap(Validate validate, bool asPlatformSets = false)
            {
                // A text dump of a room that failed validation, headed by the reason; each failure
                // overwrites the last one in the temp folder.
                System.Text.StringBuilder map = new System.Text.StringBuilder(validate.LastFail + Environment.NewLine);
                // Dumps only the room's own tiles, without the margin. AppendLine in the loop
                // header ends each row.
                for (int y = TilePosY; y < TilePosYBottom; y++, map.AppendLine())
                    for (int x = TilePosX; x < TilePosXRight; x++)
                    {
                        Tile t = tiles[new Coord(x, y)];
                        // In platform-set mode, tiles in a set print the last digit of the set Id,
                        // so Id 23 prints 3. Otherwise solid or errored tiles use GetSaveMapChar,
                        // water prints a tilde and other tiles print a space.
                        map.Append(asPlatformSets && t.PlatformSet != null ? (char)('0' + t.PlatformSet.Id % 10) : t.Solid || t.Error != Tile.ErrorType.None ? t.GetSaveMapChar() : t.Water ? '~' : ' ');
                    }
                // The lock on the Room type keeps threads in this process from writing the same
                // temp file at once.
                lock (typeof(Room))
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EagleIsland-failed-room.txt"), map.ToString());
            }
            
            #endregion

        }
    }
}

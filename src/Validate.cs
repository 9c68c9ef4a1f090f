/*
 * Checks whether a generated room is playable, working on the tiles of a Map.Room.
 * ValidateRoom_Round1 flood-fills from the first exit twice: once to mark open space, and once to
 * confirm every exit can be reached. It then fails the room if the reachable space does not come
 * near enough to its top, bottom and sides, or if the room has too little open space.
 * ValidateRoom_Round2 groups walkable surface tiles into PlatformSets and checks how far a jump
 * off each edge reaches. Where a jump would fall short, it asks the Terraformer to add a floater
 * and returns Retry. Both rounds share the queues and sets held on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public class Validate
    {
        /// <summary>
        /// Terraformer used to add floaters; it is also passed to each PlatformSet so bridge checks
        /// can use it.
        /// </summary>
        private Terraformer tf;

        public string LastFail
        {
            get
            {
                return lastFail;
            }
        }
        
        /// <summary>
        /// Set only by ValidateRoom_Round1: a short reason on failure, "OK" on a pass;
        /// ValidateRoom_Round2 leaves it unchanged.
        /// </summary>
        private string lastFail;

        private Map.Room room;

        /// <summary>
        /// Work queue for the clear fill; the head is expanded and removed while its new neighbours
        /// go on the tail, so tiles are visited breadth-first.
        /// </summary>
        private LinkedList<Map.Room.Tile> tilesToTryClear = new LinkedList<Map.Room.Tile>();
        /// <summary>
        /// Work queue for the traversal fill, used the same way as the clear queue.
        /// </summary>
        private LinkedList<Map.Room.Tile> tilesToTryTraversal = new LinkedList<Map.Room.Tile>();
        /// <summary>
        /// Every tile the clear fill reached; Round1 uses it for the height and width reach checks.
        /// </summary>
        private HashSet<Map.Room.Tile> validTiles = new HashSet<Map.Room.Tile>();
        /// <summary>
        /// Visited marker shared by both fills, so each tile is offered to a queue at most once per
        /// fill; tiles that fail IsClear are marked too and are not retried.
        /// </summary>
        private HashSet<Map.Room.Tile> usedTiles = new HashSet<Map.Room.Tile>();
        /// <summary>
        /// Tile position at which each exit passage starts; the traversal fill removes each one it
        /// reaches, so any left over means an exit cannot be reached.
        /// </summary>
        private HashSet<Vector2> exits = new HashSet<Vector2>();

        public Validate(Terraformer tf)
        {
            this.tf = tf;
        }

        /// <summary>
        /// Resets all shared state, runs the clear fill (always allowed through water) and then the
        /// traversal fill (through water only when canGoUnderwater), and then applies the pass
        /// rules in order; the first rule that fails sets LastFail and returns Fail.
        /// </summary>
        public ValidateResult ValidateRoom_Round1(Map.Room room, bool canGoUnderwater)
        {
            this.room = room;

            tilesToTryClear.Clear();
            tilesToTryTraversal.Clear();
            validTiles.Clear();
            usedTiles.Clear();
            exits.Clear();

            // Clears marks left by any earlier validation, so only tiles reached in this call end
            // up flagged.
            foreach (Map.Room.Tile tile in room.Tiles.Values)
            {
                tile.AccessibleSpaceClear = false;
                tile.AccessibleSpaceTraversal = false;
            }

            foreach (Map.Room.Exit exit in room.Exits)
            {
                // Start of the exit's room cell row below it, scaled to tiles, which gives the
                // cell's bottom edge; for example, with BaseHeight 3 and PassageHeight 4, Y ends
                // at that bottom edge minus 7 plus 1, which is 6 tiles up. Right-side exits are
                // moved to two columns before the cell's right edge.
                Vector2 exitVector = new Vector2(exit.X, exit.Y + 1) * new Vector2(Map.TilesWide, Map.TilesHigh);

                if (exit.OnRight)
                {
                    exitVector.X += Map.TilesWide - 2;
                }

                exitVector.Y -= exit.BaseHeight + exit.PassageHeight;
                exitVector.Y++;
                exits.Add(exitVector + room.TilePos);
            }

            // Seeds the fill from the first exit; First() throws if the room has no exits, and if
            // that tile is not clear, the queue stays empty and nothing is reached.
            AddTileToTry(room.GetTile(exits.First()), tilesToTryClear, true);

            while (tilesToTryClear.Count > 0)
            {
                AddAdjacentTiles(tilesToTryClear.First(), tilesToTryClear, true);
                ValidateTile(tilesToTryClear.First(), tilesToTryClear, true, false);
            }

            // Adds the same positions again; the clear fill never removes from exits, and the set
            // ignores duplicates, so the set is unchanged here.
            foreach (Map.Room.Exit exit in room.Exits)
            {
                Vector2 exitVector = new Vector2(exit.X, exit.Y + 1) * new Vector2(Map.TilesWide, Map.TilesHigh);

                if (exit.OnRight)
                {
                    exitVector.X += Map.TilesWide - 2;
                }

                exitVector.Y -= exit.BaseHeight + exit.PassageHeight;
                exitVector.Y++;
                exits.Add(exitVector + room.TilePos);
            }

            // Only the visited set is reset; validTiles keeps the clear fill's result for the
            // checks below.
            usedTiles.Clear();
            

            AddTileToTry(room.GetTile(exits.First()), tilesToTryTraversal, canGoUnderwater);

            while (tilesToTryTraversal.Count > 0)
            {
                AddAdjacentTiles(tilesToTryTraversal.First(), tilesToTryTraversal, canGoUnderwater);
                ValidateTile(tilesToTryTraversal.First(), tilesToTryTraversal, canGoUnderwater, true);
            }

            // Any exit position not reached by the traversal fill fails the room.
            if (exits.Count > 0)
            {
                lastFail = "Exits";
                return ValidateResult.Fail;
            }

            if (room.Height > 1)
            {
                // Y grows downward, so Last() is the lowest reachable open tile; validTiles cannot
                // be empty here, because the traversal fill reached every exit and the clear fill
                // is at least as permissive.
                int lowestTile = (int)validTiles.Where(t => !t.Solid).OrderBy(t => t.TilePos.Y).Last().TilePos.Y;

                // Rooms 2 or 3 cells tall must have open space within 10 rows of the bottom;
                // taller rooms skip this check.
                if (room.Height == 2 && lowestTile < room.TilePosYBottom - 10 ||
                    room.Height == 3 && lowestTile < room.TilePosYBottom - 10)
                {
                    lastFail = "Not low enough (" + (room.TilePosYBottom - lowestTile) + ")";
                    return ValidateResult.Fail;
                }

                // The highest reachable tile must lie within 10 rows of the room's top.
                if ((int)validTiles.OrderBy(t => t.TilePos.Y).First().TilePos.Y > room.TilePosY + 10)
                {
                    lastFail = "Not high enough";
                    return ValidateResult.Fail;
                }
                
            }

            if (room.Width > 1)
            {
                // For rooms wider than one cell, reachable open space must come within 16 columns
                // of both the left and right walls.
                int minValidTileX = (int)validTiles.Where(t => !t.Solid).OrderBy(t => t.TilePos.X).First().TilePos.X;
                int maxValidTileX = (int)validTiles.Where(t => !t.Solid).OrderBy(t => t.TilePos.X).Last().TilePos.X;
                if (minValidTileX > room.TilePosX + 16 ||
                    maxValidTileX < room.TilePosXRight - 16)
                {
                    lastFail = "Not sideways enough";
                    return ValidateResult.Fail;
                }
            }

            if (room.RoomEvent == Map.Room.Events.Boss)
            {
                // Counts every non-solid tile in the room, reached or not: boss rooms need 240,
                // others need 120.
                if (room.Tiles.Values.Where(t => !t.Solid).Count() < 240)
                {
                    lastFail = "Small";
                    return ValidateResult.Fail;
                }
            }
            else if (room.Tiles.Values.Where(t => !t.Solid).Count() < 120)
            {
                lastFail = "Small";
                return ValidateResult.Fail;
            }

            lastFail = "OK";
            return ValidateResult.Pass;
        }

        /// <summary>
        /// Returns Pass, or Retry after placing exactly one floater at the first platform edge that
        /// needs one; PlatformSets are rebuilt on each call.
        /// </summary>
        public ValidateResult ValidateRoom_Round2(Map.Room room)
        {
            // Candidate surface tiles: solid with open space above, leaving out the room's top
            // row.
            List<Map.Room.Tile> positionsOfTilesNotConnectedTest = room.Tiles.Values.Where(t => t.TilePos.Y > room.TilePosY && t.Solid && !t.upTile.Solid).ToList();
            HashSet<PlatformSet> platformSets = new HashSet<PlatformSet>();

            // Each new set contains at least its start tile, which is then removed from the list,
            // so the loop always ends; ids run 0, 1, 2, … in creation order.
            while (positionsOfTilesNotConnectedTest.Count > 0)
            {
                PlatformSet ps = new PlatformSet(room, positionsOfTilesNotConnectedTest.First(), tf, platformSets.Count);

                foreach (Map.Room.Tile t in ps.Tiles)
                {
                    positionsOfTilesNotConnectedTest.Remove(t);
                }

                platformSets.Add(ps);
            }

            foreach (PlatformSet platformSet in platformSets)
            {
                platformSet.CheckJumps();

                // A left edge that needs a floater is let through only when the right edge is Good
                // and both edges drop onto the same PlatformSet.
                if (platformSet.LeftEdgeResult.JumpResult != PlatformSet.JumpResult.Good ||
                    platformSet.RightEdgeResult.JumpResult != PlatformSet.JumpResult.Good)
                {
                    if (platformSet.LeftEdgeResult.JumpResult == PlatformSet.JumpResult.RequireFloater)
                    {
                        if (platformSet.RightEdgeResult.JumpResult == PlatformSet.JumpResult.Good &&
                            platformSet.LeftEdgeResult.PlatformSetDropDown == platformSet.RightEdgeResult.PlatformSetDropDown)
                        { }
                        else
                        {
                           AddFloater(platformSet.LeftEdgeResult.Tile.TilePos, false);
                           return ValidateResult.Retry;
                        }
                    }
                }

                // Same rule for the right edge. Edges outside the room interior keep the default
                // Wall result and never ask for a floater.
                if (platformSet.RightEdgeResult.JumpResult == PlatformSet.JumpResult.RequireFloater)
                {
                    if (platformSet.LeftEdgeResult.JumpResult != PlatformSet.JumpResult.Good ||
                        platformSet.LeftEdgeResult.PlatformSetDropDown != platformSet.RightEdgeResult.PlatformSetDropDown)
                    {
                        AddFloater(platformSet.RightEdgeResult.Tile.TilePos, true);
                        return ValidateResult.Retry;
                    }
                }
            }

            return ValidateResult.Pass;
        }

        private void AddFloater(Vector2 pos, bool right)
        {
            // Floaters near edges of single-width rooms stay closer to the edge than in wider
            // rooms.
            int spread = room.Width == 1 ? 12 : 20;

            // Places the floater outward from the edge (to the right for a right edge), offset by
            // room.RandomR(spread) sideways and pushed down by 3 plus room.RandomR(4).
            tf.Floater(new Vector2(pos.X + room.RandomR(spread) * (right ? 1 : -1), pos.Y + 3 + room.RandomR(4)), true);

            tf.ClearExits();
        }

        /// <summary>
        /// Offers the four neighbours of a tile to the queue, skipping any that are null.
        /// </summary>
        private void AddAdjacentTiles(Map.Room.Tile tile, LinkedList<Map.Room.Tile> tiles, bool canGoUnderwater)
        {
            if (tile.leftTile != null)
            {
                AddTileToTry(tile.leftTile, tiles, canGoUnderwater);
            }

            if (tile.rightTile != null)
            {
                AddTileToTry(tile.rightTile, tiles, canGoUnderwater);
            }

            if (tile.upTile != null)
            {
                AddTileToTry(tile.upTile, tiles, canGoUnderwater);
            }

            if (tile.downTile != null)
            {
                AddTileToTry(tile.downTile, tiles, canGoUnderwater);
            }
        }

        /// <summary>
        /// The tile is marked visited before the clear test, so a blocked tile is rejected only
        /// once per fill.
        /// </summary>
        private void AddTileToTry(Map.Room.Tile tile, LinkedList<Map.Room.Tile> tiles, bool canGoUnderwater)
        {
            if (usedTiles.Add(tile))
            {
                if (IsClear(tile, canGoUnderwater))
                {
                    tiles.AddLast(tile);
                }
            }
        }

        /// <summary>
        /// A tile is clear when it and the tile below are both non-solid, which gives two-tall
        /// space. Null tiles and tiles with no tile below are never clear.
        /// </summary>
        private bool IsClear(Map.Room.Tile tile, bool canGoUnderwater)
        {
            if (tile != null && tile.downTile != null)
            {
                // Rejects an air pocket that sits on water under a solid ceiling.
                if (!tile.Solid && !tile.Water && tile.downTile.Water && tile.upTile.Solid)
                {
                    return false;
                }

                if (canGoUnderwater)
                {
                    return !tile.Solid && !tile.downTile.Solid;
                }
                else
                {
                    // Without underwater movement the tile itself must not be water, though the
                    // tile below it may be.
                    return !tile.Solid && !tile.downTile.Solid && !tile.Water;
                }
            }

            return false;
        }

        /// <summary>
        /// traversal is true for the traversal fill and false for the clear fill.
        /// </summary>
        private void ValidateTile(Map.Room.Tile tile, LinkedList<Map.Room.Tile> tiles, bool canGoUnderwater, bool traversal)
        {
            // The tile below is always non-null here, because IsClear required it before queuing.
            if (traversal)
            {
                if (exits.Contains(tile.TilePos))
                {
                    exits.Remove(tile.TilePos);
                }

                tile.AccessibleSpaceTraversal = true;
                tile.downTile.AccessibleSpaceTraversal = true;
            }
            else
            {
                tile.AccessibleSpaceClear = true;
                tile.downTile.AccessibleSpaceClear = true;
                validTiles.Add(tile);
            }

            // The tile is the head of the queue, since AddAdjacentTiles only appends to the tail.
            tiles.Remove(tile);
        }

        /// <summary>
        /// A run of walkable surface tiles joined by flat steps, step-ups and drops of up to five
        /// tiles. Each member tile points back to its set through Tile.PlatformSet.
        /// </summary>
        public class PlatformSet
        {
            /// <summary>
            /// Wall is the first member, so an EdgeResult whose jump is never checked reads as
            /// Wall.
            /// </summary>
            public enum JumpResult
            {
                Wall,
                Good,
                RequireFloater,
                Pit,
            }

            /// <summary>
            /// Outcome of checking the jump off one end of a platform set; CheckToRight tells which
            /// way the jump goes.
            /// </summary>
            public class EdgeResult
            {
                private Map.Room.Tile tile;
                private bool checkR;
                private bool underwater = false;
                private bool hitWater = false;
                private JumpResult jumpResult;
                private PlatformSet platformSetReached;
                private PlatformSet platformSetDropDown;

                public bool Underwater
                {
                    get
                    {
                        return underwater;
                    }
                    set
                    {
                        underwater = value;
                    }
                }

                public bool HitWater
                {
                    get
                    {
                        return hitWater;
                    }
                    set
                    {
                        hitWater = value;
                    }
                }

                public JumpResult JumpResult
                {
                    get
                    {
                        return jumpResult;
                    }
                    set
                    {
                        jumpResult = value;
                    }
                }

                public PlatformSet PlatformSetReached
                {
                    get
                    {
                        return platformSetReached;
                    }
                    set
                    {
                        platformSetReached = value;
                    }
                }

                public PlatformSet PlatformSetDropDown
                {
                    get
                    {
                        return platformSetDropDown;
                    }
                    set
                    {
                        platformSetDropDown = value;
                    }
                }

                public Map.Room.Tile Tile
                {
                    get
                    {
                        return tile;
                    }
                }

                public bool CheckToRight
                {
                    get
                    {
                        return checkR;
                    }
                }

                public EdgeResult(Map.Room.Tile tile, bool checkToRight)
                {
                    this.tile = tile;
                    this.checkR = checkToRight;
                }
            }

            private struct CheckJumpData
            {
                private JumpResult result;
                private PlatformSet platformSetReached;

                public JumpResult Result
                {
                    get
                    {
                        return result;
                    }
                }

                public PlatformSet PlatformSetReached
                {
                    get
                    {
                        return platformSetReached;
                    }
                }

                public CheckJumpData(JumpResult result, PlatformSet platformSetReached)
                {
                    this.result = result;
                    this.platformSetReached = platformSetReached;
                }
            }

            private int id;
            private Map.Room room;
            private Terraformer tf;
            private HashSet<Map.Room.Tile> tiles;
            private List<EdgeResult> edgeResults;

            /// <summary>
            /// Valid only after CheckJumps has run; index 0 is the leftmost tile and index 1 is the
            /// rightmost.
            /// </summary>
            public EdgeResult LeftEdgeResult
            {
                get
                {
                    return edgeResults[0];
                }
            }

            public EdgeResult RightEdgeResult
            {
                get
                {
                    return edgeResults[1];
                }
            }

            public HashSet<Map.Room.Tile> Tiles
            {
                get
                {
                    return tiles;
                }
            }

            public int Id
            {
                get
                {
                    return id;
                }
            }

            /// <summary>
            /// Grows the set from the start tile, first leftward and then rightward.
            /// </summary>
            public PlatformSet(Map.Room room, Map.Room.Tile startTile, Terraformer tf, int id)
            {
                this.room = room;
                this.tf = tf;
                this.id = id;
                tiles = new HashSet<Map.Room.Tile>();
                AddTile(startTile);

                SeekTiles(startTile, false);
                SeekTiles(startTile, true);
            }

            /// <summary>
            /// Overwrites any PlatformSet link the tile already had.
            /// </summary>
            private void AddTile(Map.Room.Tile tile)
            {
                tile.PlatformSet = this;
                tiles.Add(tile);
            }

            /// <summary>
            /// Walks one direction tile by tile. Tiles that match none of the branches below are
            /// passed over, and the walk goes on; it stops at the room edge, under water, or at a
            /// step too tall or badly shaped to follow.
            /// </summary>
            public void SeekTiles(Map.Room.Tile tile, bool right)
            {
                Map.Room.Tile expandTile = tile;

                while (true)
                {
                    expandTile = right ? expandTile.rightTile : expandTile.leftTile;

                    if (expandTile == null)
                    {
                        break;
                    }
                    else if (expandTile.upTile.Water)
                    {
                        break;
                    }
                    else if (expandTile.Solid && !expandTile.upTile.Solid && !expandTile.up2Tile.Solid)
                    {
                        // Flat continuation: a solid tile with two open tiles above it.
                        AddTile(expandTile);
                        continue;
                    }
                    else if (expandTile.Solid && (expandTile.downTile == null || expandTile.downTile.Solid) && (expandTile.down2Tile == null || expandTile.down2Tile.Solid))
                    {
                        // A wall rising from solid ground: climbs up to 5 tiles to find a top with
                        // two open tiles above it; it gives up if the column it came from is
                        // blocked at that height or just above.
                        for (int i = 0; i < 5; i++)
                        {
                            expandTile = expandTile.upTile;

                            if (expandTile == null)
                            {
                                return;
                            }
                            else if (right ? (expandTile.leftTile.Solid || expandTile.leftTile.upTile.Solid || expandTile.leftTile.up2Tile.Solid) : (expandTile.rightTile.Solid || expandTile.rightTile.upTile.Solid || expandTile.rightTile.up2Tile.Solid))
                            {
                                return;
                            }
                            else if (expandTile.upTile.Water)
                            {
                                return;
                            }
                            else if (expandTile.Solid && !expandTile.upTile.Solid && !expandTile.up2Tile.Solid)
                            {
                                AddTile(expandTile);
                                break;
                            }
                            else if (i == 4)
                            {
                                return;
                            }
                        }

                        continue;
                    }
                    else if (!expandTile.Solid && !expandTile.upTile.Solid && !expandTile.up2Tile.Solid)
                    {
                        // An open gap: descends up to 5 tiles to find a solid landing; each step
                        // requires the column it came from to be solid at the same height.
                        for (int i = 0; i < 5; i++)
                        {
                            expandTile = expandTile.downTile;

                            if (expandTile == null)
                            {
                                return;
                            }
                            else if (right ? !expandTile.leftTile.Solid : !expandTile.rightTile.Solid)
                            {
                                return;
                            }
                            else if (expandTile.upTile.Water)
                            {
                                return;
                            }
                            else if (expandTile.Solid)
                            {
                                AddTile(expandTile);
                                break;
                            }
                            else if (i == 4)
                            {
                                return;
                            }
                        }

                        continue;
                    }
                }
            }

            /// <summary>
            /// Picks the extreme tiles ordered by X as the two edges. Edges on the room's outer
            /// columns, top row or bottom row are not checked and keep their default results.
            /// </summary>
            public void CheckJumps()
            {
                int roomLeft = room.TilePosX;
                int roomRight = room.TilePosXRight;
                int roomBottom = room.TilePosYBottom;
                edgeResults = new List<EdgeResult>();

                edgeResults.Add(new EdgeResult(tiles.OrderBy(t => t.X).First(), false));
                edgeResults.Add(new EdgeResult(tiles.OrderBy(t => t.X).Last(), true));

                for(int i = 0; i < 2; i++)
                {
                    Map.Room.Tile tile = edgeResults[i].Tile;

                    if (tile.TilePos.X >= roomLeft && tile.TilePos.X < roomRight && tile.TilePos.Y >= room.TilePosY + 1 && tile.TilePos.Y < roomBottom)
                    { }
                    else
                    {
                        continue;
                    }

                    CheckJump(edgeResults[i]);
                    SetDropDownPlatformSet(edgeResults[i]);
                }
            }

            /// <summary>
            /// Looks straight down the column just past the edge for the first solid tile with open
            /// space above, and records that tile's PlatformSet, which may be null.
            /// </summary>
            private void SetDropDownPlatformSet(EdgeResult edgeResult)
            {
                Map.Room.Tile expandTile = edgeResult.CheckToRight ? edgeResult.Tile.rightTile : edgeResult.Tile.leftTile;

                while (expandTile != null)
                {
                    expandTile = expandTile.downTile;

                    if (expandTile == null)
                    {
                        break;
                    }
                    else if (expandTile.Solid && !expandTile.upTile.Solid)
                    {
                        edgeResult.PlatformSetDropDown = expandTile.PlatformSet;
                        break;
                    }
                }
            }

            /// <summary>
            /// The bridge check comes first, so a bridge at or above the edge's row (Y grows
            /// downward) makes the edge Good even if a wall or gap lies beside it.
            /// </summary>
            private void CheckJump(EdgeResult edgeResult)
            {
                //Did it connect with bridge?

                if (tf.GetBridge != null && tf.GetBridge.Y <= edgeResult.Tile.TilePos.Y)
                {
                    edgeResult.JumpResult = JumpResult.Good;
                    return;
                }

                //Is there a wall to the side so you can jump higher?

                if (edgeResult.CheckToRight ? edgeResult.Tile.upTile.rightTile.Solid : edgeResult.Tile.upTile.leftTile.Solid)
                {
                    // A solid tile diagonally up and outward counts as a wall to jump off.
                    edgeResult.JumpResult = JumpResult.Wall;
                    return;
                }

                //Else... well then do a drop check

                CheckJumpDrop(edgeResult);
            }

            /// <summary>
            /// Scans columns outward from the tile beside the edge. Each column is scanned from a
            /// few rows above to a few rows below, and the first solid or shallow-water tile found
            /// decides the result; if nothing is found, a floater is required.
            /// </summary>
            private void CheckJumpDrop(EdgeResult edgeResult)
            {
                Vector2 tileVector = edgeResult.Tile.TilePos;
                tileVector.X += edgeResult.CheckToRight ? 1 : -1;

                // At or below the room's liquid line, the edge counts as reachable by swimming.
                if (tileVector.Y >= room.TilePosY + room.LiquidHeight)
                {
                    edgeResult.JumpResult = JumpResult.Good;
                    edgeResult.Underwater = true;
                    return;
                }

                if (room.GetTile(tileVector + new Vector2(0, -1)).Solid)
                {
                    edgeResult.JumpResult = JumpResult.Wall;
                    return;
                }

                bool notInPit = true;
                // At most 7 columns are scanned; the reach downward shrinks after the fourth.
                int iMax = 7, maxJumpHeight = 5;

                for (int i = 0; i < iMax; i++)
                {
                    if (i == (room.TilePosX + 1) || i == (room.TilePosXRight - 1))
                    {
                        break;
                    }

                    int jumpHeight = maxJumpHeight;

                    // Example: i = 0..3 give jumpHeight 5, and i = 4, 5 and 6 give 4, 3 and 2.
                    if (i >= 4)
                    {
                        jumpHeight += 4 - i;
                    }

                    // The upward reach grows with distance: at i = 0, j runs from -2 to 4; at i =
                    // 3, from -3 to 4; at i = 6, from -5 to 1.
                    for (int j = (-i / 2) - 2; j < jumpHeight; j++)
                    {
                        Vector2 checkVector = tileVector + new Vector2(edgeResult.CheckToRight ? i : -i, j);

                        if (checkVector.Y == room.TilePosYBottom - 1)   //A jump cannot hit the room's ground
                        {
                            break;
                        }

                        // Reaching the room's side column before any column has been scanned to
                        // its bottom means the jump leads into a pit.
                        if ((checkVector.X == room.TilePosX || checkVector.X == room.TilePosXRight) && notInPit)
                        {
                            edgeResult.JumpResult = JumpResult.Pit;
                            return;
                        }

                        Map.Room.Tile tile = room.GetTile(checkVector);

                        if (tile == null)
                        {
                            break;
                        }

                        if (tile.Water)
                        {
                            // Water at or near the start row (j ≤ 1) counts as a landing; deeper
                            // water is passed over.
                            if (j <= 1)
                            {
                                edgeResult.JumpResult = JumpResult.Good;
                                edgeResult.HitWater = true;
                                return;
                            }
                        }
                        else if (tile.SolidButNotSlope)
                        {
                            // A solid tile at or above the start row, beyond the first column,
                            // blocks the jump.
                            if (j <= 0 && i > 0)
                            {
                                edgeResult.JumpResult = JumpResult.RequireFloater;
                                return;
                            }
                            else
                            {
                                // A landing needs two open tiles above it; the PlatformSet of the
                                // landing tile is recorded.
                                if (!tile.upTile.Solid && !tile.up2Tile.Solid)
                                {
                                    edgeResult.JumpResult = JumpResult.Good;
                                    edgeResult.PlatformSetReached = tile.PlatformSet;
                                    return;
                                }
                                else
                                {
                                    edgeResult.JumpResult = JumpResult.RequireFloater;
                                    return;
                                }
                            }
                        }

                        // Once any column is scanned to its last row, later contact with the room
                        // side no longer counts as a pit.
                        if (j == (jumpHeight - 1))
                        {
                            notInPit = false;
                        }
                    }
                }

                edgeResult.JumpResult = JumpResult.RequireFloater;
            }
        }
        
        /// <summary>
        /// Pass and Fail are final; Retry is returned by Round2 after the room was changed by
        /// adding a floater.
        /// </summary>
        public enum ValidateResult
        {
            Pass,
            Fail,
            Retry
        }
    }
}

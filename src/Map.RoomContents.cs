/*
 * Fills a generated room with enemies, scenery, grass, signs and chests, answers pixel-level solid
 * and water queries against its tiles, and runs its per-frame update. Population picks from the
 * theme, using themeOverride when set and the section theme otherwise, and places things by
 * scanning tiles for suitable platforms and clear space. FillWithTiles builds the tile dictionary
 * and links neighbours, ResetTiles then sets walls and water from the exits and liquid height, and
 * the scenery and enemy passes read the resulting tile flags. Update(current) advances tiles,
 * objects, scenery, lock-in and boss logic only for the current room, while exits, pickups,
 * particles and backdrop sprites advance on every call.
 */
using Microsoft.Xna.Framework;
using System;
using SelveNor;
using System.Collections.Generic;
using System.Linq;

namespace Eagle_Island
{
    public static partial class Map
    {
        public partial class Room
        {
            /// <summary>
            /// add enemies to the room
            /// </summary>
            public void AddEnemies()
            {
                // && binds tighter than ||, so a NoEnemies section always returns here, while the
                // 10% skip needs all of: more than one exit, not lock-in, and a 1x1 room. An early
                // return also skips the lock-in clearing at the end.
                if (section.Difficulty == Section.Difficulties.NoEnemies
                || exits.Count> 1 && !lockIn && width==1 && height==1
                && ChanceInR(10))
               
                // a small room with more than one exit has a 10% chance of no enemies, as long as it's not
                // a lock-in room
                {
                    return;
                }
                // The combination is a list of enemy names, and a name may appear more than once;
                // each entry is placed independently below.
                List<Theme.EnemyTypes.Names> combinations = (themeOverride == null
                    ? section.Theme : themeOverride).GetEnemyCombination(this, 
                    section.Difficulty);

                foreach (Theme.EnemyTypes.Names combination in combinations)
                {

                    // Base count comes from the enemy kind and section difficulty; the size
                    // bonuses below only apply to kinds that allow extra copies.
                    int number = Theme.EnemyTypes.GetEnemyQuantity(combination, section.Difficulty);
                   
                    if (Theme.EnemyTypes.CanThereBeMore(combination))
                    // for example, platform crab colonies are more likely in big rooms
                    {
                        if (width == 2 && height == 2)
                        {
                            // The multiplier is (int)(roll / 2) + 1, so a roll of 0 or 1 keeps the
                            // count and a roll of 2 doubles it; for example 3 crabs become 6.
                            number *= (int)(RandomR(3) / 2F) + 1;
                        }
                        else
                        if (width == 2)
                        {
                            // Same multiplier for rooms two screens wide, but with RandomR(2) as
                            // the roll; the extra-one chances below then apply to every room size.
                            number *= (int)(RandomR(2) / 2F) + 1;
                        }

                        // 20% chance of one more
                        if (ChanceInR(5))
                        {
                            number++;
                        }

                        // 10% chance of one more
                        if (ChanceInR(10))
                        {
                            number++;
                        }

                    }

                    // Each enemy searches for its own location, so later enemies in the loop see
                    // the objects placed before them only if FindSuitableLocation checks
                    // worldObjects.
                    for (int i = 0; i < number; i++)
                    // add enemies
                    {

                        // we have different rules for each enemy.. positions for them to go in
                        // some expect tiles with a platform-top but a clear bit higher up,
                        // some different
                        // some are added in the air with gravity

                        var location = WorldObject.FindSuitableLocation(this, 
                        Theme.EnemyTypes.GetPositionTypes(combination));

                        // A Vector2.Zero result is treated as no spot found; that enemy is skipped
                        // and the room simply ends up with fewer than number.
                        if (location != Vector2.Zero)
                        {
                            // add the enemy
                            switch (combination)
                            {
                                // Each kind gets its own pixel offset from the found location,
                                // matching the position type it asked for; a Mushroom sits 8 px
                                // right and 16 px up.
                                case Theme.EnemyTypes.Names.Mushroom:
                                   worldObjects.Add(new Mushroom(location + new Vector2(8, -16), this));
                                    break;
                                case Theme.EnemyTypes.Names.Snapper:
                                    worldObjects.Add(new PlantSnapper(location + new Vector2(8, -16), this));
                                   
                                    break;
                                case Theme.EnemyTypes.Names.StompBear:
                                    worldObjects.Add(new StompBear(location + new Vector2(8, 0), this));
                                    break;
                                case Theme.EnemyTypes.Names.ForestFlyer:
                                    worldObjects.Add(new ForestFlyer(location + new Vector2(8, 8), this));
                                    break;
                                case Theme.EnemyTypes.Names.ForestJumper:
                                    // The flying squirrel is shifted 24 px right instead of 8,
                                    // unlike the other kinds.
                                    worldObjects.Add(new FlyingSquirrel(location + new Vector2(24, 8), this));
                                    break;
                                case Theme.EnemyTypes.Names.MoleTrio:
                                    worldObjects.Add(new MoleTrio(location + new Vector2(8, 0), this));
                                    // A mole trio turns the room into a lock-in room, so Update
                                    // will close the exits once the player is inside and reopen
                                    // them when all enemies are gone.
                                    SetLockin(true);
                                    break;
                                case Theme.EnemyTypes.Names.CeilingCrab:
                                    worldObjects.Add(new CeilingCrab(location + new Vector2(8, 32), this));
                                    break;
                            }


                        }
                    }
                }
                // If no enemy was actually placed, lock-in is cleared so Update never closes exits
                // in a room with nothing to defeat; this also undoes a lock-in set earlier with no
                // enemy behind it.
                if (WorldObjects.Where(w=> w.Enemy).Count()==0)
                {
                    lockIn = false;
                }
                
            }

            /// <summary>
            /// True only when every tile from radius-1 columns left to radius-1 columns right of
            /// tilePos is solid and not a slope; a missing tile counts as not solid. For radius 3
            /// it checks columns x-2 to x+2, with x itself checked in both loops; radius 0 returns
            /// true.
            /// </summary>
            bool SolidWidthEachWay(Vector2 tilePos, int radius)
            {
                for (int i = 0; i < radius; i++)
                {
                    Tile adjacentTile = GetTile(tilePos.X + i, tilePos.Y);
                    if (adjacentTile == null || !adjacentTile.SolidButNotSlope)
                    {
                        return false;
                    }
                }

                for (int i = 0; i > -radius; i--)
                {
                    Tile adjacentTile = GetTile(tilePos + new Vector2(i, 0));
                    if (adjacentTile == null || !adjacentTile.SolidButNotSlope)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Returns how many platform tiles run in an unbroken row through tilePos. With
            /// onlyCountRight false it first walks left to the first non-platform tile and steps
            /// back one, then counts rightward; a platform on columns 3 to 7 queried at 5 gives 5,
            /// or 3 with onlyCountRight.
            /// </summary>
            int PlatformWidth(Vector2 tilePos, bool onlyCountRight)
            {
                Tile tile = GetTile(tilePos);
                if (!tile.Platform)
                {
                    return 0;
                }
                int count = 0;
                if (!onlyCountRight)
                {
                    // The left walk stops one tile past the platform's end, which is why the next
                    // line steps back right by one.
                    while (tile != null && tile.Platform)
                    {
                        tile = GetTile(tile.TilePos + new Vector2(-1, 0));
                    }
                    tile = GetTile(tile.TilePos + new Vector2(1, 0));
                }

                while (tile != null && tile.Platform)
                {
                    tile = GetTile(tile.TilePos + new Vector2(1, 0));
                    count++;
                }
                return count;
            }

            public void AddScenery(Scenery scenery)
            {
                this.scenery.Add(scenery);
            }

            /// <summary>
            /// Works only on rooms more than one screen high entered from the top. It picks a
            /// random row between the top-screen exits and the bottom-screen exits and gathers the
            /// non-solid tiles in that row into candidates.
            /// </summary>
            public void AddSomethingSpecial()
            {
                if (height > 1)
                {
                    if (accessFrom == AccessFrom.Top)
                 

                    {
                        int minY = 0;
                        int maxY = (height * TilesHigh);
                        foreach (Exit e in exits.Where(e => e.Y == 0))
                        {
                            // minY is pushed down past the floor of each top-screen exit; an exit
                            // with BaseHeight 3 makes minY at least TilesHigh - 3.
                            minY = Math.Max(minY, TilesHigh - e.BaseHeight);
                        }
                        foreach (Exit e in exits.Where(e => e.Y == 1))
                        {
                            // maxY is pulled up above the top of each bottom-screen exit's
                            // passage, measured from the bottom of the second screen.
                            maxY = Math.Min(maxY, TilesHigh * 2 - e.BaseHeight - e.PassageHeight
                                );
                        }
                        int y = (minY + RandomR(maxY - minY));
                        HashSet<Tile> candidates = new HashSet<Tile>();
                        for (int x = 0; x < width * TilesWide; x++)

                        {
                            // TilePos is added because GetTile takes absolute tile coordinates
                            // while x and y here are room-relative.
                            Tile tile = GetTile(TilePos + new Vector2(x, y));
                            if (!tile.Solid)
                            {
                                candidates.Add(tile);
                            }

                        }
                    }
                }

            }


            public void AddBuildings ()
            {
                // One room in eight gets a building.
                if (ChanceInR(8))
                {
                    scenery.Add(new Building(this));
                }
            }

            /// <summary>
            /// Scatters 2 grass seeds per screen of room (a 2x1 room gets 4) at random absolute
            /// tile positions, then gives every dry platform or slope tile a grass value that falls
            /// with distance to its nearest seed plus a random bump.
            /// </summary>
            void AddGrass()
            {
                int number = 2 * width * height;
                List<Vector2> grassSeeds = new List<Vector2>();
                for (int i = 0; i < number; i++)
                {
                    grassSeeds.Add(new Vector2(tilePosX + (RandomR(TilesWide * width)),
                        TilePosY + (RandomR(TilesHigh * height))));
                }
                foreach (Tile tile in tiles.Values)
                {
                    if (tile.PlatformOrSlope && !tile.Water)
                    {
                        int prob = 0;
                        // The whole seed list is re-sorted for each tile, and only its first
                        // entry, the nearest seed, is used.
                        grassSeeds = grassSeeds.OrderBy(gs => (Vector2.Distance(gs, tile.TilePos))).ToList();
                        // Distance is in tiles; a nearest seed 12 tiles away gives 6 - (int)2.4 =
                        // 4, and seeds 30 or more away give 0 or less before the random bump.
                        prob = 6 - (int)(Vector2.Distance(grassSeeds[0], tile.TilePos) / 5F);
                        prob += RandomR(4);
                        tile.CreateGrass(prob);
                    }
                }
            }

            /// <summary>
            /// Visits every tile, including border columns and the rows above the room, and rolls a
            /// chance for each kind of scenery whose tile conditions hold. Grass is added last,
            /// after all other scenery.
            /// </summary>
            public void AddLotsOfScenery()
            {
                foreach (KeyValuePair<Coord, Tile> k in tiles)
                {
                    // themeName honours themeOverride, but several Glade checks below read
                    // section.Theme.Name directly and so follow the section theme even when an
                    // override is set.
                    Theme.ThemeName themeName = themeOverride == null
                    ? section.Theme.Name : themeOverride.Name;

                    SurroundingTiles surroundingTiles =
                        new SurroundingTiles(k.Value, Tile.SpriteType.Primary);

                    // Width of the whole platform this tile belongs to, used by the wildlife
                    // checks below to need room to roam; it is worked out for every tile, platform
                    // or not.
                    int platformWidth = PlatformWidth(k.Value.TilePos, false);
                   

                    if (themeName == Theme.ThemeName.Canyon && HasCeiling)
                    {
                        // Mine beams go on every fourth column where the floor has a low passage
                        // above it.
                        if (k.Value.PrimaryPlatformOrSlope && k.Value.PassageHeight < 7
                            && k.Value.TilePos.X % 4 == 0)
                        {
                            scenery.Add(new MineBeam(k.Value.Pos, this, k.Value));
                        }
                        if (k.Value.Platform && ChanceInR(30))
                        {
                            scenery.Add(new BarrelCluster(k.Value, this));
                        }
                    }
                    // Tile X is room-relative, so this leaves out the outer border columns and the
                    // first and last real columns, where the walls are.
                    if (k.Value.X > 0 && k.Value.X < width * TilesWide - 1)

                    {


                        if (ChanceInR(3) && k.Value.PrimaryPlatform)
                        {
                            scenery.Add(new SmallScenery(k.Value));
                        }
                        // Fences need a tile already listed as a wide-platform position, so
                        // positionTiles must be filled before this runs.
                        if (ChanceInR(30) && positionTiles[TilePositionType.PlatformWide].Contains(k.Value)
                        && themeName == Theme.ThemeName.Glade
                        && k.Value.PrimaryPlatform)
                        {
                            scenery.Add(new Fence(k.Value));
                        }

                        if (!k.Value.HasSpikes)
                        // these can be needlessly confusing
                        {
                            // A water tile whose upper neighbour is not water is the top of the
                            // water; half of those get a waterfall.
                            if (k.Value.Water && !k.Value.Solid && !k.Value.upTile.Water
                            && ChanceInR(2))
                            {
                                scenery.Add(new Waterfall(k.Value.Pos, this));
                            }

                            if (k.Value.PrimaryPlatform && !k.Value.Water)
                            {

                                // Lanterns appear only in covered rooms, at one in five dry floor
                                // tiles, and never next to an existing lantern, so they do not
                                // bunch along a long floor.
                                if (HasCeiling
                                && ChanceInR(5)
                                && !Lantern.IsLanternNearby(k.Value.Pos, this))

                                // real lanterns.
                                {
                                    scenery.Add(new Lantern(k.Value, this));
                                }

                                if (!k.Value.OnlyLightScenery && section.Theme.Name == Theme.ThemeName.Glade)
                                {
                                    // Rabbits need a platform wider than 10 tiles and dodos wider
                                    // than 8; both skip tiles flagged for light scenery only.
                                    if (platformWidth >10 && ChanceInR (50))
                                    {
                                        AddRabbits(k.Value.Pos);
                                    }
                                    if (platformWidth > 8 && ChanceInR(150))
                                    {
                                        scenery.Add(new Dodo(k.Value.Pos + new Vector2(8, -8), this));
                                    }
                                }

                                // This reads the hasCeiling field while the checks above use the
                                // HasCeiling property.
                                if (!hasCeiling && section.Theme.Name == Theme.ThemeName.Glade)
                                {
                                    if (ChanceInR(100))
                                    {
                                        // The platform width is passed on so birds know how far
                                        // they may spread.
                                        AddBirds(k.Value.Pos, platformWidth);
                                    }

                                    if (!k.Value.OnlyLightScenery && platformWidth > 3 && ChanceInR(8))
                                    {
                                        scenery.Add(new Dandelion(k.Value.Pos + new Vector2(8, -8), this));
                                    }
                                }
                            }
                            if (k.Value.Water)
                            {
                                // A platform tile that is also water is a submerged floor, where
                                // seaweed, crabs and small hills go.
                                if (k.Value.PrimaryPlatform)
                                {
                                    if (ChanceInR(2))
                                    {
                                        scenery.Add(new SeaWeed(k.Value.Pos + new Vector2(0, -16), this));
                                    }
                                    if (section.Theme.Name == Theme.ThemeName.Glade && platformWidth > 2 && ChanceInR(15))
                                    {
                                        scenery.Add(new Crab(k.Value.Pos + new Vector2(8, -8), this));
                                    }
                                    if (!k.Value.OnlyLightScenery && ChanceInR(3))
                                    {
                                        scenery.Add(new MiniHill(k.Value.Pos + new Vector2(8, 0), this,
                                            k.Value.WidePlatform));
                                    }
                                }
                                // Fish need water on both sides, so a shoal is not spawned in a
                                // one-tile-wide pocket.
                                if (surroundingTiles.WaterLeftRight && ChanceInR(50))
                                {
                                    AddFish(k.Value.Pos);
                                }
                            }
                            // water below (not in water but a tile further down is)
                            Tile belowTile = GetTile(k.Value.TilePos + new Vector2(0, 2 ));
                            // Tiles 2 and 4 rows below are looked at so a frog sits on a dry ledge
                            // just above water, not in it.
                            Tile belowTile2 = GetTile(k.Value.TilePos + new Vector2(0, 4 ));
                            if (section.Theme.Name == Theme.ThemeName.Glade && platformWidth >1
                            && !k.Value.Water && k.Value.Platform)
                            {
                                if (belowTile != null && belowTile.Water || belowTile2 != null
                                && belowTile2.Water)
                                {
                                    if (ChanceInR(20))
                                    {
                                        scenery.Add(new Frog(k.Value.Pos + new Vector2(8, - 8), this));
                                    }
                                }
                            }
                        }
                    }


                }
                AddGrass();
            }

            /// <summary>
            /// Spawns one shoal at pos: every fish shares a new shoal id and a facing, and only the
            /// first fish is passed true for the leader argument. The count depends on the type
            /// cast from RandomR(5); a Puffer is always a single fish.
            /// </summary>
            void AddFish(Vector2 pos)
            {
                Fish.Type fType = (Fish.Type)RandomR(5);

                bool rightFacing = ChanceInR(2);

                int shoalId = Fish.NewShoal();

                int number;
                switch (fType)
                {
                    case Fish.Type.Yellow:
                        number = RandomR(4) + 3;
                        for (int i = 0; i < number; i++)
                        {
                            // Every fish of the shoal starts at the same point, 8 px right and
                            // down from the tile corner.
                            scenery.Add(new Fish(pos + new Vector2(8), this,
                                shoalId, i == 0, fType, rightFacing));
                        }
                        break;
                    case Fish.Type.Red:
                        number = RandomR(14) + 6;
                        for (int i = 0; i < number; i++)
                        {
                            scenery.Add(new Fish(pos + new Vector2(8), this,
                                shoalId, i == 0, fType, rightFacing));
                        }
                        break;
                    case Fish.Type.Blue:
                        number = RandomR(6) + 4;
                        for (int i = 0; i < number; i++)
                        {
                            scenery.Add(new Fish(pos + new Vector2(8), this,
                                shoalId, i == 0, fType, rightFacing));
                        }
                        break;
                    case Fish.Type.Eel:
                        number = RandomR(2) + 1;
                        for (int i = 0; i < number; i++)
                        {
                            scenery.Add(new Fish(pos + new Vector2(8), this,
                                shoalId, i == 0, fType, rightFacing));
                        }
                        break;
                    case Fish.Type.Puffer:
                        scenery.Add(new Fish(pos + new Vector2(8), this,
                                shoalId, true, fType, rightFacing));
                        break;

                }

            }

            void AddBirds(Vector2 pos, int platformWidth)
            {
                // The bird count is random and bounded by the platform width, so it can be zero.
                int number = RandomR(platformWidth);
                for (int i = 0; i < number; i++)
                {
                    // platformWidth * 16 turns the width in tiles into pixels, since tiles are 16
                    // px across.
                    scenery.Add(new Bird(pos, this, platformWidth*16));
                }
            }

            void AddRabbits(Vector2 pos)
            {
                // One rabbit plus a random number more, all starting at the same spot.
                int number = (1 + RandomR(3));
                for (int i = 0; i < number; i++)
                {
                    scenery.Add(new Rabbit(pos, this));
                }
            }

            /// <summary>
            /// raise a Vector2 position towards up y to clear space
            /// </summary>
            public Vector2 RaiseToClear(Vector2 pos)
            {

                // Steps one pixel at a time; it ends because positions outside the tile grid are
                // never solid.
                while (IsPosSolid(pos))
                {
                    pos.Y--;
                }
                return pos;
            }

            /// <summary>
            /// lower a Vector2 position towards down y to clear space
            /// </summary>
            public Vector2 LowerToClear(Vector2 pos)
            {

                while (IsPosSolid(pos))
                {
                    pos.Y++;
                }
                return pos;
            }

            /// <summary>
            /// move a Vector2 position towards x to clear space
            /// </summary>
            public Vector2 SideToClear(Vector2 pos, bool right)
            {

                // Moves one pixel per step toward the chosen side until a non-solid pixel is
                // reached or the grid is left.
                while (IsPosSolid(pos))
                {
                    if (right)
                    {
                        pos.X++;
                    }
                    else
                    {
                        pos.X--;
                    }
                }
                return pos;
            }

            /// <summary>
            /// does a Vector2 position correspond to pixel in a room with a background tile?
            /// </summary>
            public bool IsPosBackdrop(Vector2 pos)
            {
                // A position outside every tile returns false.
                Tile tile = GetTileFromPos(pos);
                if (tile == null)
                {
                    return false;
                }
                return tile.PrimaryBackground;
            }

            /// <summary>
            /// Only the four corner points are tested, so a solid tile touching just the middle of
            /// a large rectangle's edge is not reported.
            /// </summary>
            public bool IsRectSolid(Rectangle pos)
            {
                return IsPosSolid(new Vector2(pos.Left, pos.Top)) ||
                    IsPosSolid(new Vector2(pos.Right, pos.Bottom)) ||
                    IsPosSolid(new Vector2(pos.Right, pos.Top)) ||
                    IsPosSolid(new Vector2(pos.Left, pos.Bottom));
            }

            /// <summary>
            /// does a Vector2 position correspond to a solid pixel?
            /// </summary>
            public bool IsPosSolid(Vector2 pos)
            {
                // Plain form: corners are not ignored and water does not count as solid.
                return IsPosSolid(pos, false, false);
            }

            public bool IsPosSolid(Vector2 pos, bool ignoreCorners)
            {
                return IsPosSolid(pos, ignoreCorners, false);
            }

            /// <summary>
            /// does a Vector2 position correspond to a solid pixel?
            /// </summary>
            public bool IsPosSolid(Vector2 pos, bool ignoreCorners, bool orWater)
            {
                // A position outside every tile is never solid, which lets the clear-space
                // searches above end.
                Tile tile = GetTileFromPos(pos);
                if (tile == null)
                {
                    return false;
                }

                // Water is checked first, so with orWater any water tile is solid whatever its
                // shape.
                if (orWater && tile.Water)
                {
                    return true;
                }

                if (tile.Solid)
                {
                    // A solid, unsloped tile is fully solid; with ignoreCorners the check falls
                    // through, and such a tile still ends at the default case below and returns
                    // true.
                    if (tile.Slope == Tile.SlopeType.None && !ignoreCorners)
                    {
                        return true;
                    }

                    // From here pos is the pixel offset inside the 16 px tile, with y growing
                    // downward.
                    pos -= tile.Pos;
                    if (ignoreCorners && tile.Corner != Tile.CornerType.None)
                    {
                        switch (tile.Corner)
                        {
                            // TopLeft keeps the triangle where x + y > 16: offset (10,10) gives 6
                            // < 10, solid; (2,2) gives 14 < 2, clear.
                            case Tile.CornerType.TopLeft:
                                return
                                    16 - pos.Y < pos.X;
                            case Tile.CornerType.TopRight:
                                // TopRight keeps the triangle below the diagonal: (2,10) is solid,
                                // (10,2) is clear.
                                return
                                    pos.Y > pos.X;
                            case Tile.CornerType.BottomLeft:
                                // Bottom corners keep the top 4 pixel rows solid plus a triangle
                                // hanging from them; for BottomLeft (10,6) is solid, (2,10) is
                                // clear.
                                return
                                    (pos.Y < 4 ||
                                    pos.X > pos.Y);
                            case Tile.CornerType.BottomRight:
                                return
                                    (pos.Y < 4 ||
                                    pos.X < 16 - pos.Y);
                            default:
                                return false;
                        }
                    }

                    // Slopes use the same geometry as the corner shapes above; a tile that is
                    // neither a corner under ignoreCorners nor a slope falls to default and is
                    // solid.
                    switch (tile.Slope)
                    {
                        case Tile.SlopeType.TopLeft:

                            return
                                16 - pos.Y < pos.X;


                        case Tile.SlopeType.TopRight:

                            return
                                pos.Y > pos.X;


                        case Tile.SlopeType.BottomLeft:

                            return
                                (pos.Y < 4 ||
                                pos.X > pos.Y);


                        case Tile.SlopeType.BottomRight:

                            return
                                (pos.Y < 4 ||
                                pos.X < 16 - pos.Y);


                        default:
                        // tile is solid but not a slope
                        {
                            return true;
                        }
                    }
                }
                // Non-solid tiles are never solid, even if they carry a slope or corner type.
                return false;
            }

            public bool IsPosWater(Vector2 pos)
            {
                // Outside every tile counts as dry.
                Tile tile = GetTileFromPos(pos);
                if (tile == null)
                {
                    return false;
                }
                return tile.Water;
            }

            /// <summary>
            /// A clear pos is returned unchanged and radius is not used. Otherwise it spirals
            /// outward, turning the angle by 1 and adding 1 to the distance each step from 9, until
            /// a point is inside the room and clear, then returns the point radius further out in
            /// that same direction, which is not re-tested for solidity.
            /// </summary>
            public Vector2 FindNearestClearPos(Vector2 pos, int radius)
            {
                if (!IsPosSolid(pos))
                {
                    return pos;
                }
                Vector2 testPos;
                float angle = 0;
                int distance = 8;
                do
                {
                    angle++;
                    distance++;
                    testPos = CMath.SinCosPos(pos, angle, distance);
                }
                while (IsPosOutside(testPos) || IsPosSolid(testPos));
                return CMath.SinCosPos(pos, angle, distance + radius);
            }

            /// <summary>
            /// Scans the room's tiles column by column starting from the chosen side and, within
            /// each column, row by row from the chosen end, collecting tiles that pass the
            /// placement tests, then returns one from near the start of that list or null if none
            /// passed.
            /// </summary>
            public Tile FindAGoodTilePos(FromHor fromHor, FromVert fromVert,
                WidthTest width, bool onGround, int clearHeight)
            {
                List<Tile> candidates;
                candidates = new List<Tile>();

                // Random directions are resolved once here with a coin flip each, so the whole
                // scan uses one fixed order.
                if (fromHor == FromHor.Random)
                {
                    fromHor = (ChanceInR(2) ? FromHor.Left : FromHor.Right);
                }

                if (fromVert == FromVert.Random)
                {
                    fromVert = (ChanceInR(2) ? FromVert.Top : FromVert.Bottom);
                }
                int startX = 0; int startY = 0;
                sbyte incX = 0; sbyte incY = 0;
                switch (fromHor)
                {
                    case FromHor.Left:
                        startX = 1;
                        incX = 1;
                        break;

                    case FromHor.Right:
                        // Right starts at the second-to-last column; the column filter below
                        // rejects it anyway, along with the next two.
                        startX = (this.width * TilesWide) - 2;
                        incX = -1;
                        break;

                }

                switch (fromVert)
                {
                    case FromVert.Top:
                        startY = 1;
                        incY = 1;
                        break;

                    case FromVert.Bottom:
                        // Bottom starts three rows up from the last row.
                        startY = (height * TilesHigh) - 3;
                        incY = -1;
                        break;


                }

                // The loop runs until x comes back to the column just before startX, wrapping once
                // at the edges. From the left it visits 1 up to the right border, then -1, and
                // stops at 0; from the right it visits down to 0, then -1 is swapped for the right
                // border. Only columns 3 to width*TilesWide - 4 pass the filter below.
                for (int x = startX; x != startX + incX * -1; x += incX)
                {
                    if (x == -1)
                    {
                        x = this.width * TilesWide;
                    }
                    if (x == this.width * TilesWide + 1)
                    {
                        x = -1;
                    }
                    // Rows wrap the same way, so every row but the one just before startY is
                    // visited once; from the top that is 1 to the last row and then -1, from the
                    // bottom H-3 down to 0 and -1 swapped for the last row.
                    for (int y = startY; y != startY + incY * -1; y += incY)
                    {
                        if (y == -1)
                        {
                            y = height * TilesHigh - 1;
                        }
                        if (y == height * TilesHigh)
                        {
                            y = -1;
                        }
                        Vector2 pos = new Vector2(tilePosX + x, tilePosY + y);
                        Tile testTile = GetTile(pos);
                        if (x > 2 && x < this.width * TilesWide - 3)
                        {
                            if (onGround)
                            {
                                // A ground spot must be dry, clear for clearHeight tiles upward,
                                // and stand on a primary platform.
                                if (testTile.Water
                                || !IsTileClearAndAbove(testTile, clearHeight)
                                || !testTile.downTile.PrimaryPlatform)
                                {
                                    continue;
                                }
                                switch (width)
                                {
                                    case WidthTest.One:
                                        candidates.Add(testTile);
                                        break;

                                    // Two wide adds the tile to the right; the object's anchor is
                                    // the left tile of the pair.
                                    case WidthTest.Two:
                                        {
                                            if (!IsTileClearAndAbove(testTile.rightTile, clearHeight)
                                                || !testTile.downrightTile.PrimaryPlatform)
                                            {
                                                continue;
                                            }
                                            candidates.Add(testTile);
                                        }
                                        break;

                                    // Three wide checks one tile each side, so the anchor is the
                                    // middle tile.
                                    case WidthTest.Three:
                                        {
                                            if (!IsTileClearAndAbove(testTile.rightTile, clearHeight)
                                                || !testTile.downrightTile.PrimaryPlatform
                                               || !IsTileClearAndAbove(testTile.leftTile, clearHeight)
                                                || !testTile.downleftTile.PrimaryPlatform)
                                            {
                                                continue;
                                            }
                                            candidates.Add(testTile);
                                        }
                                        break;

                                    // Four wide spans from one tile left to two right, making the
                                    // anchor the second tile from the left.
                                    case WidthTest.Four:
                                        {
                                            if (!IsTileClearAndAbove(testTile.rightTile, clearHeight)
                                                || !testTile.downrightTile.PrimaryPlatform
                                               || !IsTileClearAndAbove(testTile.leftTile, clearHeight)
                                                || !testTile.downleftTile.PrimaryPlatform
                                                || !IsTileClearAndAbove(testTile.right2Tile, clearHeight)
                                                || !testTile.right2Tile.downTile.PrimaryPlatform)
                                            {
                                                continue;
                                            }
                                            candidates.Add(testTile);
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                // Off-ground spots need a dry open tile with open space one above
                                // and two below; only down2Tile is null-checked.
                                if (testTile.down2Tile != null
                                     && !testTile.Water
                                    && !testTile.upTile.Solid
                                    && !testTile.Solid
                                    && !testTile.downTile.Solid
                                    && !testTile.down2Tile.Solid)
                                {
                                    candidates.Add(testTile);
                                }
                            }
                        }
                    }
                }

                if (candidates.Count > 0)
                {
                    // Columns are scanned outward from the chosen side, so candidates are ordered
                    // by distance from that side, and picking only from its first sixth keeps the
                    // result near that side.
                    return candidates[RandomR(candidates.Count / 6)];

                }
                return null;

            }

            /// <summary>
            /// Checks the tile itself and height - 1 tiles above it, so a height of 2 means the
            /// tile and the one above; a height of 1 or less checks only the tile. Running off the
            /// top of the tiles counts as not clear.
            /// </summary>
            bool IsTileClearAndAbove(Tile tile, int height)
            {
                if (tile.Solid)
                {
                    return false;
                }
                for (int i = 0; i < height - 1; i++)
                {
                    tile = tile.upTile;
                    if (tile == null || tile.Solid)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// update audio volume smoothly
            /// </summary>
            public void UpdateSound()
            {
                // The current room fades in by 0.05 per call, reaching full volume in 20 calls
                // from silence.
                if (currentRoom == this)
                {
                    if (audioVolume < 1)
                    {
                        audioVolume += 0.05F;
                    }
                    if (audioVolume > 1)
                    {
                        audioVolume = 1;
                    }
                }
                // The room just left fades out more slowly, 0.01 per call or 100 calls to silence;
                // a room that is both current and last gains a net 0.04 per call.
                if (lastRoom == this)
                {
                    if (audioVolume > 0)
                    {
                        audioVolume -= 0.01F;
                    }
                    if (audioVolume < 0)
                    {
                        audioVolume = 0;
                    }
                }
            }

            public void UpdatePhysics()
            {
                physics.Update();
            }

            /// <summary>
            /// update each room
            /// </summary>
            public void Update(bool current)
            {

                // Tiles, objects, scenery, events, lock-in, the start room, queued objects and
                // splashes only run for the current room; exits, pickups, particles and backdrop
                // sprites below run for every room updated.
                if (current)
                {

                    foreach (KeyValuePair<Coord, Tile> kvp in tiles)
                    {
                        kvp.Value.Update();
                    }

                    foreach (WorldObject worldObject in worldObjects)
                    {
                        worldObject.Update();
                    }

                    // Removal happens after the loop because a List cannot be changed while
                    // foreach is walking it.
                    worldObjects.RemoveAll(e => e.ToRemove);

                    foreach (Scenery sceneryItem in scenery)
                    {
                        sceneryItem.Update();
                    }
                    scenery.RemoveAll(s => s.ToRemove);

                    switch (roomEvent)
                    {
                        case Events.Boss:
                            // Until the fight starts, the player is walked toward the room: once
                            // more than 24 px inside both edges, every exit closes and lockInBegun
                            // is set.
                            if (!lockInBegun)
                            {
                                if (GameState.Quinn.Pos.X > posX + 24 &&
                                    GameState.Quinn.Pos.X < posX + width * TilesWide * 16 - 24)
                                {
                                    foreach (Exit exit in exits)
                                    {
                                        exit.Close();
                                    }
                                    lockInBegun = true;
                                }
                                else if (GameState.Quinn.Pos.X < posX + 128)
                                {
                                    GameState.Quinn.Walk(10);
                                }
                                else
                                {
                                    GameState.Quinn.Walk(-10);
                                }
                            }

                            else if (!bossDefeated)
                            {
                                // The boss counts as beaten when no enemy object is left; exits
                                // reopen and the song stops once, guarded by bossDefeated.
                                if (worldObjects.Count(w => w.Enemy)==0)
                                {
                                    foreach (Exit exit in exits)
                                    {
                                        exit.Open(true);
                                    }
                                    bossDefeated = true;
                                    Audio.StopSong(false);
                                }
                            }
                            break;

                    }

                    // Ordinary lock-in uses the same entry rule as the boss event but ends with
                    // lockInEnded; both share lockInBegun, so a boss room that also has lockIn
                    // does not close its exits twice.
                    if (lockIn)
                    {
                        if (!lockInBegun)
                        {
                            if (GameState.Quinn.Pos.X > posX + 24 &&
                                GameState.Quinn.Pos.X < posX + width * TilesWide * 16 - 24)
                            {
                                foreach (Exit exit in exits)
                                {
                                    exit.Close();
                                }
                                lockInBegun = true;
                            }
                            else if (GameState.Quinn.Pos.X < posX + 128)
                            {
                                GameState.Quinn.Walk(10);
                            }
                            else
                            {
                                GameState.Quinn.Walk(-10);
                            }
                        }

                        if (lockInBegun && !lockInEnded)
                        {
                            // Exits reopen once every enemy has been removed, and lockInEnded
                            // keeps this from repeating every frame.
                            if (worldObjects.Where(wo => wo.Enemy).Count() == 0)
                            {
                                foreach (Exit exit in exits)
                                {
                                    exit.Open(true);
                                }
                                lockInEnded = true;
                            }
                        }

                        // Darkness follows exit openness every frame while lockIn is set,
                        // including after the exits reopen.
                        float openness = 0;
                        foreach (Exit exit in exits)
                        {
                            openness += exit.LerpOpen;
                        }

                        // Darkness follows how far the exits are open on average. Two exits, one
                        // half open and one shut, give openness 0.25 and darkness 0.75.
                        openness /= exits.Count;
                        darkness = 1 - openness;
                    }

                    // The start room holds its exits shut until Ready, then keeps asking them to
                    // open each frame.
                    if (startRoom)
                    {
                        if (Ready)
                        {
                            foreach (Exit exit in exits)
                            {
                                exit.Open(true);
                            }
                        }
                        else
                        {
                            foreach (Exit exit in exits)
                            {
                                exit.InstantClose();
                            }
                        }
                    }


                    // Objects queued during the object updates are merged only now, so the list is
                    // not changed while it is walked above; a true value inserts at a random
                    // position instead of appending, which changes where it falls in update order.
                    foreach (KeyValuePair<WorldObject, bool> kvp in worldObjectsToAdd)
                    {
                        if (kvp.Value)
                        {
                            int index = CMath.Random(worldObjects.Count);
                            worldObjects.Insert(index, kvp.Key);
                        }
                        else
                        {
                            worldObjects.Add(kvp.Key);
                        }
                    }
                    worldObjectsToAdd.Clear();

                    // Each frame every surface water tile gets 5 splash updates and 10 rounds of
                    // the two propagation stages; every tile finishes stage 1 before any starts
                    // stage 2.
                    for (int i = 0; i < 5; i++)
                    {

                        foreach (Tile tile in surfaceWaterTiles)
                        {
                            tile.UpdateSplash();
                        }

                        for (int j = 0; j < 2; j++)
                        {
                            foreach (Tile tile in surfaceWaterTiles)
                            {
                                tile.PropagateSplash1();
                            }
                            foreach (Tile tile in surfaceWaterTiles)
                            {
                                tile.PropagateSplash2();
                            }
                        }
                    }
                    // The boss is updated after the room's objects and splashes.
                    if (roomEvent == Events.Boss)
                    { if (boss != null) { boss.Update(); } }
                }

                foreach (Exit exit in exits)
                {
                    exit.Update();
                }
                foreach (PickUp pickUp in pickUps)
                {
                    pickUp.Update();
                }
                // Pickups flagged ToDestroy are dropped after the loop for the same reason as
                // worldObjects above.
                pickUps.RemoveAll(e => e.ToDestroy);

                // Camera pixels over 16 give tiles, taken relative to the room and doubled: a
                // camera at x 320 in a room at tile x 10 gives (20 - 10) / 0.5 = 20.
                backgroundOffset = ((Camera.DisplayPos / 16F) - TilePos) / 0.5F;

                // update particles
                ParticleManager.Manage(particles);

                foreach (BackdropSprite backdropSprite in backdropSprites)
                {
                    backdropSprite.Update();
                }
            }

            public bool AddSign(string text)
            {
                // A sign needs one floor tile with 2 tiles of headroom, from a random side and
                // end; false means nothing was placed and no event set.
                Tile tile = FindAGoodTilePos(FromHor.Random, FromVert.Random,

                WidthTest.One, true, 2);



                if (tile != null)
                {
                    scenery.Add(new SignPost(tile.Pos + new Vector2(8, 0), this, text));
                    SetEvent(Events.InfoSign);
                    return true;
                }
                return false;
            }

            public bool AddChest(Chest.Contents contents)
            {

                Tile tile;
                // With a single exit the search starts from the wall opposite the exit, so the
                // chest lands deep in the room, away from the way in.
                if (exits.Count == 1)
                {
                    tile = FindAGoodTilePos(exits[0].OnRight ? FromHor.Left : FromHor.Right,
                    FromVert.Random, WidthTest.Two, true, 2);
                }
                else
                {
                    tile = FindAGoodTilePos(FromHor.Random, FromVert.Random,
                   WidthTest.Two, true, 2);
                }
                if (tile != null)
                {
                    // The chest is registered in the room's objects, the room's chest list and the
                    // map-wide chest list; ResetWorldObjects clears the first two but not
                    // Map.Chests.
                    Chest chest = new Chest(tile.Pos, contents, this);
                    worldObjects.Add(chest);
                    chests.Add(chest);
                    Map.Chests.Add(chest);
                    SetEvent(Events.Chest);
                    return true;
                }
                return false;
            }

            public void NoLiquid()
            {
                // ResetTiles sets liquidHeight back to 0 at its start, so this value only holds
                // until ResetTiles runs again.
                liquidHeight = 1000;
            }

            public void ResetWorldObjects()
            {
                chests.Clear();
                worldObjects.Clear();
                worldObjectsToAdd.Clear();
                scenery.Clear();
            }


            /// <summary>
            /// Rebuilds every tile's solidity and water state. The water line starts just below the
            /// lowest exit floor, gets a random theme amount added, and rows with a larger y index
            /// than it become water; noWater moves it far below the room.
            /// </summary>
            public void ResetTiles(bool noWater)
            {
                SetFloorHeight();
                // surface of the water height
                liquidHeight = 0;


                bool exitLeft = false;
                bool exitRight = false;
                warpPad = null;

                foreach (Exit exit in exits)
                {
                    // An exit on screen row Y has its floor at (Y + 1) * TilesHigh - BaseHeight;
                    // with Y 0 and BaseHeight 3 the water line becomes at least TilesHigh - 2, one
                    // row under that floor.
                    int exitHeight = (((exit.Y + 1) * TilesHigh));
                    exitHeight -= exit.BaseHeight;
                    if (liquidHeight < exitHeight + 1)
                    {
                        liquidHeight = exitHeight + 1;
                    }
                    if (exit.OnRight)
                    {
                        exitRight = true;
                    }
                    else
                    {
                        exitLeft = true;
                    }
                }

                Theme theme = themeOverride == null ? section.Theme : themeOverride;
                liquidHeight += theme.AddRandomLiquidHeight(this);

                if (noWater)
                {
                    liquidHeight = 100000;
                }
                foreach (KeyValuePair<Coord, Tile> tile in tiles)
                {
                    bool solid = false;
                    bool partOfStandardMapGrid = true;
                    short tx = tile.Value.X;
                    short ty = tile.Value.Y;
                    // The first and last real columns become solid when the room has a ceiling or
                    // an exit on that side.
                    if (((exitLeft || HasCeiling) && tx <= 0) ||
                        ((exitRight || HasCeiling) && tx >= width * TilesWide - 1))
                    {
                        solid = true;
                    }
                    // The extra border columns, and row -1 in rooms with a ceiling, are marked
                    // solid and kept out of the standard grid.
                    if ((tx == -1 || tx == width * TilesWide) || (hasCeiling && ty == -1))
                    {
                        solid = true;
                        partOfStandardMapGrid = false;
                    }
                    // Every row above 0 is then forced non-solid, overriding the two border rules
                    // above for those rows; partOfStandardMapGrid keeps whatever they set.
                    if (ty < 0)
                    {
                        solid = false;
                    }
                    tile.Value.Reset(solid, partOfStandardMapGrid, ty > liquidHeight,
                        liquidHeight);
                }
            }

            /// <summary>
            /// Replaces the tile dictionary with one covering a one-tile border left, right and
            /// below plus 16 rows above the room. Keys are absolute map coordinates, while each
            /// Tile gets its room-relative x and y and a flag for the rows above.
            /// </summary>
            private void FillWithTiles()
            {
                tiles = new Dictionary<Coord, Tile>();

                int fromX = coordX * TilesWide;
                int fromY = coordY * TilesHigh;

                for (int x = -1; x < width * TilesWide + 1; x++)
                {
                    for (int y = -16; y < height * TilesHigh + 1; y++)
                    {
                            tiles.Add(new Coord(x + fromX, y + fromY), 
                                new Tile(x, y, this, y<0));
                    }
                }

                // Neighbours are linked only after every tile exists, because each tile looks its
                // neighbours up in the finished dictionary.
                foreach (Tile tile in tiles.Values)
                {
                    tile.SetNeighbours();
                }
            }

            public bool HasExit(int x, int y, bool onRight)
            {
                // Matches on screen coordinates and side together, so an exit on the other wall of
                // the same screen does not count.
                return exits.Exists(e => e.OnRight == onRight && e.X == x && e.Y == y);
            }
        }
    }
}

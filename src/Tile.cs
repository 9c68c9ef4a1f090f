/*
 * Declares the tile-related enums and constants of the nested Map.Room.Tile types, one breakable
 * wall object, and SurroundingTiles, a snapshot of a tile's eight neighbours. DestroyableWall
 * reacts to a hit by clearing its tile's primary solidity, removing itself, asking the room to
 * reconfigure the ring of tiles around it, and dropping pickups chosen by attack type.
 * SurroundingTiles reads the tile's neighbour links once, at construction, into boolean flags. Its
 * many properties are fixed combinations of those flags, used to ask about shape. A neighbour that
 * is missing counts as occupied, but never as water or spikes.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using SelveNor;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    public static partial class Map
    {
        public partial class Room
        {
            public enum Events : int { None, Warp, Chest, KeyChest, Boss, FinalRoom, Secret, InfoSign }

            public enum FromHor : int { Left, Right, Random }
            public enum FromVert : int { Top, Bottom, Random }

            public enum WidthTest : int { One, Two, Three, Four }

            public enum AccessFrom : int { Irrelevant, Top, Bottom }

            public partial class Tile
            {
                public enum CreationMethod : byte
                {
                    FromString, Floater, StepFloater, SolidifyInaccessible, CentralStep, Floor, Ceiling, Curious1, Hill, HillCeiling, ExitStep, CornerSlopeUp, CornerSlopeDown, StepUpSlopes, MissingExitStep, EdgeBarrier, RemoveThinGap, InvisibleSolid
                };

                public enum ErrorType : byte { None, Jump }

                public enum CornerType : byte { None, TopLeft, TopRight, BottomLeft, BottomRight };
                public enum SlopeType : byte { None, TopLeft, TopRight, BottomLeft, BottomRight };
                public enum SpriteType : byte { Primary, PrimaryBackground }

                /// <summary>
                /// Edge length of a square tile in world units; it matches the factor 16 that
                /// WarpPad uses to turn tile positions into positions.
                /// </summary>
                public const int Size = 16;

                public partial class DestroyableWall : WorldObject
                {
                    /// <summary>
                    /// The order matters: solidity is cleared before ConfigureTiles, so the eight
                    /// surrounding tiles are reconfigured against the opened space. The method
                    /// always reports HitType.Hit, whatever the attack type.
                    /// </summary>
                    public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
                    {
                        tile.primarySolid = false;
                        ReadyToRemove(false);

                        Audio.Play("rockbreak", this);
                        // The diagonal entries are reached through the up and down links, so those
                        // links are dereferenced here.
                        room.ConfigureTiles(new List<Tile>() { tile.upTile, tile.downTile, tile.leftTile, tile.rightTile, tile.upTile.leftTile, tile.upTile.rightTile, tile.downTile.leftTile, tile.downTile.rightTile });
                        // Pickups appear 4 units left of the tile when the rightWall field is set;
                        // otherwise they appear 20 units right of it, which is one tile width plus
                        // 4.
                        var posPickUp = tile.rightWall ? tile.pos + new Vector2(-4, 0) : tile.pos + new Vector2(20, 0);

                        // The attack type picks the reward: a normal hit gives one of three random
                        // drops, lightning gives 15 or more seeds, ice gives at least 3 gems, and
                        // fire gives one health pickup.
                        switch (attackType)
                        {
                            case AttackType.Normal:
                                int ran = CMath.Random(3);
                                switch (ran)
                                {
                                    case 0:
                                        for (int i = 0; i < 8; i++)
                                            room.AddPickUp(1, PickUp.Types.Seed, posPickUp, GetAVelocity());
                                        break;
                                    case 1:
                                        // The loop bound calls CMath.Random again on each pass, so
                                        // the number of gems is decided as the loop runs.
                                        for (int i = 0; i <= CMath.Random(3); i++)
                                            room.AddPickUp(1, PickUp.Types.Gem, posPickUp, GetAVelocity());
                                        break;
                                    case 2:
                                        room.AddPickUp(1, PickUp.Types.Health, posPickUp, GetAVelocity());
                                        break;
                                }
                                break;
                            case AttackType.Lightning:
                                for (int i = 0; i < 15 + CMath.Random(15); i++)
                                    room.AddPickUp(1, PickUp.Types.Seed, posPickUp, GetAVelocity());
                                break;
                            case AttackType.Ice:
                                for (int i = 0; i < 3 + CMath.Random(2); i++)
                                    room.AddPickUp(1, PickUp.Types.Gem, posPickUp, GetAVelocity());
                                break;
                            case AttackType.Fire:
                                for (int i = 0; i < 1; i++)
                                    room.AddPickUp(1, PickUp.Types.Health, posPickUp, GetAVelocity());
                                break;
                        }

                        // The burst effect is queued through AddWorldObjectWithDelay instead of
                        // being added straight away.
                        room.AddWorldObjectWithDelay(new EnemyBurst(pos, room, 24, true));
                        return HitType.Hit;
                    }

                    /// <summary>
                    /// The horizontal speed is 2 × (0.3 + r/100), with r from CMath.Random(50); it
                    /// is negated when the RightWall property is set, so drops fly away from the
                    /// wall side. The vertical part, -0.2 - r/100, always starts upward.
                    /// </summary>
                    Vector2 GetAVelocity()
                    {
                        return new Vector2((0.3f + CMath.Random(50) / 100f) * (tile.RightWall ? -2 : 2), -0.2f - CMath.Random(20) / 100f);
                    }

                    protected override void DrawI() { }
                }
            }

            public class SurroundingTiles
            {
                /// <summary>
                /// These are true only when that orthogonal neighbour exists, is not solid and is
                /// water.
                /// </summary>
                bool waterAbove;
                bool waterLeft;
                bool waterRight;
                bool waterBelow;
                /// <summary>
                /// Occupancy of the eight neighbours for the chosen sprite layer; a missing
                /// neighbour sets its flag to true.
                /// </summary>
                bool left;
                bool right;
                bool above;
                bool below;
                bool aboveLeft;
                bool aboveRight;
                bool belowLeft;
                bool belowRight;
                /// <summary>
                /// Only the two lower diagonals are checked for spikes.
                /// </summary>
                bool belowLeftSpikes;
                bool belowRightSpikes;

                /// <summary>
                /// An edge tile can never be AllWater, because a missing neighbour is not water.
                /// </summary>
                public bool AllWater { get { return waterAbove && waterBelow && waterLeft && waterRight; } }

                public bool WaterBelow { get { return waterBelow; } }

                public bool WaterBelowLeftRight { get { return waterBelow && waterLeft && waterRight; } }

                public bool WaterLeftRight { get { return waterLeft && waterRight; } }

                public bool Left { get { return left; } }
                public bool Right { get { return right; } }
                public bool Above { get { return above; } }
                public bool Below { get { return below; } }

                public bool BelowLeft { get { return belowLeft; } }
                public bool BelowRight { get { return belowRight; } }
                public bool AboveLeft { get { return aboveLeft; } }
                public bool AboveRight { get { return aboveRight; } }

                public bool BelowLeftSpikes { get { return belowLeftSpikes; } }
                public bool BelowRightSpikes { get { return belowRightSpikes; } }

                /// <summary>
                /// True when any orthogonal neighbour is open; it is the negation of
                /// AllAdjacentTiles.
                /// </summary>
                public bool AtLeastOneAdjacentSpace { get { return (!left || !right || !above || !below); } }
                public bool AtLeastOneDiagonalSpace { get { return (!aboveLeft || !aboveRight || !belowLeft || !belowRight); } }
                public bool AllAdjacentTiles { get { return (left && right && above && below); } }
                public bool AllAdjacentClear { get { return (!left && !right && !above && !below); } }
                /// <summary>
                /// Each XClear name lists exactly the open sides, and every other orthogonal side
                /// must be occupied; for example, AboveRightClear means above and right are open
                /// while below and left are occupied.
                /// </summary>
                public bool AboveOnlyClear { get { return !above && below && left && right; } }
                public bool BelowOnlyClear { get { return above && !below && left && right; } }
                public bool LeftOnlyClear { get { return above && below && !left && right; } }
                public bool RightOnlyClear { get { return above && below && left && !right; } }
                public bool AboveRightClear { get { return !above && below && left && !right; } }
                public bool AboveLeftClear { get { return !above && below && !left && right; } }
                public bool BelowRightClear { get { return above && !below && left && !right; } }
                public bool BelowLeftClear { get { return above && !below && !left && right; } }
                public bool LeftRightClear { get { return above && below && !left && !right; } }
                public bool AboveBelowClear { get { return !above && !below && left && right; } }
                public bool LeftRightAboveClear { get { return !above && below && !left && !right; } }
                public bool LeftRightBelowClear { get { return above && !below && !left && !right; } }
                public bool AboveBelowLeftClear { get { return !above && !below && !left && right; } }
                public bool AboveBelowRightClear { get { return !above && !below && left && !right; } }

                /// <summary>
                /// All four orthogonal neighbours are occupied and both lower diagonals are open,
                /// so the tile below stands as a one-wide column; the other three Pillar properties
                /// apply the same test to the other sides.
                /// </summary>
                public bool TopOfPillar { get { return above && below && left && right && !belowLeft && !belowRight; } }
                public bool BottomOfPillar { get { return above && below && left && right && !aboveLeft && !aboveRight; } }
                public bool LeftOfPillar { get { return above && below && left && right && !aboveRight && !belowRight; } }
                public bool RightOfPillar { get { return above && below && left && right && !aboveLeft && !belowLeft; } }

                /// <summary>
                /// Single diagonal tests, true when that corner neighbour is open.
                /// </summary>
                public bool TLClear { get { return !aboveLeft; } }
                public bool TRClear { get { return !aboveRight; } }
                public bool BLClear { get { return !belowLeft; } }
                public bool BRClear { get { return !belowRight; } }

                /// <summary>
                /// Exactly one orthogonal neighbour is occupied. Example: only below occupied gives
                /// true; below and left occupied gives false; none occupied gives false.
                /// </summary>
                public bool OneSideSolid
                {
                    get
                    {
                        return (above && !below && !left && !right) || (!above && below && !left && !right) ||
                            (!above && !below && left && !right) || (!above && !below && !left && right);
                    }
                }

                /// <summary>
                /// The type selects which flag counts as occupied: PrimarySolid for Primary, or
                /// PrimaryBackground for the background layer. This lets the same shape queries
                /// serve both sprite layers.
                /// </summary>
                public SurroundingTiles(Tile tile, Tile.SpriteType type)
                {
                    Tile upTile = tile.upTile;
                    Tile downTile = tile.downTile;
                    Tile leftTile = tile.leftTile;
                    Tile rightTile = tile.rightTile;

                    // Diagonals are reached through the vertical neighbour; when that neighbour is
                    // missing, the diagonal is null and so counts as occupied.
                    Tile upLeftTile = upTile == null ? null : upTile.leftTile;
                    Tile upRightTile = upTile == null ? null : upTile.rightTile;
                    Tile downLeftTile = downTile == null ? null : downTile.leftTile;
                    Tile downRightTile = downTile == null ? null : downTile.rightTile;

                    waterAbove = upTile != null && !upTile.Solid && upTile.Water;
                    waterBelow = downTile != null && !downTile.Solid && downTile.Water;
                    waterLeft = leftTile != null && !leftTile.Solid && leftTile.Water;
                    waterRight = rightTile != null && !rightTile.Solid && rightTile.Water;

                    switch (type)
                    {
                        case Tile.SpriteType.Primary:
                            if (leftTile == null || leftTile.PrimarySolid) left = true;
                            if (rightTile == null || rightTile.PrimarySolid) right = true;
                            if (upTile == null || upTile.PrimarySolid) above = true;
                            if (downTile == null || downTile.PrimarySolid) below = true;
                            if (upLeftTile == null || upLeftTile.PrimarySolid) aboveLeft = true;
                            if (upRightTile == null || upRightTile.PrimarySolid) aboveRight = true;
                            if (downLeftTile == null || downLeftTile.PrimarySolid) belowLeft = true;
                            if (downRightTile == null || downRightTile.PrimarySolid) belowRight = true;
                            break;
                        case Tile.SpriteType.PrimaryBackground:
                            if (leftTile == null || leftTile.PrimaryBackground) left = true;
                            if (rightTile == null || rightTile.PrimaryBackground) right = true;
                            if (upTile == null || upTile.PrimaryBackground) above = true;
                            if (downTile == null || downTile.PrimaryBackground) below = true;
                            if (upLeftTile == null || upLeftTile.PrimaryBackground) aboveLeft = true;
                            if (upRightTile == null || upRightTile.PrimaryBackground) aboveRight = true;
                            if (downLeftTile == null || downLeftTile.PrimaryBackground) belowLeft = true;
                            if (downRightTile == null || downRightTile.PrimaryBackground) belowRight = true;
                            break;
                    }

                    if (downLeftTile != null && downLeftTile.HasSpikes) belowLeftSpikes = true;
                    if (downRightTile != null && downRightTile.HasSpikes) belowRightSpikes = true;
                }
            }
        }
    }
}

/*
 * Runs a flying squirrel enemy that shuttles along a horizontal corridor. At a wall it perches,
 * waits, climbs while launching, turns round and flies to the opposite wall, easing back to its
 * starting height. A hit kills it, while ice freezes it so it falls until it lands; either way it
 * then bursts into smoke and drops two seeds. Touching Quinn deals one point of damage with a
 * small push.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class FlyingSquirrel : WorldObject
    {
        enum Action
        {
            Waiting,
            Flying,
            Landing,
        }

        Action action;
        Vector2 idlePos;

        int wait;
        int baseY;

        bool direction;
        bool dead;

        Sprite sprite;

        public FlyingSquirrel(Vector2 pos, Map.Room room)
            : base(pos+new Vector2(0,16), room)
        {
            List<Map.Room.Tile> tiles = new List<Map.Room.Tile>();

            // Collects the run of non-solid tiles from the spawn tile rightward, stopping at a
            // solid tile or when no tile follows. The squirrel is placed at the centre of a random
            // one.
            for (Map.Room.Tile t = room.GetTileFromPos(pos); t != null && !t.Solid; t = t.rightTile)
            {
                tiles.Add(t);
            }

            if (tiles.Count == 0)
            {
                ReadyToRemove(false);
            }
            else
            {
                pos = tiles[CMath.Random(tiles.Count)].Pos + new Vector2(8);
                this.pos = pos;
                idlePos = pos;

                sprite = new Sprite(new Rectangle(448, 1552, 48, 48), true, Graphics.Layer.Enemies, true);
                sprite.AddAnimation("fly", new Rectangle(592, 1552, 48, 48), 4, 0.1f, true);
                sprite.AddAnimation("land", new Rectangle(448, 1552, 48, 48), 3, 0.2f, false);
                sprite.AddAnimation("launch", new Rectangle(592, 1456, 48, 48), 4, 0.15f, false);
                sprite.AddAnimation("flyStart", new Rectangle(784, 1456, 48, 48), 2, 0.2f, false);
                sprite.SetAnimation("land");
                sprite.Update(pos, Frozen);

                SetEnemy(true);
                SetSize(16, 16, 0, false);
                SetHitBox(-8, -8, 16, 16);

                direction = CMath.ChanceIn(2);
                // baseY is the cruising height that flight eases back to, and the height at which
                // wall checks are made.
                baseY = (int)pos.Y;

                action = Action.Waiting;
                wait = 50;
            }
        }

        protected override void UpdateI()
        {
            if (!NoControl)
            {
                if (dead)
                {
                    ReadyToRemove(true);

                    room.AddScenery(new EnemyBurst(pos, room, 24, true));
                    room.AddPickUp(2, PickUp.Types.Seed, pos);
                    return;
                }
                else if (Frozen)
                {
                    // While frozen it falls with 0.1 gravity, stopping acceleration near 4 per
                    // update. It is marked dead on meeting solid ground 16 pixels below or passing
                    // the room's bottom.
                    if (velocity.Y < 4)
                        velocity.Y += 0.1f;
                    pos.Y += velocity.Y;

                    if (room.GetTileFromPos(pos + new Vector2(0, 16)).Solid || pos.Y > room.PosYBottom)
                        dead = true;
                }
                else
                {

                    // Probes 22 pixels ahead at baseY; a solid point there means a wall has been
                    // reached, and the perch-and-turn sequence runs.
                    if (room.IsPosSolid(new Vector2(pos.X, baseY) + new Vector2(direction ? 22 : -22, 0)))
                    {
                        // wait acts as a state: 0 means just arrived (play land, set 50) and above
                        // 1 counts down. At 1 it launches, climbing 1 pixel per update until the
                        // launch animation ends, then flips direction, resets to 0 and starts
                        // flying.
                        if (wait == 0)
                        {
                            sprite.SetAnimation("land");
                            wait = 50;
                        }
                        else if (wait > 1)
                            wait--;
                        if (wait == 1)
                        {
                            if (sprite.CurrentAnimation.Name != "launch")
                            {
                                sprite.SetAnimation("launch");
                            }
                            else
                            {
                                pos.Y--;
                                if (sprite.AnimationEnded())
                                {
                                    direction = !direction;
                                    wait = 0;
                                    sprite.SetAnimation("flyStart");
                                }
                            }
                        }
                    }
                    else
                    {
                        if (sprite.AnimationEnded("flyStart"))
                            sprite.SetAnimation("fly");
                            // Moves 1.5 pixels per update in the facing direction on every update
                            // with no wall ahead.
                            pos.X += direction ? 1.5f : -1.5f;

                        if (sprite.CurrentAnimation.Name == "fly")
                            pos.Y += (baseY - pos.Y) / 20;
                    }
                }
                sprite.Update(pos, Frozen);
                sprite.SetSpriteEffect(direction ? SpriteEffects.FlipHorizontally : SpriteEffects.None);

                if (GameState.Quinn.Collision(HitBoxFromPos))
                {
                    // The knockback has length 0.5 along the angle from the squirrel to Quinn.
                    GameState.Quinn.Hit(this, CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(pos, GameState.Quinn.Pos), 0.5f), 1, AttackType.Normal);
                }
            }
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            //Destroyed by anything
            if (!dead)
            {
                Flash();

                // Ice returns before dead is set, so the frozen fall decides when it dies.
                if (AttackType.Ice == attackType)
                {
                    Freeze(10);
                    return HitType.Hit;
                }
                else if (AttackType.Lightning == attackType)
                {
                    Electric();
                }

                // With NoControl set, updates are skipped, so the burst and seed drop happen on
                // the first update after control returns.
                dead = true;
                SetNoControl();

                return HitType.Hit;
            }
            else
                return HitType.PassThrough;
        }

        protected override void DrawI()
        {
            sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
        }
    }
}

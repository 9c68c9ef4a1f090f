/*
 * Enemy that hangs from a ceiling, drops when the player passes beneath it, and then patrols the
 * floor. UpdateI drives a state machine over Action. The ceiling states poll CheckForAttack,
 * Dropping runs DropUpdate until landing and then switches to Flip, Flip hands over to
 * FloorWalking, and FloorWalking and Turning alternate at walls or ledges. Hit lowers health and
 * stuns the crab, and UpdateI removes it with an explosion and seed pick-ups once health reaches
 * zero. Freezing makes a ceiling crab fall, and a frozen crab that lands is destroyed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Eagle_Island
{
    class CeilingCrab : WorldObject
    {
        private enum Action
        {
            CeilingWaiting,
            CeilingWalking,
            Dropping,
            Flip,
            FloorWalking,
            Turning
        }

        private Action action;
        private bool facingRight;
        private float animWalk;
        private float animDropping;
        private float turnLerp;

        private Sprite sprite;
        private bool dead;
        private int health;

        /// <summary>
        /// Tile spots where this enemy can be placed, returned as a new list on every call.
        /// </summary>
        public static List<TilePositionType> PositionTypes
        {
            get
            {
                return new List<TilePositionType>() {
                TilePositionType.CeilingHigh,
                TilePositionType.CeilingTunnel
                };
            }
        }

        public CeilingCrab(Vector2 pos, Map.Room room) : base(pos, room)
        {
            this.pos.Y -= 4;

            sprite = new Sprite(new Rectangle(0, 1856, 32, 32), true, Graphics.Layer.Enemies);

            SetSize(24, 24);

            SetEnemy(true);

            // ChanceIn(2) picks either starting direction with even odds.
            facingRight = CMath.ChanceIn(2);
            // Three hits of damage 1 destroy it.
            health = 3;
        }

        protected override void UpdateI()
        {
            // While the crab is stunned by a hit, death, movement and contact damage all wait;
            // only the sprite position is refreshed.
            if (!NoControl)
            {
                // Death is handled here rather than in Hit, so it waits until the stun ends. The
                // early return skips sprite.SetPos because the object is being removed.
                if (health <= 0)
                {
                    room.AddWorldObjectWithDelay(new Explosion(Explosion.Type.Explosion, pos, room));
                    room.AddPickUp(3, PickUp.Types.Seed, pos);
                    ReadyToRemove(true);
                    return;
                }

                if (Frozen)
                {
                    FrozenUpdate();
                }
                else
                {
                    switch (action)
                    {
                        case Action.CeilingWaiting:

                            // Roughly one update in a hundred starts a patrol, and the walk below
                            // stops with the same odds.
                            if (CMath.ChanceIn(100))
                            {
                                action = Action.CeilingWalking;
                            }

                            sprite.SetSpriteRectX(0);
                            CheckForAttack();

                            break;
                        case Action.CeilingWalking:
                            {
                                // To keep walking, it needs solid ceiling 16 px ahead and 16 px
                                // up, plus open space 16 px ahead at its own height; otherwise it
                                // turns round.
                                Vector2 sideHigh = pos + new Vector2(facingRight ? 16 : -16, -16),
                                        sideLow = pos + new Vector2(facingRight ? 16 : -16, 0);

                                if (room.IsPosSolid(sideHigh) && !room.IsPosSolid(sideLow))
                                {
                                    pos.X += (facingRight ? 0.4f : -0.4f);
                                }
                                else
                                {
                                    facingRight = !facingRight;
                                }

                                // animWalk cycles within (0, 3], which picks frames at 32, 64 and
                                // 96 px across the sheet.
                                animWalk += 0.2f;
                                if (animWalk > 3)
                                    animWalk -= 3;

                                sprite.SetSpriteRectX(32 + ((int)animWalk * 32));
                                sprite.SetSpriteEffect(facingRight ? SpriteEffects.None : SpriteEffects.FlipHorizontally);

                                if (CMath.ChanceIn(100))
                                {
                                    action = Action.CeilingWaiting;
                                }

                                CheckForAttack();

                                break;
                            }
                        case Action.Dropping:

                            DropUpdate();

                            break;
                        case Action.Flip:

                            // Flip continues from the animDropping value of 6 left by the landing.
                            // It steps 0.1 per update through frames at x 320 to 448, about fifty
                            // updates, before walking in the reversed direction.
                            if (animDropping < 11.0f)
                                animDropping += 0.1f;

                            if (animDropping >= 10.9)
                            {
                                action = Action.FloorWalking;
                                facingRight = !facingRight;
                            }

                            sprite.SetSpriteRectX(128 + ((int)animDropping * 32));

                            break;
                        case Action.FloorWalking:
                            {
                                // Ahead by 8 px there must be open space at body height and solid
                                // ground 24 px down. A wall or a ledge sends it into Turning, with
                                // turnLerp starting at 1 when facing right and 0 when facing left.
                                Vector2 floorSide = pos + new Vector2(facingRight ? 16 : -16, 24),
                                        wallSideTop = pos + new Vector2(facingRight ? 8 : -8, 0),
                                        wallSideBottom = pos + new Vector2(facingRight ? 8 : -8, 24);

                                if (!room.IsPosSolid(wallSideTop) && room.IsPosSolid(wallSideBottom))
                                    pos.X += facingRight ? 0.6f : -0.6f;
                                else
                                {
                                    turnLerp = (facingRight ? 1 : 0);
                                    action = Action.Turning;
                                    // This break leaves the switch, so the surface snap and walk
                                    // animation are skipped on the update that starts a turn.
                                    break;
                                }

                                // Keeps the crab 12 px above whatever surface is under it.
                                pos.Y = room.GetSurfacePos(pos).Y - 12;

                                animWalk += 0.2f;
                                if (animWalk > 3)
                                    animWalk -= 3;

                                sprite.SetSpriteRectX(480 + ((int)animWalk * 32));
                                // Floor frames use the opposite flip sense from the ceiling
                                // frames: FlipHorizontally when facing right.
                                sprite.SetSpriteEffect(facingRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None);

                                break;
                            }
                        case Action.Turning:

                            // turnLerp moves 0.05 per update toward the far end, so a turn lasts
                            // about 20 updates. floor(turnLerp × 2) picks frame 576, 608, or 640
                            // only at exactly 1.
                            if (facingRight)
                            {
                                if (turnLerp > 0.0f)
                                    turnLerp -= 0.05f;

                                if (turnLerp <= 0.0f)
                                {
                                    turnLerp = 0;
                                    facingRight = !facingRight;
                                    action = Action.FloorWalking;
                                }
                            }
                            else
                            {
                                if (turnLerp < 1.0f)
                                    turnLerp += 0.05f;

                                if (turnLerp >= 1.0f)
                                {
                                    turnLerp = 1;
                                    facingRight = !facingRight;
                                    action = Action.FloorWalking;
                                }
                            }

                            sprite.SetSpriteRectX(576 + ((int)Math.Floor(turnLerp * 2) * 32));
                            sprite.SetSpriteEffect(SpriteEffects.None);

                            break;
                    }

                    // Contact deals 1 damage to the player with a 0.5 push pointing from the crab
                    // toward the player.
                    if (GameState.Quinn.Collision(HitBoxFromPos))
                    {
                        GameState.Quinn.Hit(this, CMath.SinCosPos(Vector2.Zero,
                                                                  CMath.AngleVectors(pos, GameState.Quinn.Pos),
                                                                  0.5f), 1, AttackType.Normal);
                    }
                }
            }

            sprite.SetPos(pos);
        }

        private void DropUpdate()
        {
            // Drop frames advance 0.2 per update; past 6 they jump back 2, looping frames 4 and 5
            // (x 256 and 288) during the fall.
            if (!Frozen)
            {
                animDropping += 0.2f;
                if (animDropping > 6.0f)
                    animDropping -= 2;

                sprite.SetSpriteRectX(128 + ((int)animDropping * 32));
            }

            // Falling waits until the wind-up reaches frame 5, except when frozen, which starts
            // the fall at once. Speed grows 0.5 per update up to 6 px.
            if (Frozen || animDropping >= 5)
            {
                if (velocity.Y < 6)
                    velocity.Y += 0.5f;
            }

            pos.Y += velocity.Y;

            // Landing is tested 8 px below the crab's position.
            if (room.IsPosSolid(pos + new Vector2(0, 8)))
            {
                if (!Frozen)
                {
                    // Snaps to the surface only when a tile exists 16 px down.
                    if (room.GetTileFromPos(pos + new Vector2(0, 16)) != null)
                    {
                        pos.Y = room.GetSurfacePos(pos).Y - 12;
                    }

                    // Leaves animDropping at 6 so Flip continues the animation from there.
                    animDropping = 6;
                    Camera.ShakeY(8);

                    for (int i = 0; i < 50; i++)
                    {
                        ParticleManager.Create(pos + new Vector2(0, 12), Particle.Type.BlueMud, room);
                        ParticleManager.LaunchCurrent(0.25f);
                    }

                    Audio.Play("enemy_impact", this);

                    room.AddWorldObjectWithDelay(new Explosion(Explosion.Type.GroundImpact, pos + new Vector2(0, 12), room));

                    action = Action.Flip;
                }
                else
                {
                    // A frozen crab that lands loses all health, so the next UpdateI with control
                    // removes it.
                    health = 0;
                }
            }
        }

        private void FrozenUpdate()
        {
            // Only the ceiling states start a fall. A frozen crab in any floor state simply stays
            // still, because the state switch doesn't run while frozen.
            if (action == Action.CeilingWaiting || action == Action.CeilingWalking)
            {
                action = Action.Dropping;
            }

            if (action == Action.Dropping)
                DropUpdate();
        }

        private void CheckForAttack()
        {
            // The player must be within 24 px either side and below the crab, meaning a larger Y.
            if (GameState.Quinn.Pos.X > pos.X - 24 &&
                GameState.Quinn.Pos.X < pos.X + 24 &&
                GameState.Quinn.Pos.Y > pos.Y)
            {
                action = Action.Dropping;
            }
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            // Hits during a stun or after death pass through, so damage cannot stack within one
            // stun.
            if (!NoControl && health > 0)
            {
                if (attackType == AttackType.Ice)
                {
                    // Freeze and Electric are added on top of the usual flash and stun below.
                    Freeze(1.0f);
                }
                else if (attackType == AttackType.Lightning)
                {
                    Electric();
                }

                Flash();
                SetNoControl();

                health -= damage;
                return HitType.Hit;
            }

            return HitType.PassThrough;
        }

        protected override void DrawI()
        {
            sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
        }
    }
}

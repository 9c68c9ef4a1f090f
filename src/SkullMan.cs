/*
 * A burrowing enemy that moves between four modes. It starts Underground, hidden and immune to
 * hits. It bursts out in Launch with an upward jump, then runs the Normal ground behaviour of
 * chasing or fleeing Quinn. The tough variant may Dive back into the ground after a jump peaks.
 * SetMode carries each mode's entry effects, and the panic counter picks between TrackPlayer and
 * EscapePlayer, so being hit or touching Quinn makes it flee for a while. Both movement helpers
 * watch GameState.Chickie through KojiAttacking and KojiPreppingAttack to jump aside. Each tough
 * launch also throws twelve Rock objects.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
    {
    class SkullMan : WorldObject
        {
        /// <summary>
        /// A thrown rock under physics that shatters on any wall, ceiling or floor contact, or
        /// after a hit on Quinn lands.
        /// </summary>
        class Rock : WorldObject
            {
            Sprite sprite;

            public Rock(Vector2 pos, Map.Room room, Vector2 velocity)
                : base(pos, room)
                {
                this.velocity = velocity;

                sprite = new Sprite(true, Graphics.Layer.Enemies, Graphics.Textures["b"]);
                sprite.AddAnimation("spin", new Rectangle(0, 1968, 16, 16), 3, 0.2f, true);
                sprite.SetAnimation("spin");

                SetPhysics(6f);
                SetSize(10, 10);

                SetEnemy(true);
                }


            public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
                {
                // Ice freezes the rock for 5 and leaves it intact. Lightning destroys it and
                // reports Hit, and any other attack destroys it and reports Stun.
                if (attackType == AttackType.Ice)
                    {
                    Freeze(5f);
                    // The rock loses its sideways flight.
                    this.velocity.X = 0;
                    return HitType.Hit;
                    }

                if(attackType == AttackType.Lightning)
                    {
                    Destroy();
                    return HitType.Hit;
                    }

                Destroy();
                return HitType.Stun;
                }


            protected override void UpdateI()
                {
                sprite.Update(pos, false);

                if (HitWall || HitCeiling || HitFloor)
                    Destroy();

                else if (GameState.Quinn.Collision(HitBoxFromPos) && GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal) != HitType.PassThrough)
                    Destroy();
                }


            /// <summary>
            /// Removes the rock with a delayed slow burst, twenty mud particles launched at 3, and
            /// a breaking sound.
            /// </summary>
            public void Destroy()
                {
                ReadyToRemove(false);
                room.AddWorldObjectWithDelay(new EnemyBurst(pos, room, 16, true, EnemyBurst.Speeds.Slow));

                for(int a = 0;a<20;a++)
                    {
                    ParticleManager.Create(pos, Particle.Type.Mud, room);
                    ParticleManager.LaunchCurrent(3f);
                    }

                Audio.Play("mole_rockbreak", this);
                }


            protected override void DrawI()
                {
                sprite.AddToQueue();
                }
            }

        enum Modes { Normal, Dive, Underground, Launch };

        Modes mode;

        int health;
        /// <summary>
        /// Updates left to flee Quinn; 0 means the enemy tracks Quinn instead.
        /// </summary>
        int panic;
        /// <summary>
        /// Countdown of updates until the enemy launches out of the ground.
        /// </summary>
        int underground;
        Sprite sprite;
        /// <summary>
        /// Quinn's position at the last hit, checked when panic runs out to decide whether to keep
        /// fleeing.
        /// </summary>
        Vector2 playersLastPosition;
        bool toughOne;
        float animIdle;
        float animWalk;
        float animDive;


        public SkullMan(Vector2 pos, Map.Room room, bool toughOne)
            : base(pos, room)
            {
            this.toughOne = toughOne;
            if (toughOne)
                sprite = new Sprite(new Rectangle(0, 1776, 48, 48), true, Graphics.Layer.Enemies, Graphics.Textures["b"]);
            else
                sprite = new Sprite(new Rectangle(0, 1872, 48, 48), true, Graphics.Layer.Enemies, Graphics.Textures["b"]);

            SetPhysics(6);

            SetSize(10, 26);
            sprite.SetOrigin(new Vector2(23, 31));
            // The tough variant gets larger walk values than the normal one.
            if (toughOne)
                SetWalkSpeed(0.08f, 2.8f);
            else
                SetWalkSpeed(0.06f, 2.5f);

            SetEnemy(true);

            // The enemy begins buried, and its first emergence waits 200 plus a random amount.
            // Later burrows wait a fixed 120.
            health = 8;
            panic = 30;
            mode = Modes.Underground;
            underground = 200 + CMath.Random(50);
            }


        protected override void UpdateI()
            {
            // The sprite follows pos in every mode, including while buried and undrawn.
            sprite.SetPos(pos);

            // Defeat drops 15 seeds, 4 gems and 1 health pickup, then removes the enemy with a
            // burst.
            if (health <= 0)
                {
                room.AddPickUp(15, PickUp.Types.Seed, pos);
                room.AddPickUp(4, PickUp.Types.Gem, pos);
                room.AddPickUp(1, PickUp.Types.Health, pos);
                ReadyToRemove(true);
                room.AddScenery(new EnemyBurst(pos, room, 32, true));
                }
            else
                {
                // While frozen the mode logic pauses and Walk(0) stops walking, but the mode
                // itself is kept.
                if (!Frozen)
                    {
                    switch (mode)
                        {
                        case Modes.Normal:
                            {
                            if (panic == 0)
                                TrackPlayer();
                            else
                                {
                                // When the flight ends, fleeing extends by one update at a time
                                // while Quinn is still within 128 of the last hit position and
                                // more than 192 from the enemy. For example, a hit at x 100, Quinn
                                // now at 150 and the enemy at 400 gives 50 and 250, so it keeps
                                // fleeing. The final frame also turns it toward Quinn.
                                panic--;
                                EscapePlayer();
                                if (panic == 0)
                                    {
                                    if (Vector2.Distance(playersLastPosition, GameState.Quinn.Pos) < 128 && Vector2.Distance(GameState.Quinn.Pos, pos) > 192)
                                        panic = 1;
                                    sprite.SetSpriteEffect(GameState.Quinn.Pos.X < pos.X? SpriteEffects.FlipHorizontally : SpriteEffects.None);
                                    }
                                }

                            // On the ground, six idle frames from 336 play when stopped, and five
                            // walk frames from 96 play when moving, facing the walk direction.
                            if (OnGround)
                                {
                                if (velocity.X == 0)
                                    {
                                    animIdle += 0.15f;
                                    if (animIdle >= 6)
                                        animIdle -= 6;
                                    sprite.SetSpriteRectX(336 + (int)animIdle * 48);
                                    }
                                else
                                    {
                                    animWalk += 0.2f;
                                    if (animWalk >= 5)
                                        animWalk -= 5;
                                    sprite.SetSpriteRectX(96 + (int)animWalk * 48);
                                    sprite.SetSpriteEffect(velocity.X < 0? SpriteEffects.FlipHorizontally : SpriteEffects.None);
                                    }
                                }
                            else
                                {
                                // Frame 0 is shown while falling and frame 768 while rising;
                                // Launch also uses 768.
                                if (velocity.Y > 0)
                                    sprite.SetSpriteRectX(0);
                                else
                                    sprite.SetSpriteRectX(768);

                                // The test is true on the one update where the jump peaks: rising
                                // last update, not rising now. Only the tough variant rolls a
                                // random chance to Dive there.
                                if (toughOne && LastVelocity.Y < 0 && velocity.Y >= 0 && CMath.ChanceIn(4))
                                    SetMode(Modes.Dive);
                                }
                            }
                            break;
                        case Modes.Dive:
                            {
                            // The dive bleeds 0.1 of horizontal speed per update and plays three
                            // frames from 624 until the floor is hit.
                            if (velocity.X > 0)
                                velocity.X -= 0.1f;
                            if (velocity.X < 0)
                                velocity.X += 0.1f;

                            if (animDive < 2)
                                animDive += 0.2f;
                            if (animDive > 2)
                                animDive = 2;

                            sprite.SetSpriteRectX(624 + (int)animDive * 48);

                            if (HitFloor)
                                SetMode(Modes.Underground);
                            }
                            break;
                        case Modes.Underground:
                            velocity.X = 0;
                            underground--;
                            if (underground <= 0)
                                SetMode(Modes.Launch);
                            break;
                        // Launch holds still until the upward speed set by SetMode is spent, then
                        // hands over to Normal at the jump's peak.
                        case Modes.Launch:
                            velocity.X = 0;
                            if (velocity.Y >= 0)
                                SetMode(Modes.Normal);
                            sprite.SetSpriteRectX(768);
                            break;
                        }
                    }
                else
                    Walk(0);

                // Touching Quinn hurts Quinn and triggers 60 updates of fleeing. Buried or stunned
                // enemies do no contact damage.
                if (!NoControl && mode != Modes.Underground && GameState.Quinn.Collision(HitBoxFromPos))
                    {
                    GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal);
                    panic = 60;
                    }
                }
            }


        /// <summary>
        /// Stores the new mode, then runs the one-off effects for entering it.
        /// </summary>
        void SetMode(Modes mode)
            {
            this.mode = mode;
            switch (mode)
                {
                case Modes.Normal:
                    // Clearing panic makes the enemy track Quinn straight after landing from a
                    // launch.
                    panic = 0;
                    break;
                // Burrowing plays the dig sound and effects, resets the dive frames and sets a
                // fixed 120-update wait.
                case Modes.Underground:
                    Audio.Play("mole_dig", this);
                    room.AddWorldObjectWithDelay(new EnemyBurst(pos, room, 32, false, EnemyBurst.Speeds.Medium, 0.5f));

                    for (int a = 0; a < 50; a++)
                        {
                        ParticleManager.Create(pos + new Vector2(0, 16), Particle.Type.Mud, room);
                        ParticleManager.LaunchCurrent(9f);
                        }

                    animDive = 0;

                    underground = 120;
                    break;
                case Modes.Dive:
                    break;
                case Modes.Launch:
                    // The enemy only surfaces if Quinn is more than 64 away. Otherwise it stays
                    // buried and retries after 5 updates. It sets mode directly rather than
                    // through SetMode, so the dig sound, particles and 120-update wait do not
                    // repeat.
                    if (Vector2.Distance(GameState.Quinn.Pos, pos) > 64)
                        {
                        Audio.Play("mole_burst", this);
                        room.AddWorldObjectWithDelay(new EnemyBurst(pos, room, 32, false, EnemyBurst.Speeds.Medium, 0.5f));
                        if (pos.X > GameState.Quinn.Pos.X)
                            sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
                        else
                            sprite.SetSpriteEffect(SpriteEffects.None);
                        velocity.Y = -5;

                        for (int a = 0; a < 50; a++)
                            {
                            ParticleManager.Create(pos + new Vector2(0, 16), Particle.Type.Mud, room);
                            ParticleManager.LaunchCurrent(9f);
                            }

                        
                        // Three passes of four velocities give twelve rocks, fanned symmetrically
                        // to both sides.
                        if (toughOne)
                            {
                            for (int a = 0; a < 3; a++)
                                {
                                room.AddWorldObjectWithDelay(new Rock(pos, room, new Vector2(-2, -4)));
                                room.AddWorldObjectWithDelay(new Rock(pos, room, new Vector2(-1, -5)));
                                room.AddWorldObjectWithDelay(new Rock(pos, room, new Vector2(1, -5)));
                                room.AddWorldObjectWithDelay(new Rock(pos, room, new Vector2(2, -4)));
                                }
                            }

                        // Starts the miniboss song only when no music is already playing.
                        if (!Audio.MusicPlaying)
                            Audio.PlaySong("miniboss");
                        }
                    else
                        {
                        underground = 5;
                        this.mode = Modes.Underground;
                        }
                    break;
                }
            }


        /// <summary>
        /// Flees toward the half of the room away from Quinn. The midpoint is room.Pos.X +
        /// room.Width * Map.TilesWide * 8; with room.Pos.X 0 and a width product of 40, that is
        /// 320. The enemy walks at 1.5 until it is within 64 of the far edge, and reaching the edge
        /// ends panic. It also jumps at random and dodges thrown attacks.
        /// </summary>
        void EscapePlayer()
            {
            if (GameState.Quinn.Pos.X < room.Pos.X + room.Width * Map.TilesWide * 0.5f * 16)
                {
                if (pos.X < room.PosXRight - 64)
                    {
                    Walk(1.5f);
                    if (CMath.ChanceIn(150) && OnGround)
                        Jump(3 + CMath.Random(3), false);
                    }
                else
                    panic = 0;
                }
            else
                {
                if (pos.X > room.PosX + 64)
                    {
                    Walk(-1.5f);
                    if (CMath.ChanceIn(150) && OnGround)
                        Jump(3 + CMath.Random(3), false);
                    }
                else
                    panic = 0;
                }

            if (OnGround && KojiAttacking())
                Jump(4f + CMath.Random(100) / 100f, false);

            JumpIfSolidAhead();
            }


        void TrackPlayer()
            {
            // A 4-pixel dead zone on either side of Quinn stops the enemy flipping back and forth
            // when directly below or above Quinn.
            if (pos.X < GameState.Quinn.Pos.X - 4)
                Walk(1);
            else
                if (pos.X > GameState.Quinn.Pos.X + 4)
                    Walk(-1);
                else
                    Walk(0);

            if (OnGround && KojiAttacking())
                Jump(4f + CMath.Random(100) / 100f, false);

            // When GameState.Chickie is held close by, the enemy jumps if it can and sets panic to
            // 30, so the next updates flee instead of tracking.
            if (KojiPreppingAttack())
                {
                if (OnGround)
                    Jump(4f + CMath.Random(100) / 100f, false);
                panic = 30;
                }

            if (OnGround && velocity.X != 0)
                {
                // The enemy jumps after Quinn when Quinn is airborne more than 32 above it and
                // within 128.
                if (!GameState.Quinn.OnGround && GameState.Quinn.Pos.Y < pos.Y - 32 && Vector2.Distance(GameState.Quinn.Pos, pos) < 128)
                    Jump(3, false);

                JumpIfSolidAhead();
                }
            }


        void JumpIfSolidAhead()
            {
            if (!OnGround)
                return;

            // Probes a point 20 pixels ahead in the walking direction and 14 above pos. A
            // stationary enemy probes to the left, but the velocity check below stops that from
            // causing a jump.
            bool solidInFront = room.IsPosSolid(pos + new Vector2(velocity.X > 0 ? 20 : -20, -14));

            if (velocity.X != 0 && solidInFront)
                Jump(4f + CMath.Random(100) / 100f, false);
            }


        bool KojiPreppingAttack()
            {
            if (GameState.Chickie.State == Koji.States.Held && Vector2.Distance(GameState.Chickie.Pos, pos) < 64)
                return true;
            return false;
            }


        /// <summary>
        /// True when GameState.Chickie is thrown, moving level, within 32 pixels vertically, and
        /// heading toward the enemy from either side.
        /// </summary>
        bool KojiAttacking()
            {
            if (GameState.Chickie.State == Koji.States.Thrown && GameState.Chickie.Velocity.Y == 0)
                {
                if (GameState.Chickie.Pos.X < pos.X)
                    {
                    if (GameState.Chickie.Velocity.X > 0
                        && GameState.Chickie.Pos.Y > pos.Y - 32 && GameState.Chickie.Pos.Y < pos.Y + 32)
                        return true;
                    }
                else if (GameState.Chickie.Velocity.X < 0
                        && GameState.Chickie.Pos.Y > pos.Y - 32 && GameState.Chickie.Pos.Y < pos.Y + 32)
                    return true;
                }

            return false;
            }


        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
            {
            // Hits pass through while the enemy is stunned or buried. A landed hit applies the hit
            // velocity as knockback, subtracts damage and sets 180 updates of fleeing.
            if (!NoControl && mode != Modes.Underground)
                {
                Flash();
                this.velocity = velocity;
                SetNoControl();
                health -= damage;
                panic = 180;

                if (attackType == AttackType.Ice)
                    Freeze(0.33f);

                if (attackType == AttackType.Lightning)
                    Electric();

                // This position drives the keep-fleeing check when panic reaches 0 in Normal mode.
                playersLastPosition = GameState.Quinn.Pos;

                return HitType.Hit;
                }

            return HitType.PassThrough;
            }


        protected override void DrawI()
            {
            // A buried enemy is not drawn.
            if (mode != Modes.Underground)
                sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
            }
        }
    }

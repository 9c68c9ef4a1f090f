/*
 * Runs a hovering enemy that sits at its spawn point until Quinn comes within 150 pixels. It then
 * orbits that point in a random direction, with the circle's radius and angular speed ramping up.
 * Once Quinn is more than 180 pixels away it winds back onto the point. Hits kill it; ice freezes
 * it so it falls to the ground first, and death leaves a smoke burst and two seeds. Touching Quinn
 * deals one point of damage.
 */
using Microsoft.Xna.Framework;
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class ForestFlyer : WorldObject
    {
        enum Action
        {
            Waiting,
            Flying,
        }

        Action action;
        /// <summary>
        /// Spawn point and centre of the orbit; both activation distances are measured from here,
        /// not from the flyer.
        /// </summary>
        Vector2 idlePos;

        bool activated;
        bool dead;
        bool direction;
        bool facingRight;

        float idleSine;
        //active/deactive flying effect
        float lerpActivated;
        //the direction flying ocilliates around
        float angle;
        //the speed it rotates at
        float rotateSpeed;

        Sprite sprite;

        public ForestFlyer(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            idlePos = pos;

            sprite = new Sprite(new Rectangle(0, 16, 32, 32), true, Graphics.Layer.Enemies, true);
            sprite.AddAnimation("flap", new Rectangle(0,16,32,32), 6, 0.2f, true);
            sprite.SetAnimation("flap");
            sprite.SetPos(pos);

            idleSine = CMath.Random(300) / 100;

            SetEnemy(true);
            SetSize(16, 16, 0, false);
            SetHitBox(-12, -12, 24, 24);

            facingRight = room.ChanceInR(2);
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
                    if (velocity.Y < 4)
                        velocity.Y += 0.1f;
                    pos.Y += velocity.Y;

                    if (room.GetTileFromPos(pos + new Vector2(0, 16)).Solid || pos.Y > room.PosYBottom)
                        dead = true;
                }
                else
                {
                    //Detect if player is near and activate

                    if (activated)
                    {
                        //Deactivate if player moves away
                        if (Vector2.Distance(GameState.Quinn.Pos, idlePos) > 180)
                            Deactivate();
                        else
                        {
                            //Ocilliation lerp
                            if (lerpActivated < 1)
                                lerpActivated += 0.025f;

                            //Speed up
                            if (rotateSpeed < 0.05f)
                                rotateSpeed += 0.002f;
                        }
                    }
                    else
                    {
                        //if player is close
                        if (Vector2.Distance(GameState.Quinn.Pos, idlePos) < 150)
                        {
                            // Activating at 150 but deactivating only past 180 leaves a 30-pixel
                            // band where the state holds, so standing near one threshold cannot
                            // toggle it every update.
                            Activate();
                        }
                        else
                        {
                            //Ocilliation lerp
                            if (lerpActivated > 0)
                                lerpActivated -= 0.025f;

                            //Slow down
                            if (rotateSpeed > 0)
                                rotateSpeed -= 0.002f;

                            // While idle, idleSine wraps from 2π back to 0; while active it climbs
                            // to 2π and stays there, since the increment below is capped.
                            if (idleSine >= MathHelper.TwoPi)
                                idleSine = 0;
                        }
                    }

                    
                    //Idle sine
                    if (idleSine < MathHelper.TwoPi)
                        idleSine += 0.08f;
                    
                    //Flying direction
                    angle += direction ? rotateSpeed : -rotateSpeed;
                    // The radius eases from 0 to 32 with SmoothStep as lerpActivated rises 0.025
                    // per update, reaching full in 40 updates; at 0.5 it is 16. Speed ramps 0.002
                    // per update to 0.05 radians in about 25 updates. When deactivated both
                    // unwind, so the flyer spirals back onto idlePos.
                    pos = CMath.SinCosPos(idlePos, angle, MathHelper.SmoothStep(0, 32, lerpActivated));
                }

                //Animation
                sprite.Update(Frozen);
                // Position is applied after the animation update, so the sprite draws where the
                // orbit placed it this update.
                sprite.SetPos(pos);

                if (GameState.Quinn.Collision(HitBoxFromPos))
                {
                    GameState.Quinn.Hit(this, CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(pos, GameState.Quinn.Pos), 0.5f), 1, AttackType.Normal);
                }
            }
        }

        void Deactivate()
        {
            activated = false;
        }

        /// <summary>
        /// Picks a random orbit direction and turns the sprite toward Quinn; the sprite's facing is
        /// set only here.
        /// </summary>
        void Activate()
        {
            activated = true;

            direction = CMath.ChanceIn(2);
            // Starting the orbit at the angle from the spawn point toward the flyer keeps the
            // current position on the circle's edge.
            angle = CMath.AngleVectors(idlePos, pos);
            facingRight = GameState.Quinn.Pos.X > pos.X;
            sprite.SetSpriteEffect(facingRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            //Destroyed by anything
            if (!dead)
            {
                // Ice returns before dead is set, so the frozen fall decides the death. Other hits
                // set dead and NoControl, and the burst follows once control returns.
                Flash();

                if (AttackType.Ice == attackType)
                {
                    Freeze(10);
                    return HitType.Hit;
                }
                else if (AttackType.Lightning == attackType)
                {
                    Electric();
                }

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

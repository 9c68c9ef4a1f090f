/*
 * Implements a ground enemy that loops through waiting, defending and stomping. Once its cooldown
 * has run out and the player is within 128 units, it stomps: it roars, shakes the camera and sends
 * a row of spikes along the floor in the direction it faces. The nested Spike class owns each
 * spike's animation and hit box, and the bear updates, prunes and collision-tests its list on
 * every update. Hits deal damage only mid-stomp, under a timing and direction rule. Any other hit
 * stuns it, and a hit while it is waiting makes it defend. Health starts at 2, and at zero it
 * leaves a burst and seed pickups.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Eagle_Island
{
    class StompBear : WorldObject
    {
        bool facingRight;
        bool vulnerable;
        Action action;

        Sprite sprite;
        float anim;

        int health;

        List<Spike> spikes;

        /// <summary>
        /// wait and defend are countdowns measured in updates, and attack tracks how far the spike
        /// wave has travelled, with 0 meaning no wave.
        /// </summary>
        int wait;
        int attack;
        int defend;

        /// <summary>
        /// One-shot flags for a single stomp, all reset together when the stomp ends.
        /// </summary>
        bool stomped;
        bool turnedAround;
        bool roared;

        enum Action
        {
            Wait,
            Defending,
            Stomp
        }

        public StompBear(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(896, 1744, 96, 64), true, Graphics.Layer.Enemies);
            sprite.SetPos(pos);
            sprite.SetOriginBottom();

            spikes = new List<Spike>();

            // Places the death burst and the dropped seeds 24 units above pos.
            PickupCreationOffset = new Vector2(0, -24);
            SetSize(64, 96);
            SetEnemy(true);

            health = 2;
        }

        protected override void UpdateI()
        {
            // Death is handled only while NoControl is false. A fatal hit sets NoControl, so the
            // bear is removed once control returns.
            if (NoControl == false && health <= 0)
            {
                room.AddScenery(new EnemyBurst(pos + PickupCreationOffset, room, 48, true));
                room.AddPickUp(5, PickUp.Types.Seed, pos + PickupCreationOffset);
                ReadyToRemove(true);
            }
            else
            {
                // While frozen, the behaviour, the spike wave and contact damage are all skipped.
                if (Frozen == false)
                {
                    switch (action)
                    {
                        case Action.Wait:
                            anim = 0;
                            // The countdown runs every update, but a stomp starts only when it is
                            // spent and the player is within 128 units, so the bear idles for as
                            // long as the player stays away.
                            wait--;

                            if (wait <= 0 && Vector2.Distance(GameState.Quinn.Pos, pos) < 128)
                            {
                                action = Action.Stomp;
                            }

                            vulnerable = false;
                            sprite.SetSpriteRectX(0);
                            break;
                        case Action.Defending:
                            // Holds the defending frame for the 20 updates set by Hit, then waits
                            // 40 updates before it can stomp again.
                            sprite.SetSpriteRectX(-96);
                            defend--;
                            if (defend <= 0)
                            {
                                action = Action.Wait;
                                wait = 40;
                            }
                            break;
                        case Action.Stomp:

                            // At 0.1 per update a stomp lasts about 110 updates: roar and turning
                            // past 4, impact past 9, and the end at 11.
                            anim += 0.1f;

                            // Once anim passes 4, the bear faces whichever side the player is on,
                            // rechecked on every update while turnedAround is false.
                            if (anim > 4 && turnedAround == false)
                            {
                                if (GameState.Quinn.Pos.X < pos.X)
                                {
                                    facingRight = false;
                                }
                                else
                                {
                                    facingRight = true;
                                }
                            }

                            if (anim > 4 && roared == false)
                            {
                                Audio.Play("bear_roar", this);
                                roared = true;
                            }

                            if (anim > 9 && stomped == false)
                            {
                                stomped = true;
                                Audio.Play("bear_stomp", this);
                                // Setting attack to 8 starts the spike wave that is handled below.
                                attack = 8;

                                Camera.ShakeY(10);
                            }

                            if (anim >= 11)
                            {
                                anim = 0;
                                stomped = false;
                                turnedAround = false;
                                roared = false;
                                action = Action.Wait;
                                // Sets a longer cooldown after a stomp (80) than after defending
                                // (40).
                                wait = 80;
                            }

                            // Vulnerable only while anim is between 2 and 8, which is about 60
                            // updates before the impact.
                            vulnerable = anim > 2 && anim < 8;

                            // Frames are 96 pixels wide, so anim from 0 to 10.9 selects frames 0
                            // to 10.
                            sprite.SetSpriteRectX((int)anim * 96);

                            break;
                    }

                    // A vulnerable bear gets a tall, narrow box centred on pos. Otherwise it gets
                    // a low, wide box shifted toward the side it faces.
                    if (vulnerable)
                    {
                        SetHitBox(-12, -58, 24, 58);
                    }
                    else
                    {
                        SetHitBox(facingRight ? -20 : -48, -28, 54, 28);
                    }

                    sprite.SetPos(pos);
                    sprite.SetSpriteEffect(facingRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None);

                    // Every fourth frame the wave grows by 8, and a spike is placed at each
                    // multiple of 16. Starting from 8, it passes 16, 32, 48, 64 and 80, which
                    // gives at most five spikes at 24, 40, 56, 72 and 88 units ahead when facing
                    // right, and it stops at 88.
                    if (GameState.CountFrames % 4 == 0 && attack > 0)
                    {
                        attack += 8;

                        if (attack % 16 == 0)
                        {
                            Vector2 p = pos + new Vector2(facingRight ? 8 + attack : -24 - attack, 0);

                            Map.Room.Tile t = room.GetTileFromPos(p + new Vector2(0, 8));

                            // A spike needs the tile 8 units below its position to be solid and
                            // not a slope, with an open tile above it. The first spot that fails
                            // ends the wave.
                            if (t != null && t.SolidButNotSlope && t.upTile.Solid == false)
                            {
                                spikes.Add(new Spike(p));

                                Audio.Play("bear_spike", this);
                            }
                            else
                            {
                                attack = 0;
                            }
                        }

                        if (attack == 88)
                        {
                            attack = 0;
                        }
                    }

                    foreach (Spike s in spikes)
                    {
                        s.Update(room);
                    }
                    // Ended spikes are removed before the contact checks and drawing, so a spike
                    // stops hurting as soon as its life reaches 8.
                    spikes.RemoveAll(s => s.Ended);

                    // Touching the body box or any live spike hits the player for 1 with zero
                    // knockback velocity.
                    if (GameState.Quinn.Collision(HitBoxFromPos))
                    {
                        GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal);
                    }

                    foreach (Spike s in spikes)
                    {
                        if (GameState.Quinn.Collision(s.HitBox))
                        {
                            GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal);
                        }
                    }
                }
            }
        }

        protected override void DrawI()
        {
            sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));

            foreach (Spike s in spikes)
            {
                s.Draw();
            }
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            // Any hit while NoControl is set returns PassThrough, so each new hit must wait until
            // the previous stun has passed.
            if (NoControl == false)
            {
                // Ice and lightning effects apply in every state, even when no damage follows.
                if (attackType == AttackType.Ice)
                {
                    Freeze(1);
                }

                if (attackType == AttackType.Lightning)
                {
                    Electric();
                }

                if (action == Action.Stomp)
                {
                    // Damage needs the vulnerable window and a hit whose horizontal velocity
                    // points against the facing, for example facing right and struck with negative
                    // X. Any other hit falls through to the stun below.
                    if (((facingRight && velocity.X < 0) || (facingRight == false && velocity.X > 0)) && vulnerable)
                    {
                        Flash();
                        SetNoControl();
                        health -= damage;
                        return HitType.Hit;
                    }
                }
                else
                {
                    // A hit while waiting starts a 20-update guard. A hit while already defending
                    // only stuns.
                    if (action == Action.Wait)
                    {
                        action = Action.Defending;
                        defend = 20;
                    }
                }

                Audio.Play("bird_stun", this);
                SetNoControl();
                return HitType.Stun;
            }

            return HitType.PassThrough;
        }

        /// <summary>
        /// A spike lives until life reaches 8, which takes about 40 updates at 0.2 per update.
        /// </summary>
        class Spike
        {
            Vector2 pos;
            Sprite sprite;

            float life;

            Rectangle hitBox;

            public Rectangle HitBox
            {
                get
                {
                    return hitBox;
                }
            }

            public bool Ended
            {
                get
                {
                    return life >= 8;
                }
            }

            public Spike(Vector2 pos)
            {
                sprite = new Sprite(new Rectangle(896, 1680, 16, 32), true, Graphics.Layer.Enemies, Graphics.Textures["a"], true);
                sprite.SetPos(pos);
                sprite.SetOriginBottomLeft();

                this.pos = pos;

                // The hit box X is fixed at construction, 8 units left of pos, and its Y is set
                // from pos on every Update.
                hitBox = new Rectangle((int)pos.X - 8, 0, 16, 16);
            }

            public void Update(Map.Room room)
            {
                life += 0.2f;

                // Frames are 16 pixels wide and advance one step every five updates.
                sprite.SetSpriteRectX((int)life * 16);

                // (int)life is 1 while life runs from 1.0 up to 2.0, so mud particles are launched
                // on each of those roughly five updates.
                if ((int)life == 1)
                {
                    ParticleManager.Create(pos, Particle.Type.Mud, room);
                    ParticleManager.LaunchCurrent(8);
                }

                if (life == 1)
                {
                    hitBox.Y = (int)pos.Y - 24;
                }
                else if (life < 6)
                {
                    hitBox.Y = (int)pos.Y - 12;
                }
                else
                {
                    hitBox.Y = (int)pos.Y;
                }
            }

            public void Draw()
            {
                sprite.AddToQueue();
            }
        }
    }
}

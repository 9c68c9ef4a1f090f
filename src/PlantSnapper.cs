/*
 * A plant enemy that waits in place until Quinn enters a box around it, then loops a chomping
 * animation whose middle frames widen its hit box toward the side it faces. UpdateI runs the
 * wait/chomp state machine, turns the plant toward Quinn within a larger box, picks sprite frames
 * from anim and damages Quinn on contact. Hit only marks the plant dead and sets a hit pose.
 * Removal, the burst and the two seeds happen in UpdateI once NoControl is clear again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
    {
    class PlantSnapper : WorldObject
        {
        enum Action { Waiting = 0, Chomping = 1, };

        Action action;
        Sprite sprite;
        /// <summary>
        /// detectZone is 128 wide and 64 high, spanning 64 pixels either side of the spawn point
        /// and running from 24 above it to 40 below it; entering it starts a chomp.
        /// </summary>
        Rectangle detectZone;
        /// <summary>
        /// largeDetectZone spans 96 pixels either side and 64 above and below; it only decides
        /// facing, never starts a chomp.
        /// </summary>
        Rectangle largeDetectZone;
        bool facingRight;
        bool dead;
        /// <summary>
        /// Frame counter: Waiting runs it from 0 to 4 in steps of 0.1, and Chomping runs it from 0
        /// to 8 in steps of 0.25.
        /// </summary>
        float anim;


        public PlantSnapper(Vector2 pos, Map.Room room)
            : base(pos, room)
            {
            sprite = new Sprite(new Rectangle(672, 1920, 48, 32), true, Graphics.Layer.Enemies, true);
            sprite.SetPos(pos + new Vector2(0, 1));

            // A random starting phase keeps neighbouring plants from idling in step.
            anim = CMath.Random(3);


            PickupCreationOffset = new Vector2(0, -16);
            detectZone = new Rectangle((int)pos.X - 64, (int)pos.Y - 24, 128, 64);
            largeDetectZone = new Rectangle((int)pos.X - 96, (int)pos.Y - 64, 192, 128);
            SetEnemy(true);
            SetSize(16, 24);

            facingRight = CMath.ChanceIn(2);
            }


        protected override void UpdateI()
            {
            if (!NoControl)
                {
                // dead is set by Hit, which also sets NoControl, so this branch can only run after
                // control has returned.
                if (dead)
                    {
                    ReadyToRemove(true);
                    room.AddScenery(new EnemyBurst(pos, room, 24, true));
                    room.AddPickUp(2, PickUp.Types.Seed, pos + PickupCreationOffset);
                    return;
                    }

                if (!Frozen)
                    {
                    if (CMath.RectangleContains(largeDetectZone, GameState.Quinn.Pos))
                        facingRight = (pos.X < GameState.Quinn.Pos.X);
                    switch (action)
                        {
                        case Action.Waiting:
                            {
                            anim += 0.1f;
                            if (anim >= 4) anim = 0;

                            // Entering the zone restarts anim at 0 so the chomp plays from its
                            // first frame.
                            if (!GameState.Quinn.GameOvered && CMath.RectangleContains(detectZone, GameState.Quinn.Pos))
                                {
                                anim = 0;
                                action = Action.Chomping;
                                }
                            SetHitBox(-6, -12, 12, 28);
                            }
                            break;
                        case Action.Chomping:
                            {
                            // Chomp steps of 0.25 are exact in binary, so anim lands on 2.0
                            // exactly once per cycle and the sound plays once per chomp.
                            if (anim >= 2 && anim < 2.025f) Audio.Play("plantsnapper_chomp", this);
                            anim += 0.25f;
                            // At the end of each 8-step cycle the plant keeps chomping if Quinn is
                            // still in detectZone, otherwise it returns to Waiting; anim restarts
                            // at 0 either way.
                            if (anim >= 8)
                                {
                                if (!CMath.RectangleContains(detectZone, GameState.Quinn.Pos))
                                    action = Action.Waiting;
                                anim = 0;
                                }
                            // For anim between 3 and 7 the box grows to 28 wide toward the facing
                            // side: it covers -6 to +22 when facing right and -22 to +6 when
                            // facing left.
                            if (anim > 3 && anim < 7)
                                SetHitBox(facingRight ? -6 : -22, -4, 28, 18);
                            else
                                SetHitBox(-6, -4, 12, 18);
                            }
                            break;
                        }

                    // Facing reaches the sprite only while anim is below 1, so a turn never flips
                    // the plant in the middle of a chomp.
                    if (anim < 1f) 
                        sprite.SetSpriteEffect(facingRight? SpriteEffects.FlipHorizontally : SpriteEffects.None);

                    // Chomp frames start at 288, which is six 48-pixel frames in. For example,
                    // anim 5.5 gives 288 + 5 * 48 = 528.
                    if (action == Action.Chomping)
                        sprite.SetSpriteRectX(288 + (int)anim * 48);
                    else
                        sprite.SetSpriteRectX((int)anim * 48);
                    }
                }

            // Contact damage is checked outside the NoControl and Frozen guards, so a stunned or
            // frozen plant still hurts until it is removed.
            if (!dead && GameState.Quinn.Collision(HitBoxFromPos))
                GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal);
            }


        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
            {
            if (!NoControl)
                {
                SetNoControl();
                Flash();
                dead = true;

                // Ice and Lightning keep the current frame and add an effect. Other attacks pick a
                // pose: frame 192 for a downward hit, otherwise frame 240, flipped by the
                // horizontal direction of the hit.
                if (attackType == AttackType.Ice)
                    Freeze(1f);
                else if (attackType == AttackType.Lightning)
                    Electric();
                else
                    if (velocity.Y > 0)
                        sprite.SetSpriteRectX(192);
                    else
                        {
                        sprite.SetSpriteRectX(240);
                        sprite.SetSpriteEffect(velocity.X > 0 ? SpriteEffects.None : SpriteEffects.FlipHorizontally);
                        }
                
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

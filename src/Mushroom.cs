/*
 * A stationary mushroom that turns toward Quinn when she is nearby. When she is within 64 px, it
 * sucks in and blows two red gas streaks left and right, then rests before the next puff. UpdateI
 * runs a two-state loop in which anim both picks the sprite frame and times the gas, while
 * timeSinceGas acts as a cooldown. Touching the mushroom hurts Quinn. A hit sets dead and shows a
 * death pose, and removal with a burst and seed drop follows on a later update, once NoControl no
 * longer holds; ice hits freeze it instead of showing the pose.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Mushroom : WorldObject
    {
        enum Action
        {
            Waiting,
            Gassing
        }
        Action action;
        Sprite sprite;
        Rectangle detectZone;
        Rectangle largeDetectZone;
        bool facingRight, dead, gassed;
        float anim;
        int timeSinceGas, waitBetweenGas, gasValue;

        public Mushroom(Vector2 pos, Map.Room room) : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(0, 1664, 32, 32), true, Graphics.Layer.Enemies, true);
            sprite.SetPos(pos);
            // Random start frame so neighbouring mushrooms don't idle in step.
            anim = CMath.Random(3);
            detectZone = new Rectangle((int)pos.X - 48, (int)pos.Y - 16, 96, 32);
            // A 128 x 128 area centred on the mushroom horizontally, reaching from 64 px above it
            // to 64 px below. While Quinn is inside it, the mushroom faces her.
            largeDetectZone = new Rectangle((int)pos.X - 64, (int)pos.Y - 16 - 48, 128, 128);
            SetEnemy();
            SetSize(16, 24, 0);
            SetHitBox(-8, -8, 16, 16);
            facingRight = CMath.ChanceIn(2);
            waitBetweenGas = 60;
        }

        protected override void UpdateI()
        {
            if (NoControl) { }
            else
            {
                if (dead)
                {
                    ReadyToRemove();
                    room.AddScenery(new EnemyBurst(pos, room, 24, true));
                    room.AddPickUp(3, PickUp.Types.Seed, pos);
                    return;
                }
                // While frozen, the mushroom neither animates nor deals contact damage.
                if (Frozen) { }
                else
                {
                    if (CMath.RectangleContains(largeDetectZone, GameState.Quinn.Pos))
                        facingRight = pos.X < GameState.Quinn.Pos.X;
                    switch (action)
                    {
                        case Action.Waiting:
                            // Idle loop of four frames, taking about 53 updates per loop.
                            anim += 0.075f;
                            gassed = false;
                            if (anim >= 4)
                                anim = 0;
                            if (timeSinceGas > 0)
                                timeSinceGas--;
                            if (!GameState.Quinn.GameOvered && Vector2.Distance(pos, GameState.Quinn.Pos) < 64)
                            {
                                if (timeSinceGas <= 0)
                                {
                                    anim = 0;
                                    action = Action.Gassing;
                                }
                            }
                            else
                                timeSinceGas = Math.Max(timeSinceGas, waitBetweenGas / 4);
                            break;
                        case Action.Gassing:
                            // anim is exactly 0 only on the first Gassing update, so the suck
                            // sound plays once per puff.
                            if (anim == 0)
                                Audio.Play("mushroom_suck", this);
                            if (anim >= 3 && !gassed)
                                BlowGas();
                            // Slow wind-up of about 34 updates to reach 1, then 0.2 per update.
                            // The gas leaves at 3 and the puff ends at 7, after which 60 updates
                            // of cooldown follow.
                            if (anim < 1)
                                anim += 0.03f;
                            else
                                anim += 0.2f;
                            if (anim >= 7)
                            {
                                action = Action.Waiting;
                                anim = 0;
                                timeSinceGas = waitBetweenGas;
                            }
                            break;
                    }
                    // Facing is applied only while anim is below 1, so the mushroom doesn't flip
                    // in the middle of a puff.
                    if (anim < 1)
                        sprite.SetSpriteEffect(facingRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None);

                    if (!dead)
                    {
                        // Idle frames sit at x 0 to 96, and gassing frames start at x 192.
                        if (action == Action.Waiting)
                            sprite.SetSpriteRectX((int)anim * 32);
                        else
                            sprite.SetSpriteRectX(192 + (int)anim * 32);
                    }
                    if (GameState.Quinn.Collision(HitBoxFromPos))
                        GameState.Quinn.Hit(this, Vector2.Zero, 1);
                }
            }
        }

        void BlowGas()
        {
            Audio.Play("mushroom_blow", this);
            room.AddWorldObjectWithDelay(new GasStreak(pos + new Vector2(0, 12), room, new Vector2(-1, 0), 16, new Color(180, 50, 50)));
            room.AddWorldObjectWithDelay(new GasStreak(pos + new Vector2(0, 12), room, new Vector2(1, 0), 16, new Color(180, 50, 50)));
            gassed = true;
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            if (!dead)
            {
                dead = true;
                Flash();
                SetNoControl();
                // An ice hit freezes the mushroom and skips the death pose.
                if (attackType == AttackType.Ice)
                {
                    Freeze(1f);
                    return HitType.Hit;
                }
                if (attackType == AttackType.Lightning)
                    Electric();
                // Downward hits show the frame at x 128. Other hits show the frame at x 160,
                // flipped according to the horizontal direction of the hit.
                if (velocity.Y > 0)
                    sprite.SetSpriteRectX(128);
                else
                {
                    sprite.SetSpriteRectX(160);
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

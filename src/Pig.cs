/*
 * A harmless animal that cycles through random waiting, looking and sniffing animations, and runs
 * away from Quinn once she comes within 64 px. No code in the class moves action away from Run, so
 * after that first approach the pig keeps fleeing. anim serves as both a timer for each idle state
 * and the frame index, and SetAction resets it whenever a new idle is picked.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Pig : PlatformObject
    {
        enum Actions { Wait, Look, Sniff, Run }
        float anim;
        Actions action;
        bool dead;
        int hp;
        Sprite sprite;

        public Pig(Vector2 pos, Map.Room room) : base(pos, room, true)
        {
            sprite = new Sprite(new Rectangle(0, 1936, 48, 32), true, Graphics.Layer.Enemies, Graphics.Textures["a"], true);
            sprite.SetOriginBottom(2);
            SetWalkSpeed(0.0007f, 0.3f);
            if (CMath.ChanceIn(2))
                sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
            SetPhysics(0.1f);
            SetSize(32, 24, 0, true);
        }

        protected override void UpdateI()
        {
            if (NoControl) { }
            else
            {
                if (dead)
                {
                    ReadyToRemove();
                    return;
                }
                // Checked before the switch on every update, so it overrides any idle state.
                if (Vector2.Distance(GameState.Quinn.Pos, pos) < 64)
                {
                    action = Actions.Run;
                }
                switch (action)
                {
                    case Actions.Wait:
                        // Wait adds a random whole number to anim each update and picks a new idle
                        // once anim reaches 100.
                        anim += CMath.Random(2);
                        if (anim >= 100)
                            NewIdle();
                        sprite.SetSpriteRectX(0);
                        break;
                    case Actions.Look:
                        // At 0.005 per update, the four look frames take 800 updates. A random
                        // choice then either picks a new idle or replays the frames.
                        anim += 0.005f;
                        if (anim >= 4)
                        {
                            if (CMath.ChanceIn(2))
                                NewIdle();
                            else
                                anim -= 4;
                        }
                        sprite.SetSpriteRectX((int)anim * 48);
                        break;
                    case Actions.Sniff:
                        anim += 0.01f;
                        // A window one step wide at anim 4. Unless CMath.ChanceIn(4) holds there,
                        // anim drops back by 2 and the later sniff frames repeat.
                        if (anim >= 4 && anim < 4.01f)
                            if (!CMath.ChanceIn(4))
                                anim -= 2;
                        if (anim >= 5)
                            NewIdle();
                        sprite.SetSpriteRectX(192 + (int)anim * 48);
                        break;
                    case Actions.Run:
                        Run();
                        break;
                }
                sprite.SetPos(pos);
                // Facing follows velocity on each update, replacing the random flip from the
                // constructor; a speed of exactly zero shows the flipped sprite.
                sprite.SetSpriteEffect(velocity.X < 0 ? SpriteEffects.None : SpriteEffects.FlipHorizontally);
            }
        }

        void Run()
        {
            // Run frames advance with speed: at a speed of 0.3, anim grows by 0.03 per update. The
            // pig walks away from Quinn, moving +1 when it is to her right.
            anim += 0.02f * (Math.Abs(velocity.X) * 5);
            Walk(pos.X > GameState.Quinn.Pos.X ? 1 : -1);
            if (anim > 5)
                anim -= 5;
            sprite.SetSpriteRectX(432 + (int)anim * 48);
        }

        void NewIdle()
        {
            // CMath.Random(3) selects one of the three idles; any other value keeps the current
            // action and anim.
            switch (CMath.Random(3))
            {
                case 0:
                    SetAction(Actions.Wait);
                    break;
                case 1:
                    SetAction(Actions.Look);
                    break;
                case 2:
                    SetAction(Actions.Sniff);
                    break;
                default:
                    break;
            }
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            if (NoControl) 
                return HitType.PassThrough;
            else
            {
                // Any hit while the pig is controllable returns Hit. Flash and death only follow
                // when hp reaches 0 or below, and removal happens on a later update, once
                // NoControl no longer holds.
                SetNoControl();
                // hp starts at 0, so the first hit drops it below zero and kills it.
                hp -= damage;
                if (hp <= 0)
                {
                    Flash();
                    dead = true;
                }
                return HitType.Hit;
            }
        }

        void SetAction(Actions act)
        {
            action = act;
            anim = 0;
        }

        protected override void DrawI()
        {
            sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
        }
    }
}

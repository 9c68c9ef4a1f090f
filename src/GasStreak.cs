/*
 * Moves a streak of harmful gas in a straight line. For 50 updates it leaves a smoke puff every
 * other frame and tracks the puffs it made, hurting Quinn when he touches any sizeable one. It
 * draws nothing itself, because the puffs are separate world objects. It removes itself once its
 * life is over and all its puffs are gone.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Eagle_Island
{
    class GasStreak : WorldObject
    {
        float life;

        int size;
        Color color;

        List<Smoke> smokes;

        public GasStreak(Vector2 pos, Map.Room room, Vector2 velocity, int size, Color color)
            : base(pos, room)
        {
            this.color = color;
            this.velocity = velocity;
            this.size = size;
            
            smokes = new List<Smoke>();
        }

        protected override void UpdateI()
        {
            life += 0.02f;

            if (life > 1 && smokes.Count == 0)
            {
                ReadyToRemove(false);
            }

            pos += velocity;

            if (life < 1 && GameState.CountFrames % 2 == 0)
            {
                float smokeSize = size / 120f;
                // For size 24, a puff starts at 0.2 plus a random extra of up to 0.2.
                smokeSize += CMath.Random(size) / 120f;
                float smokeGrow = size / 3000f;
                int area = (int)(size * 0.5f);
                Smoke smoke = new Smoke(pos - new Vector2(area / 2) + new Vector2(CMath.Random(area), CMath.Random(area)), room, smokeSize, smokeGrow, 0.1f, color);
                room.AddWorldObjectWithDelay(smoke);
                smokes.Add(smoke);
            }

            smokes.RemoveAll(s => s.ToRemove);

            foreach (Smoke s in smokes)
            {
                // The touch radius is the puff size times 40, so a 0.2 puff reaches 8 pixels;
                // puffs of 0.1 or smaller never hurt.
                if (s.Size > 0.1 && GameState.Quinn.Collision(s.Pos, (int)(s.Size * 40)))
                {
                    GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal);
                }
            }

            Scenery.CollisionPush(room, pos, size, velocity);
        }

        protected override void DrawI()
        {
        }
    }
}

/*
 * Produces a short burst of smoke puffs with an optional flash. Each update ages the burst by
 * 0.05, emits one randomly placed smoke drifting outward while the burst is young, and removes it
 * once life reaches 1. The four constructors differ only in defaults for speed, start life and
 * colour, and all pass through Init.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace Eagle_Island
{
    class EnemyBurst : Scenery
    {
        public enum Speeds
        {
            Slow,
            Medium,
            Fast,
        }

        /// <summary>
        /// Smokes this burst emitted; only the start-life prewarm in Init reads this list.
        /// </summary>
        List<Smoke> smokes;

        Speeds speed;
        int size;
        float life;
        bool withFlash;
        Color color;

        Sprite flash;

        public EnemyBurst(Vector2 pos, Map.Room room, int size, bool withFlash)
            : base(pos, room)
        {
            Init(pos, room, size, Speeds.Fast, withFlash, 0f, Color.LightGray);
        }

        public EnemyBurst(Vector2 pos, Map.Room room, int size, bool withFlash, Speeds speed)
            : base(pos, room)
        {
            Init(pos, room, size, speed, withFlash, 0, Color.LightGray);
        }

        public EnemyBurst(Vector2 pos, Map.Room room, int size, bool withFlash, Speeds speed, float startLife)
            : base(pos, room)
        {
            Init(pos, room, size, speed, withFlash, startLife, Color.LightGray);
        }

        public EnemyBurst(Vector2 pos, Map.Room room, int size, bool withFlash, Speeds speed, float startLife, Color color)
            : base(pos, room)
        {
            Init(pos, room, size, speed, withFlash, startLife, color);
        }

        void Init(Vector2 pos, Map.Room room, int size, Speeds speed, bool withFlash, float startLife, Color color)
        {
            smokes = new List<Smoke>();
            this.color = color;
            this.speed = speed;

            this.size = size;
            flash = new Sprite(new Rectangle(1216, 160, 64, 64), true, Graphics.Layer.Enemies, Graphics.Textures["b"], true);
            // The flash texture is 64 pixels wide, so a size of 32 draws it at half scale.
            flash.SetScale(size / 64f);
            flash.SetPos(pos);
            this.withFlash = withFlash;

            // Prewarm runs updates and steps the new smokes directly until life reaches startLife,
            // so the burst appears already part-way through. A startLife of 0 skips the loop.
            while (life < startLife)
            {
                UpdateI();
                foreach (Smoke smoke in smokes)
                    smoke.Update();
            }
        }

        protected override void UpdateI()
        {
            life += 0.05f;
            if (life >= 1)
            {
                ReadyToRemove(false);
            }

            
            // Emission stops near life 0.6, which is about the first 12 of the 20 updates the
            // burst lives.
            if (life < 0.6f)
            {
                float smokeSize = size / 120f;
                float smokeGrow = size / 1500f;
                if (speed == Speeds.Medium)
                    smokeGrow /= 2;
                if (speed == Speeds.Slow)
                    smokeGrow /= 4;

                int area = (int)(size * 0.6f);
                // The offset is random within a size*0.6 square centred on pos; for size 32, area
                // is 19 and the corner is at -9, -9. Velocity is offset/20, so puffs drift away
                // from the centre.
                Vector2 offset = new Vector2(area / -2) + new Vector2(CMath.Random(area), CMath.Random(area));

                Smoke smoke = new Smoke(pos + offset, room, smokeSize, smokeGrow, 0.1f, color);
                smoke.SetVelocity(offset / 20f);
                room.AddWorldObjectWithDelay(smoke);
                smokes.Add(smoke);
            }
            
        }

        protected override void DrawI()
        {
            if (withFlash)
            {
                // The flash is queued only for the first half of the burst's life.
                if (life < 0.5f)
                {
                    flash.AddToQueue();
                }
            }
        }
    }
}

/*
 * Keeps a coloured light at a position whose size can wobble. Update random-walks a flicker
 * velocity that moves a flicker offset, clamped to ±speed and ±max from SetFlicker, and
 * SizePlusFlicker adds that offset to the base size.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    public class Light
    {
        private float size;
        private Color color;
        private Vector2 pos;
        private float flicker;
        private float flickerMax;
        private float flickerSpeed;
        private float flickerSmooth;
        private float flickerSmoothOut;

        public Vector2 Pos { get { return pos; }
            set { pos = value; }
        }

        public Vector4 Color { get { return color.ToVector4(); } }

        public float Size { get { return size; }
            set { size = value; }
        }

        public float SizePlusFlicker { get { return size + flicker; } }

        public Light(float size, Vector2 pos, Color color)
        {
            this.size = size;
            this.color = color;
            this.pos = pos;
        }

        public void SetFlicker(float max, float speed, float smoothOut)
        {
            flickerMax = max;
            flickerSpeed = speed;
            flickerSmoothOut = smoothOut;
        }

        public void Update()
        {
            // Clamping sets the offset to exactly ±flickerMax, so this test catches a hit and
            // drops the velocity, letting the walk turn back.
            if (flicker == flickerMax || flicker == -flickerMax)
            {
                flickerSmooth = 0;
            }
            // The step is centred on zero: subtracting half the span (speed*500) and dividing by
            // 500 gives, for speed 0.5 and smoothOut 1, about -0.5 to 0.5.
            float accelerate = CMath.Random((int)(flickerSpeed * 1000));
            accelerate = accelerate - flickerSpeed * 500;
            accelerate = accelerate / 500;
            accelerate = accelerate * flickerSmoothOut;
            flickerSmooth += accelerate;
            flickerSmooth = MathHelper.Clamp(flickerSmooth, -flickerSpeed, flickerSpeed);
            flicker += flickerSmooth / 10f;
            flicker = MathHelper.Clamp(flicker, -flickerMax, flickerMax);
        }
    }
}

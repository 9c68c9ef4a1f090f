/*
 * A static background hill picked at random when it is built, with no per-frame behaviour of its
 * own. With wideSpace set, all three shapes are possible, including the 32-pixel-wide one. Without
 * it, only the two 16-pixel-wide shapes can appear. The narrow shapes are mirrored half the time
 * for variety. The sprite is placed once in the constructor and only queued in DrawI.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    class MiniHill : Scenery
    {
        Sprite sprite;

        public MiniHill(Vector2 pos, Map.Room room, bool wideSpace)
            : base(pos, room)
        {
            int type;
            if (wideSpace)
            {
                // Any of the three shapes, 0 being the wide one.
                type = CMath.Random(3);
            }
            else
            {
                // Shifted past 0, so only the narrow shapes 1 and 2 can come up.
                type = 1 + CMath.Random(2);
            }
            switch (type)
            {
                case 0:
                    sprite = new Sprite(new Rectangle(112, 1184, 32, 32), true, Graphics.Layer.BackScenery);
                    break;
                case 1:
                    sprite = new Sprite(new Rectangle(144, 1184, 16, 32), true, Graphics.Layer.BackScenery);
                    if (CMath.ChanceIn(2)) sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
                    break;
                case 2:
                    sprite = new Sprite(new Rectangle(160, 1184, 16, 32), true, Graphics.Layer.BackScenery);
                    if (CMath.ChanceIn(2)) sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
                    break;
            }
            sprite.SetPos(pos);
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

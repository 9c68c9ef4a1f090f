/*
 * A single 16-pixel block drawn on the tile layer with its corner at pos, with nothing to do each
 * frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    class SpecialBlock : Scenery
    {
        Sprite sprite;

        public SpecialBlock(Vector2 pos, Map.Room room) : base(pos, room)
        {
            //left corner, not center
            sprite = new Sprite(new Rectangle(976, 992, 16, 16), true, Graphics.Layer.Tiles, Graphics.Textures["scenery"], true);
            // The origin is set before the position so that pos marks the corner when SetPos
            // applies it.
            sprite.SetOriginTopLeft();
            sprite.SetPos(pos);
        }

        protected override void UpdateI()
        {
            
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

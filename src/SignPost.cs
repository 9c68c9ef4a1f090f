/*
 * A sign post that shows its text through Dialogue.SayOnce when Quinn is on the ground, not
 * grabbed, within 16 pixels, and taps Up. It adds a Magpie as its child and updates and draws it
 * itself through Children[0]. That only works while the magpie is the first child.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    class SignPost : Scenery
    {
        Sprite sprite;
        string text;

        public SignPost(Vector2 pos, Map.Room room, string text)
            : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(496, 0, 32, 32), true, Graphics.Layer.Tiles, Graphics.Textures["scenery"]);
            Children.Add(new Magpie(this, room));
            this.text = text;
        }

        protected override void UpdateI()
        {
            // The sprite is refreshed at the sign's position each frame before the magpie updates.
            sprite.Update(pos, false);
            Children[0].Update();
            if (GameState.Quinn.OnGround &&
                !GameState.Quinn.Grabbed &&
                Vector2.Distance(pos, GameState.Quinn.Pos) < 16 &&
                Input.Tap(Input.Actions.Up, true))
            {
                Dialogue.SayOnce(text);
            }
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
            Children[0].Draw();
        }
    }
}

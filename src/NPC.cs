/*
 * Puts a character in a room as a sprite on the enemy layer, and starts the "test0" dialogue when
 * Up is tapped while the player is less than 32 units away.
 */
using Microsoft.Xna.Framework;
using System;

namespace Eagle_Island
{
    public class NPC: WorldObject
    {
        public enum Names { Ornis, Oracle, Gardener, Archeologist }

        Sprite sprite;

        public NPC(Names name, Vector2 pos, Map.Room room) : base(pos, room)
        {
            // The texture key comes from the enum name in lower case, so Names.Oracle loads
            // "npc_oracle"; the 48×48 source rectangle is the sprite's frame size.
            sprite = new Sprite(new Rectangle(0, 0, 48, 48), true, Graphics.Layer.Enemies, Graphics.Textures["npc_" + name.ToString().ToLower()]);
            sprite.SetPos(pos);
        }

        protected override void UpdateI()
        {
            if (Input.Tap(Input.Actions.Up, true) && Vector2.Distance(GameState.Quinn.Pos, pos) < 32)
            {
                Dialogue.Begin("test0");
            }
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

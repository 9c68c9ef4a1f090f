/*
 * Scenery door. Its constructor marks the surrounding tiles as primary background and reconfigures
 * the room's tiles. Once the start room is ready, standing on the ground near it and tapping Up
 * shows a one-off message.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Door : WorldObject
    {
        public enum Destination
        {
            IslandBoat,
            IslandForest,
            Forest
        }

        private Destination destination;
        private bool activated;

        private Sprite spriteDoor;

        public Door(Vector2 pos, Map.Room room, Door.Destination destination)
            : base(pos, room)
        {
            spriteDoor = new Sprite(new Rectangle(1088, 208, 64, 64), true, Graphics.Layer.Scenery);
            // The origin is at the bottom, so pos is the door's base.
            spriteDoor.SetOriginBottom();

            this.destination = destination;

            // Covers six columns and six rows ending at the door's base tile; for pos (160, 320)
            // that is columns 7 to 12 and rows 20 up to 15.
            int left = ((int)pos.X / 16) - 3;
            float right = pos.X / 16.0f + 3;

            int bottom = (int)pos.Y / 16;
            float top = pos.Y / 16.0f - 6;

            for (int i = left; i < right; i++)
            {
                for (int u = bottom; u > top; u--)
                {
                    Map.Room.Tile t = room.GetTile(i, u);
                    t.PrimaryBackground = true;
                }
            }

            room.ConfigureTiles(null);
        }

        protected override void UpdateI()
        {
            spriteDoor.SetPos(pos);

            if (!Map.StartRoomReady)
                return;

            if (activated ||
                (GameState.Quinn.OnGround &&
                 Vector2.Distance(GameState.Quinn.Pos, pos) < 16 &&
                 Input.Tap(Input.Actions.Up, true)))
            {
                Dialogue.SayOnce("In the full game, this door will return to the hub world.");
                return;
            }
        }

        protected override void DrawI()
        {
            spriteDoor.AddToQueue(Graphics.DrawMode.Normal);
        }
    }
}

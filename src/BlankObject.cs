/*
 * A world object with no behaviour of its own: updating runs only the shared base logic, and
 * drawing produces nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class BlankObject : WorldObject
    {
        public BlankObject(Vector2 pos, Map.Room room)
            :
            base(pos, room)
        {
        }

        protected override void UpdateI()
        {
            base.UpdateI();
        }

        protected override void DrawI()
        {
        }
    }
}

/*
 * Abstract world object whose constructor records whether it counts as an enemy, which affects
 * reward drops and spawn spacing.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public abstract class PlatformObject : WorldObject
    {
        public PlatformObject(Vector2 pos, Map.Room room, bool enemy)
            :
            base(pos, room)
        {
            this.SetEnemy(enemy);
        }
    }
}

/*
 * Base for objects that move through the air with BaseMoveUpdate rather than the base class's
 * pixel-stepping collision. Each axis is moved and tested separately against the current room's
 * 16-pixel tile grid, so a wall hit on one axis does not cancel motion on the other. Any attack on
 * these objects returns PassThrough, and subclasses must supply their own update and draw.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public abstract class FlyingObject : WorldObject
    {
        protected FlyingObject(Vector2 pos, byte radius, Map.Room room, bool isEnemy)
            :
            base(pos, room)
        {
            Init(pos);
        }
        protected void Init(Vector2 pos)
        {
            this.pos = pos;
        }

        /// <summary>
        /// Returns true when either axis struck a solid tile. Velocity on the axis that hit is
        /// reversed and scaled by bouncePower, and speed and angle are resynced afterwards.
        /// </summary>
        protected bool BaseMoveUpdate(float bouncePower)
        {
            bool hitObstacle = false;

            pos.X += velocity.X;
            Vector2 newTilePos = pos / 16;
            if (Map.CurrentRoom.GetTile(newTilePos).Solid)      //PUSH OUT FROM WALLS
            {
                // Snaps to the edge of the solid tile on the side it was entered from: moving
                // right into tile 2 (pixels 32 to 47) at 35 leaves pos.X at 31.
                if (velocity.X < 0) { pos.X = (int)newTilePos.X * 16 + 16; }
                else { pos.X = (int)newTilePos.X * 16 - 1; }
                velocity.X *= -bouncePower;
                hitObstacle = true;
            }

            pos.Y += velocity.Y;
            newTilePos = pos / 16;
            if (Map.CurrentRoom.GetTile(newTilePos).Solid)      //PUSH OUT FROM WALLS
            {
                if (velocity.Y < 0) { pos.Y = (int)newTilePos.Y * 16 + 16; }
                else { pos.Y = (int)newTilePos.Y * 16 - 1; }
                velocity.Y *= -bouncePower;
                hitObstacle = true;
            }
            UpdateSpeedAngle();
            return hitObstacle;
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            return HitType.PassThrough;
        }

        protected abstract override void UpdateI();

        protected abstract override void DrawI();
    }
}

/*
 * Base for decorative room objects that attacks pass through. WorldObject's update is routed to
 * UpdateUnique, while the room entry, exit and push hooks do nothing unless a subclass overrides
 * them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    public abstract class Scenery : WorldObject
    {

        protected abstract override void DrawI();

        protected override void UpdateI()
        {
            UpdateUnique();
        }

        public Scenery(Vector2 pos, Map.Room room)
            : base(pos, room) 
        {
            this.pos = pos;
        }

        public virtual void EnterRoom(bool itsBeenAWhile)
        {

        }

        public virtual void LeaveRoom()
        {

        }
        public virtual void Push(Vector2 force)
        {

        }
        public virtual void CollisionPush(Vector2 pos, int size, float power)
        {

        }
        public virtual void CollisionPush(Vector2 pos, int size, Vector2 force)
        {

        }

        /// <summary>
        /// Advances the shared waterfall animation counters; because this is static, they move once
        /// per call rather than once per waterfall.
        /// </summary>
        public static void StaticUpdate()
        {
            Waterfall.SUpdate();
        }

        /// <summary>
        /// Hands the same movement to every scenery object in the room; each one decides whether it
        /// is close enough to react.
        /// </summary>
        public static void CollisionPush(Map.Room room, Vector2 pos, int size, Vector2 velocity)
        {
            foreach (Scenery s in room.Scenery)
            {
                s.CollisionPush(pos, size, velocity);
            }
        }
        public virtual void UpdateUnique()
        {
        }
        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            return HitType.PassThrough;
        }
    }
}

/*
 * A spider that sinks 0.1 pixels down each update and is removed by the first hit of any kind,
 * which always reports Hit.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
    {
    class Spider : WorldObject
        {
        Sprite sprite;


        public Spider(Vector2 pos, Map.Room room)
            : base(pos, room)
            {
            sprite = new Sprite(new Rectangle(576, 1632, 48, 48), true, Graphics.Layer.Enemies);
            // The 32 by 32 size is smaller than the 48-pixel sprite frame.
            SetSize(32, 32);
            }


        protected override void UpdateI()
            {
            pos.Y += 0.1f;
            sprite.SetPos(pos);
            }


        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
            {
            ReadyToRemove(true);
            return HitType.Hit;
            }


        protected override void DrawI()
            {
            sprite.AddToQueue();
            }
        }
    }

/*
 * Builds a lantern light whose look and mounting depend on the room theme and on how much open
 * space lies above its tile. Init picks the sprite and light colour. It then either leaves the
 * lantern fixed (Glade), pivots it on a Physics.Axis (floating hang, or on a stick), or hangs it
 * from a Physics.Rope anchored at the ceiling. Pushes arriving through the Scenery hooks go to
 * whichever body exists. UpdateUnique copies that body's end position and angle onto the sprite
 * and the light.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Lantern : Scenery
    {
        int glowOffset;
        float anim;
        Sprite sprite;
        Sprite spriteStick;
        Light light;
        Physics.Rope rope;
        Physics.Axis axis;

        public Lantern(Map.Room.Tile tile, Map.Room room, bool floatingHang)
            : base(tile.Pos, room)
        {
            Init(tile, room, floatingHang);
        }

        /// <summary>
        /// Same as passing floatingHang as false.
        /// </summary>
        public Lantern(Map.Room.Tile tile, Map.Room room)
            : base(tile.Pos, room)
        {
            Init(tile, room, false);
        }
        void Init(Map.Room.Tile tile, Map.Room room, bool floatingHang)
        {
            Rectangle spriteRect = new Rectangle(560, 1264, 16, 32);
            Vector2 spriteOrigin = new Vector2(8, 22);
            Rectangle ropeRect = new Rectangle(592, 1296, 8, 8);
            bool normalHanging = true;
            // Glade lanterns get a larger 32x48 sprite, a bigger light and a random glow phase,
            // and set normalHanging false so no hanging physics is built. SeaSide only switches to
            // other sprite and rope columns.
            switch (room.Section.Theme.Name)
            {
                case Map.Theme.ThemeName.Glade:
                    light = new Light(5, pos + new Vector2(8, -24), new Color(1f, 0.6f, 0f, 1f));
                    spriteRect.Y = 1168;
                    spriteRect.Width *= 2;
                    spriteRect.Height = 48;
                    spriteOrigin.X = 16;
                    spriteOrigin.Y = 32;
                    normalHanging = false;
                    glowOffset = CMath.Random(60);
                    break;
                case Map.Theme.ThemeName.SeaSide:
                    light = new Light(3, pos + new Vector2(8, -24), new Color(1f, 0.6f, 0f, 1f));
                    spriteRect.X = 608;
                    ropeRect = new Rectangle(640, 1296, 8, 8);
                    break;
                default:
                    light = new Light(3, pos + new Vector2(8, -24), new Color(1f, 0.75f, 0f, 1f));
                    break;
            }

            int passageHeight = tile.PassageHeight;
            sprite = new Sprite(spriteRect, true, Graphics.Layer.Scenery);
            sprite.SetOrigin(spriteOrigin);
            sprite.SetPos(pos + new Vector2(8, -14));
            if (CMath.ChanceIn(2))
            {
                sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
            }
            anim = CMath.Random(8);

            if (normalHanging)
            {
                if (floatingHang)
                {
                    // A floating hang pivots at the top of the tile with no stick or rope;
                    // returning here skips the height test below.
                    axis = new Physics.Axis(room, pos + new Vector2(8, 0), 4, 12, 0.0001f, new Vector2(0, -6));
                    sprite.SetOrigin(new Vector2(8, 12));
                    return;
                }

                // Gaps taller than 10 tiles, or of 5 or fewer, get a stick: the lantern swings
                // from a pivot 32 px up at the stick's top. Heights 6 to 10 get a rope from the
                // ceiling instead.
                if (passageHeight > 10 || passageHeight <= 5)
                {
                    spriteStick = new Sprite(new Rectangle(spriteRect.X + 16, 1264, 16, 48), true, Graphics.Layer.Scenery);
                    spriteStick.SetOriginBottom();
                    spriteStick.SetPos(pos + new Vector2(8, 2));
                    axis = new Physics.Axis(room, pos + new Vector2(8, -32), 4, 12, 0.0001f, new Vector2(0, -6));
                    sprite.SetOrigin(new Vector2(8, 12));
                }
                else
                {
                    // The anchor sits passageHeight tiles of 16 px above the tile, plus 8 px more.
                    // The third argument is clamped to 2..6: passageHeight 6 with Random(4) giving
                    // 2 yields 12 - 5 - 2 = 5.
                    rope = new Physics.Rope(room, tile.Pos + new Vector2(9, (passageHeight * -16) - 8), Math.Min(6, Math.Max(2, passageHeight * 2 - 5 - CMath.Random(4))), ropeRect);
                    rope.AddEndWeight(4, 12, 0.0001f);
                }
            }
        }
        public override void Push(Vector2 force)
        {
            // Glade lanterns have neither body, so pushes on them do nothing.
            if (rope != null)
            {
                rope.Push(force);
            }
            else if (axis != null)
            {
                axis.Push(force);
            }
        }
        public override void CollisionPush(Vector2 pos, int size, float power)
        {
            
            if (rope != null)
            {
                // Turns a scalar power into a force along the angle between the pusher and the
                // swinging end. Its length is the overlap (size minus distance) times power, so
                // size 16 at distance 10 gives 6 times power.
                CollisionPush(pos, size, CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(pos, rope.EndPos), size - Vector2.Distance(pos, rope.EndPos)) * power);
            }
            else
            {
                // Without a rope, the angle and distance are taken from the lantern's own
                // position.
                CollisionPush(pos, size, CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(pos, this.pos), size - Vector2.Distance(pos, this.pos)) * power);
            }
        }
        public override void CollisionPush(Vector2 pos, int size, Vector2 force)
        {
            if (rope != null)
            {
                // Only pushes centred within size + 8 px of the swinging end have any effect.
                if (Vector2.Distance(rope.EndPos, pos) < size + 8)
                {
                    rope.Push(force);
                }
            }
            else if (axis != null)
            {
                if (Vector2.Distance(axis.EndPos, pos) < size + 8)
                {
                    axis.Push(force);
                }
            }
        }
        public static bool IsLanternNearby(Vector2 pos, Map.Room room)
        {
            // Returns true when any lantern lies within 150 px, or when the point is within 48 px
            // of either side edge of the room.
            foreach (Scenery lantern in room.Scenery.Where(s => s.GetType() == typeof(Lantern)))
            {
                if (Vector2.Distance(lantern.Pos, pos) < 150)
                {
                    return true;
                }
            }
            if (pos.X < room.PosX + 48 | pos.X > room.PosXRight - 48)
            {
                return true;
            }
            return false;
        }
        public override void UpdateUnique()
        {
            if (rope != null)
            {
                rope.Update();
                // The sprite snaps to whole pixels while the light keeps the unrounded end
                // position.
                sprite.SetPos(CMath.RoundVector(rope.EndPos));
                sprite.SetRotate(rope.EndAngle);
                light.Pos = rope.EndPos;
            }
            else if (axis != null)
            {
                sprite.SetPos(axis.Pos);
                sprite.SetRotate(axis.Rotate);
                // The light sits 8 px from the pivot at the axis angle plus a quarter turn, so it
                // follows the lantern body as it tilts.
                light.Pos = CMath.SinCosPos(axis.Pos, axis.Rotate + MathHelper.PiOver2, 8);
            }
            if (room.Section.Theme.Name == Map.Theme.ThemeName.Glade)
            {
                // The light size swings between 4 and 6 with a period of 60π frames, and
                // glowOffset staggers the phase of each lantern.
                light.Size = 5 + (float)Math.Sin((GameState.CountFrames + glowOffset) / 30f);
            }
            light.Update();
        }

        public override void EnterRoom(bool itsBeenAWhile)
        {
            
        }

        public override void LeaveRoom()
        {

        }

        protected override void DrawI()
        {
            Graphics.AddLight(light);
            if (spriteStick != null)
            {
                spriteStick.AddToQueue();
            }
            sprite.AddToQueue();
            if (rope != null)
            {
                rope.Draw();
            }
        }
    }
}

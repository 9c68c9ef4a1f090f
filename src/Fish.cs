/*
 * Fish swim horizontally through water tiles in shoals. Each shoal has one leader, and the
 * followers try to keep pace with it. NewShoal hands out ids from a static counter. A non-leader
 * looks up its leader in room.Scenery during construction, so the leader must be added to the room
 * before its followers. Followers spawn at a random offset around pos that lands on non-solid
 * water, then speed up or slow down to hold their x offset from the leader. Each type has its own
 * frame cycle. When Quinn is underwater nearby, most fish dash at eight times normal speed, while
 * puffers stop and inflate.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    class Fish : Scenery
    {
        public enum Type { Yellow, Blue, Eel, Puffer, Red }

        /// <summary>
        /// Stays null for leaders. Followers read its pos every calm frame.
        /// </summary>
        Fish leader;
        bool panicing;

        /// <summary>
        /// Static and only ever incremented, so each NewShoal id differs from earlier ones.
        /// </summary>
        static int maxShoalId;
        int shoalId;
        public int ShoalId
        {
            get { return shoalId; }
        }

        /// <summary>
        /// Horizontal offset from the leader chosen at spawn. Followers aim to stay within 4 pixels
        /// of leader.pos.X plus this value.
        /// </summary>
        int xInShoal;
        bool isLeader;
        public bool Leader
        {
            get { return isLeader; }
        }

        Type type;

        float anim;

        Sprite sprite;
        float speed;
        float normalSpeed;

        public Fish(Vector2 pos, Map.Room room, int shoalId, bool isLeader, Type type, bool direction)
            : base(pos, room)
        {
            this.type = type;
            this.isLeader = isLeader;
            this.shoalId = shoalId;

            Vector2 shoalPos = new Vector2(-1000000, -100000);
            // Side of the square spawn box centred on pos: 32 pixels, or 48 for red fish.
            int width = 32;
            if (type == Type.Red) width = 48;
            if (isLeader)
            {
                shoalPos = pos;
            }
            else
            {
                leader = GetLeader();
                // Retries random spots until one is water and not solid. There is no retry limit,
                // so a follower's pos needs open water inside the box.
                while (room.GetTileFromPos(shoalPos) == null || (room.GetTileFromPos(shoalPos) != null && (!room.GetTileFromPos(shoalPos).Water || room.GetTileFromPos(shoalPos).Solid)))
                {
                    xInShoal = -width / 2 + CMath.Random(width);
                    shoalPos.X = pos.X + xInShoal;
                    shoalPos.Y = pos.Y - width / 2 + CMath.Random(width);
                }
            }
            this.pos = shoalPos;

            switch (type)
            {
                case Type.Yellow:
                    sprite = new Sprite(new Rectangle(0, 1440, 16, 16), true, Graphics.Layer.Scenery);
                    break;
                case Type.Blue:
                    sprite = new Sprite(new Rectangle(48, 1440, 16, 16), true, Graphics.Layer.Scenery);
                    break;
                case Type.Red:
                    sprite = new Sprite(new Rectangle(304, 1440, 16, 16), true, Graphics.Layer.Scenery);
                    break;
                case Type.Eel:
                    sprite = new Sprite(new Rectangle(368, 1440, 16, 16), true, Graphics.Layer.Scenery);
                    break;
                case Type.Puffer:
                    sprite = new Sprite(new Rectangle(112, 1440, 16, 16), true, Graphics.Layer.Scenery);
                    break;
            }
            // Random start frame from the first two, so shoal members don't flap in step.
            sprite.SetSpriteRectX(CMath.Random(2) * 16);
            normalSpeed = 0.2f;
            speed = direction ? normalSpeed : -normalSpeed;
        }

        public static int NewShoal()
        {
            maxShoalId++;
            return maxShoalId;
        }

        private Fish GetLeader()
        {
            foreach (Fish f in room.Scenery.Where(s => { return s.GetType() == typeof(Fish); }))
            {
                if (f.isLeader && f.shoalId == shoalId) return f;
            }
            return null;
        }

        public override void UpdateUnique()
        {
            // Panic doubles the animation rate.
            anim += 0.01f * (panicing ? 2 : 1);
            switch (type)
            {
                case Type.Yellow:
                    if (anim >= 2) anim -= 2;
                    if (panicing)
                    {
                        sprite.SetSpriteRectX(32);
                    }
                    else
                    {
                        sprite.SetSpriteRectX((int)anim * 16);
                    }
                    break;
                case Type.Blue:
                    if (anim >= 4) anim -= 4;
                    sprite.SetSpriteRectX((int)anim * 16);
                    break;
                case Type.Red:
                    if (anim >= 4) anim -= 4;
                    sprite.SetSpriteRectX((int)anim * 16);
                    break;
                case Type.Eel:
                    // After the first pass through frames 0 to 7, eels loop frames 4 to 7 only.
                    // Ending a panic sets anim to 4 to rejoin that loop.
                    if (anim >= 8) anim -= 4;
                    sprite.SetSpriteRectX((int)anim * 16);
                    break;
                case Type.Puffer:
                    if (!panicing)
                    {
                        // Speed 0 outside a panic means the puffer is deflating. It plays frames
                        // from x = 96 until anim reaches 5, about 500 frames at 0.01, then sets
                        // off in a random direction.
                        if (speed == 0)
                        {
                            sprite.SetSpriteRectX(96 + (int)anim * 16);
                            if (anim >= 5)
                            {
                                anim = 0;
                                speed = (CMath.ChanceIn(2) ? normalSpeed : -normalSpeed);
                            }
                        }
                        else
                        {
                            if (anim >= 4) anim -= 4;
                            sprite.SetSpriteRectX((int)anim * 16);
                        }
                    }
                    else
                    {
                        // An inflating puffer stops, and its frames from x = 64 hold at anim 2,
                        // which is x = 96.
                        speed = 0;
                        if (anim > 2)
                        {
                            anim = 2;
                        }
                        sprite.SetSpriteRectX(64 + (int)anim * 16);
                    }
                    break;
            }
            if (panicing)
            {
                if (type != Type.Puffer)
                {
                    // Panicking non-puffers keep their direction at 8 × 0.2 = 1.6 pixels per
                    // frame.
                    if (speed > 0) speed = normalSpeed * 8;
                    else speed = -normalSpeed * 8;
                }
                // Panic starts within 64 pixels but only ends beyond 96 or when Quinn leaves the
                // water, so a fish doesn't flicker in and out of panic.
                if (!GameState.Quinn.Underwater || Vector2.Distance(GameState.Quinn.Pos, pos) > 96)
                {
                    panicing = false;
                    if (type == Type.Eel)
                    {
                        anim = 4;
                    }
                    else
                    {
                        anim = 0;
                    }
                }
            }
            else
            {
                if (GameState.Quinn.Underwater && Vector2.Distance(GameState.Quinn.Pos, pos) < 64)
                {
                    anim = 0;
                    panicing = true;
                    if (CMath.ChanceIn(2))
                    {
                        speed = -speed;
                    }
                }

                // The default target is normal speed in the current direction. Leaders always use
                // it.
                float desiredSpeed = (speed > 0 ? normalSpeed : -normalSpeed);
                if (!isLeader)
                {
                    if (speed > 0)
                    {
                        // Example moving right: with leader at x 100 and xInShoal 10, the target
                        // is 110. A follower at 100 is more than 4 behind, so it aims for 0.3. At
                        // 120 it is ahead, so it aims for 0.1.
                        if (pos.X < leader.pos.X + xInShoal - 4)
                        {
                            desiredSpeed = normalSpeed * 1.5f;
                        }
                        else if (pos.X > leader.pos.X + xInShoal + 4)
                        {
                            desiredSpeed = normalSpeed * 0.5f;
                        }
                    }
                    else
                    {
                        if (pos.X > leader.pos.X + xInShoal + 4)
                        {
                            desiredSpeed = -normalSpeed * 1.5f;
                        }
                        else if (pos.X < leader.pos.X + xInShoal - 4)
                        {
                            desiredSpeed = -normalSpeed * 0.5f;
                        }
                    }
                }

                // Puffers skip this because their speed is set by the deflate logic. Speeds above
                // the target drop by 0.05 per frame, so a fish leaving panic slows from 1.6 to 0.2
                // over about 28 frames. Speeds below the target snap up to it at once.
                if (type != Type.Puffer)
                { 
                    if (speed > 0)
                    {
                        if (speed > desiredSpeed)
                        {
                            speed -= 0.05f;
                        }
                        if (speed < desiredSpeed)
                        {
                            speed = desiredSpeed;
                        }
                    }
                    else
                    {
                        if (speed < desiredSpeed)
                        {
                            speed += 0.05f;
                        }
                        if (speed > desiredSpeed)
                        {
                            speed = desiredSpeed;
                        }
                    }
                }
            }

            pos.X += speed;

            // The check looks two frames of movement ahead and treats a missing tile like a wall.
            // The fish reverses, steps back by the new speed, and restarts its animation.
            if (room.GetTileFromPos(pos + new Vector2(speed * 2, 0)) == null || room.GetTileFromPos(pos + new Vector2(speed * 2, 0)).Solid)
            {
                speed = -speed;
                pos.X += speed;
                anim = 0;
            }
        }

        protected override void DrawI()
        {
            sprite.SetPos(pos);

            // Panicking puffers keep their last facing. Every other fish is flipped while moving
            // right.
            if ((!panicing) || (panicing && type != Type.Puffer))
            {
                sprite.SetSpriteEffect(speed > 0 ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
            }
            sprite.AddToQueue();
        }
    }
}

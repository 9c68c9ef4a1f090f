/*
 * Simulates a small ground bird that idles, pecks and hops on flat solid ground until Quinn comes
 * near or a nearby bird takes off, then flies away. Once it leaves the room it stops updating and
 * drawing. The constructor rolls a sprite variant and shifts the spawn sideways onto a valid tile.
 * UpdateUnique runs a timer-driven state machine: Waiting, Pecking and Hopping count actionTimer
 * down, and NewAction picks a successor once it drops below zero. Flying never ends that way,
 * because its timer only counts up and wraps, so a startled bird keeps flying until escaped is
 * set.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Bird : Scenery
    {
        enum Actions
        {
            Waiting,
            Pecking,
            Hopping,
            Flying
        }

        Actions action;
        bool direction;
        bool takenOff;
        bool escaped;
        float flySpeedX;
        float flySpeedY;
        float actionTimer;
        float tweetTimer;
        Vector2 originalPos;

        Sprite sprite;

        public Bird(Vector2 pos, Map.Room room, int spread)
            : base(pos, room)
        {
            this.room = room;
            sprite = new Sprite(new Rectangle(0, 1376, 16, 16), true, Graphics.Layer.Scenery);
            // A random roll swaps in the sprite row 16 px lower, giving an occasional alternate
            // look.
            if (CMath.ChanceIn(20))
            {
                sprite.SetSpriteRectY(16);
            }
            sprite.SetOriginBottom();
            PositionRandomly(spread);

            originalPos = pos;
        }

        /// <summary>
        /// Faces away from Quinn: when Quinn is to the right, direction becomes true, which moves
        /// the bird toward negative X and flips the sprite. Zeroing the timer starts the wing cycle
        /// from its first frame.
        /// </summary>
        void FlyAway()
        {
            action = Actions.Flying;
            actionTimer = 0;
            direction = GameState.Quinn.Pos.X > pos.X;
        }

        public override void EnterRoom(bool itsBeenAWhile)
        {
            // Only a long absence restores the bird; on a quick return an escaped bird stays gone
            // and a flying one keeps its course.
            if (itsBeenAWhile)
            {
                pos = originalPos;
                actionTimer = 0;
                action = Actions.Waiting;
                flySpeedX = 0;
                flySpeedY = 0;
                takenOff = false;
                escaped = false;
            }
        }

        public override void UpdateUnique()
        {
            if (!escaped)
            {
                if (action != Actions.Flying)
                {
                    // The chance is rolled again on every update, so a bird that stays within 128
                    // px of Quinn keeps getting new chances to flee.
                    if (Vector2.Distance(GameState.Quinn.Pos, pos) < 128 && CMath.ChanceIn(30))
                    {
                        FlyAway();
                    }
                    // The exact type match counts only Bird objects. The bird meets itself in the
                    // scan, but it cannot be Flying here, so only other birds within 48 px start
                    // the chain reaction.
                    foreach (Bird bird in room.Scenery.Where(s => s.GetType() == typeof(Bird)))
                    {
                        if (bird.action == Actions.Flying && CMath.ChanceIn(50))
                        {
                            if (Vector2.Distance(pos, bird.pos) < 48)
                            {
                                FlyAway();
                            }
                        }
                    }
                }

                switch (action)
                {
                    case Actions.Waiting:
                        actionTimer -= 0.1f;
                        sprite.SetPos(pos + new Vector2(0, 2));
                        break;
                    case Actions.Pecking:
                        actionTimer -= 0.1f;
                        // The frame flips between x 0 and x 16 each time the integer part of the
                        // timer changes, about every 10 updates.
                        sprite.SetSpriteRectX((int)actionTimer % 2 == 0 ? 0 : 16);
                        sprite.SetPos(pos + new Vector2(0, 2));
                        break;
                    case Actions.Hopping:
                        // Hopping drains twice as fast, and the integer part picks a three-step
                        // cycle. Counting down from 14.x the frames run 128, 144, 112, with
                        // movement only during the 128 step.
                        actionTimer -= 0.2f;
                        if ((int)actionTimer % 3 == 0)
                        {
                            sprite.SetSpriteRectX(112);
                        }
                        else if ((int)actionTimer % 3 == 2)
                        {
                            sprite.SetSpriteRectX(128);
                            pos.X += (direction ? -0.05f : 0.05f);

                            // Probes 4 px ahead at foot and head level. A missing tile, no floor
                            // or a slope ahead, or a wall at head height turns the bird round. The
                            // 0.1 nudge goes in the new direction, so the bird ends 0.05 px back
                            // on the safe side.
                            Map.Room.Tile t = room.GetTileFromPos(pos + new Vector2(direction ? -4 : 4, 8));
                            Map.Room.Tile t2 = room.GetTileFromPos(pos + new Vector2(direction ? -4 : 4, -8));
                            if (t == null || t2 == null || t.SpaceOrSlope || t2.Solid)
                            {
                                direction = !direction;
                                pos.X += direction ? -0.1f : 0.1f;
                            }
                        }
                        else if ((int)actionTimer % 3 == 1)
                        {
                            sprite.SetSpriteRectX(144);
                        }
                        sprite.SetPos(pos + new Vector2(0, 2));
                        break;
                    case Actions.Flying:
                        // In flight the timer counts up from 0 and wraps at 0.9, so it never goes
                        // negative and NewAction never interrupts the flight.
                        actionTimer += 0.1f;
                        Map.Room.Tile r = room.GetTileFromPos(pos + new Vector2(0, 8));
                        Map.Room.Tile r2 = room.GetTileFromPos(pos + new Vector2((direction ? -16 : 16), -8));
                        if (!takenOff)
                        {
                            // Lift-off comes on a random roll, or as soon as the ground below ends
                            // or a wall stands 16 px ahead at head height. Until then the bird
                            // scuttles along at 0.1 px per update.
                            if (CMath.ChanceIn(25) || r == null || r.SpaceOrSlope || r2 == null || r2.Solid)
                            {
                                takenOff = true;
                            }
                        }
                        if (!takenOff)
                        {
                            sprite.SetSpriteRectX((int)(actionTimer * 4) % 2 == 0 ? 0 : 128);
                            flySpeedX = 0.1f;
                        }
                        else
                        {
                            // With the timer in [0, 0.9), (int)(actionTimer * 5) runs 0 to 4,
                            // which selects wing frames at x 32 to 96.
                            sprite.SetSpriteRectX(32 + (int)(actionTimer * 5) * 16);
                            // Each speed climbs by random steps while it is below a cap that is
                            // re-rolled every update, so the top speed wobbles instead of
                            // settling.
                            if (flySpeedX < 2f + CMath.Random(2))
                            {
                                flySpeedX += 0.02f * CMath.Random(4);
                            }
                            if (flySpeedY < 1f + CMath.Random(2))
                            {
                                flySpeedY += 0.025f * CMath.Random(4);
                            }
                        }

                        pos.X += flySpeedX * (direction ? -1 : 1);
                        // Subtracting moves the bird up the screen; flySpeedY only grows after
                        // take-off.
                        pos.Y -= flySpeedY;
                        if (actionTimer >= 0.9)
                        {
                            actionTimer = 0;
                        }
                        sprite.SetPos(pos + new Vector2(0, 2));
                        break;
                }
                sprite.SetSpriteEffect(direction ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
                // Only the ground states get here, since Flying keeps its timer non-negative.
                if (actionTimer < 0)
                {
                    NewAction();
                }
                if (action == Actions.Hopping || action == Actions.Waiting)
                {
                    if (tweetTimer > 0)
                    {
                        tweetTimer--;
                    }
                    else if (CMath.ChanceIn(250))
                    {
                        tweetTimer = 100;
                    }
                }
                // Outside the room the bird stops updating and drawing until a long-absence
                // EnterRoom clears the flag.
                if (room.IsPosOutside(pos))
                {
                    escaped = true;
                }
            }
        }

        void PositionRandomly(int spread)
        {
            // Works on a copy and writes it back once a tile qualifies: a solid, unsloped tile at
            // the position with a non-solid tile 8 px above. With spread 32 the candidates start
            // at pos.X - 16; an odd spread is rounded down by the integer halving.
            Vector2 pos = this.pos;
            do
            {
                pos.X = this.pos.X - spread / 2 + CMath.Random(spread);
            }
            while (room.GetTileFromPos(pos) == null || room.GetTileFromPos(pos + new Vector2(0, -8)).Solid || !room.GetTileFromPos(pos).Solid || room.GetTileFromPos(pos).Slope != Map.Room.Tile.SlopeType.None);
            this.pos = pos;
        }

        void NewAction()
        {
            // For example, 9 lasts 90 updates of Waiting or Pecking but 45 of Hopping.
            actionTimer = 5 + CMath.Random(10);
            // Resetting the frame to x 0 keeps a leftover hop or wing frame from showing on the
            // new action's first update.
            sprite.SetSpriteRectX(0);
            switch (CMath.Random(3))
            {
                case 0: 
                    action = Actions.Waiting;
                    direction = CMath.ChanceIn(2);
                    break;
                case 1:
                    action = Actions.Hopping;
                    direction = CMath.ChanceIn(2);
                    break;
                case 2:
                    action = Actions.Pecking;
                    direction = CMath.ChanceIn(2);
                    break;
            }
        }

        protected override void DrawI()
        {
            // An escaped bird is not queued, so it vanishes.
            if (!escaped)
            {
                sprite.AddToQueue();
            }
        }
    }
}

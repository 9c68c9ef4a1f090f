/*
 * Simulates a rabbit that waits, hops and eats near its spawn, bolts away from Quinn and burrows
 * out of sight, then resurfaces once Quinn is far off. The constructor looks for flat solid ground
 * within 48 px; if it finds none, the rabbit is marked invalid, which turns off both update and
 * drawing. UpdateUnique drives a timer state machine. NewAction picks the next idle action when
 * actionTimer falls below zero. RunAway starts Digging, Digging ends in Underground with escaped
 * set, and the escaped branch later switches to Emerging. EnterRoom puts the rabbit back at its
 * stored spot in Waiting on every entry.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Rabbit : Scenery
    {
        enum Actions
        {
            Waiting,
            Eating,
            Hopping,
            Digging,
            Emerging,
            Underground
        }

        Actions action;
        bool valid;
        bool direction;
        bool chewing;
        bool headDown;
        bool escaped;
        int timeTillChew;
        int escapeCountdown;
        float actionTimer;
        float digTimer;
        float escapeSpeed;
        Vector2 originalPos;

        Sprite sprite;

        public Rabbit(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            this.room = room;
            sprite = new Sprite(new Rectangle(160, 1376, 16, 16), true, Graphics.Layer.Scenery);
            sprite.SetOriginBottom();
            // valid is false if 500 tries found no spot; such a rabbit never updates or draws.
            valid = PositionRandomly();
            // Stores the randomised spot, so a reset returns it there.
            originalPos = this.pos;
            escapeSpeed = 1f + CMath.Random(50) / 50f;
        }

        /// <summary>
        /// Sets the dash length in timer units and points the rabbit away from Quinn; direction
        /// true means moving toward negative X.
        /// </summary>
        void RunAway()
        {
            action = Actions.Digging;
            actionTimer = 1 + CMath.Random(30);
            direction = GameState.Quinn.Pos.X > pos.X;
            digTimer = 0;
        }

        public override void EnterRoom(bool itsBeenAWhile)
        {
            // Unlike Bird, this reset runs on every entry, so a burrowed rabbit is back in place
            // even after a short absence.
            pos = originalPos;
            actionTimer = 0;
            action = Actions.Waiting;
            escaped = false;
            digTimer = 0;
        }

        public override void LeaveRoom()
        {
            
        }

        public override void UpdateUnique()
        {
            escapeSpeed = 1.5f;
            if (valid)
            {
                // While underground the rabbit first waits out escapeCountdown updates. After
                // that, each update rolls to resurface, but only while Quinn is more than 128 px
                // away.
                if (escaped)
                {
                    if (escapeCountdown > 0)
                    {
                        escapeCountdown--;
                        return;
                    }
                    if (Vector2.Distance(GameState.Quinn.Pos, pos) > 128 && CMath.ChanceIn(100))
                    {
                        escaped = false;
                        action = Actions.Emerging;
                        // 15 timer units at 0.1 per update gives about 150 updates of the emerge
                        // animation.
                        actionTimer = 15;
                        return;
                    }
                }
                else
                {
                    if (action != Actions.Digging)
                    {
                        // Each update within 96 px of Quinn rolls again to bolt.
                        if (Vector2.Distance(GameState.Quinn.Pos, pos) < 96 && CMath.ChanceIn(5))
                        {
                            RunAway();
                        }
                        foreach (Rabbit rabbit in room.Scenery.Where(s => s.GetType() == typeof(Rabbit)))
                        {
                            // A rabbit already digging within 48 px can set this one off too, so
                            // nearby rabbits tend to scatter together.
                            if (Vector2.Distance(pos, rabbit.pos) < 48 && rabbit.action == Actions.Digging && CMath.ChanceIn(50))
                            {
                                RunAway();
                            }
                        }
                    }

                    switch (action)
                    {
                        case Actions.Emerging:
                            actionTimer -= 0.1f;
                            // The cast binds before the multiply, so a timer of 14.9 gives 576 -
                            // 14 * 16 = 352. As the timer counts down, the frame walks up toward x
                            // 576.
                            sprite.SetSpriteRectX(576 - (int)actionTimer * 16);
                            sprite.SetPos(pos + new Vector2(0, 2));
                            break;
                        case Actions.Waiting:
                            actionTimer -= 0.1f;
                            sprite.SetPos(pos + new Vector2(0, 2));
                            break;
                        case Actions.Eating:
                            actionTimer -= 0.1f;

                            // timeTillChew counts down the current chew or pause, and at zero each
                            // update rolls to switch. A finished chew starts a pause of 80 plus
                            // Random(80) updates; a new chew lasts 100 plus Random(100).
                            if (timeTillChew > 0)
                            {
                                timeTillChew--;
                            }
                            if (timeTillChew == 0 && CMath.ChanceIn(25))
                            {
                                if (chewing)
                                {
                                    chewing = false;
                                    headDown = false;
                                    timeTillChew = 80 + CMath.Random(80);
                                }
                                else
                                {
                                    timeTillChew = 100 + CMath.Random(100);
                                    chewing = true;
                                }
                            }

                            if (chewing)
                            {
                                // Chewing alternates frames 128 and 112 as the timer's integer
                                // part changes, about every 10 updates.
                                sprite.SetSpriteRectX((int)actionTimer % 2 == 0 ? 128 : 112);
                            }
                            else
                            {
                                // Head up or down is only re-rolled while the integer part is
                                // even, so the head holds its pose for runs of updates.
                                if ((int)actionTimer % 2 == 0)
                                {
                                    if (headDown)
                                    {
                                        if (CMath.ChanceIn(30))
                                        {
                                            headDown = false;
                                        }
                                    }
                                    else if (CMath.ChanceIn(10))
                                    {
                                        headDown = true;
                                    }
                                }
                                sprite.SetSpriteRectX(headDown ? 80 : 96);
                            }

                            sprite.SetPos(pos + new Vector2(0, 2));
                            break;
                        case Actions.Hopping:
                            actionTimer -= 0.2f;
                            // Four hop frames from x 16 to 64 are chosen by the integer part; at
                            // 0.2 per update each frame lasts about 5 updates.
                            sprite.SetSpriteRectX(16 + ((int)actionTimer % 4) * 16);
                            pos.X += (direction ? -0.5f : 0.5f);

                            Map.Room.Tile t = room.GetTileFromPos(pos + new Vector2(direction ? -4 : 4, 8));
                            Map.Room.Tile t2 = room.GetTileFromPos(pos + new Vector2(direction ? -4 : 4, -8));
                            // Same edge test as the bird. The 1 px nudge in the new direction
                            // undoes the 0.5 px step and leaves the rabbit 0.5 px back on the safe
                            // side.
                            if (t == null || t2 == null || t.SpaceOrSlope || t2.Solid)
                            {
                                direction = !direction;
                                pos.X += direction ? -1 : 1;
                            }
                            sprite.SetPos(pos + new Vector2(0, 2));
                            break;
                        case Actions.Digging:
                            // Digging has two phases: a dash while actionTimer is positive, then
                            // burrowing in place once it reaches zero.
                            if (actionTimer > 0)
                            {
                                actionTimer -= 0.3f;
                                sprite.SetSpriteRectX(16 + ((int)actionTimer % 4) * 16);

                                // Tiles are probed before moving and farther ahead than when
                                // hopping, at 12 and 16 px, to allow for the larger dash step.
                                // Clamping to 0 also stops an overshoot such as 0.2 - 0.3 = -0.1
                                // from staying negative.
                                Map.Room.Tile t3 = room.GetTileFromPos(pos + new Vector2(direction ? -12 : 12, 8));
                                Map.Room.Tile t4 = room.GetTileFromPos(pos + new Vector2(direction ? -16 : 16, -8));
                                pos.X += direction ? -escapeSpeed : escapeSpeed;
                                if (t3 == null || t4 == null || t3.SpaceOrSlope || t4.Solid || actionTimer <= 0)
                                {
                                    actionTimer = 0;
                                }
                            }
                            else
                            {
                                // digTimer climbs toward 13 at 0.2 per update, about 65 updates.
                                // Each whole unit advances the burrow frame by 16 px from x 144.
                                if (digTimer < 13)
                                {
                                    digTimer += 0.2f;
                                }
                                else
                                {
                                    escaped = true;
                                    action = Actions.Underground;
                                    // The wait underground before resurfacing can start is 250
                                    // plus Random(150) updates.
                                    escapeCountdown = 250 + CMath.Random(150);
                                }
                                sprite.SetSpriteRectX(144 + (int)digTimer * 16);
                            }
                            sprite.SetPos(pos + new Vector2(0, 2));
                            break;
                    }
                    sprite.SetSpriteEffect(direction ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
                    // The guard keeps an idle action from replacing Digging while its timer is
                    // parked at zero.
                    if (action != Actions.Digging && actionTimer < 0)
                    {
                        NewAction();
                    }
                    // Leaving the room bounds hides the rabbit the same way burrowing does.
                    if (room.IsPosOutside(pos))
                    {
                        escaped = true;
                    }
                }
            }
        }

        bool PositionRandomly()
        {
            Vector2 pos = this.pos;
            for (int i = 0; i < 500; i++)
            {
                // Candidates span 96 px starting at pos.X - 48. Both tile lookups must be
                // non-null, and the spot needs a solid, unsloped tile with a non-solid tile 8 px
                // above.
                pos.X = this.pos.X - 48 + CMath.Random(96);
                Map.Room.Tile t = room.GetTileFromPos(pos);
                Map.Room.Tile t2 = room.GetTileFromPos(pos + new Vector2(0,-8));
                if (t != null && t2 != null)
                {
                    if (!t2.Solid && t.Solid && t.Slope == Map.Room.Tile.SlopeType.None)
                    {
                        this.pos = pos;
                        return true;
                    }
                }
            }
            return false;
        }

        void NewAction()
        {
            // Eating overrides this timer with 15 plus Random(30) and clears the chew state, so a
            // meal starts with the head up.
            actionTimer = 5 + CMath.Random(10);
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
                    action = Actions.Eating;
                    chewing = false;
                    headDown = false;
                    timeTillChew = 100 + CMath.Random(100);
                    actionTimer = 15 + CMath.Random(30);
                    direction = CMath.ChanceIn(2);
                    break;
            }
        }

        protected override void DrawI()
        {
            // Hidden while underground, after leaving the room, or when no spot was found.
            if (valid && !escaped)
            {
                sprite.AddToQueue();
            }
        }
    }
}

/*
 * A column of vine tiles rising from a map tile that pushes Quinn back and damages Quinn on
 * contact. While Quinn's centre is within a zone reaching 64 pixels either side, lerpDown climbs
 * to 1. Each Piece is then drawn lower by a smoothed offset, and DrawI skips pieces from the
 * bottom of the list up, so the column sinks away. Outside the zone the column climbs back at a
 * slower rate. After Hit marks it dead, UpdateI removes it with an explosion and two seeds once
 * control returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
    {
    class PlantWall : WorldObject
        {
        enum Action { Wait, Rise, Attack };

        /// <summary>
        /// One 16-pixel tile of the column, with its own looping 8-frame animation.
        /// </summary>
        class Piece
            {
            Sprite sprite;
            Vector2 pos;
            float anim;

            public Vector2 Pos { get { return pos; } }


            public Piece(Vector2 pos, bool alt)
                {
                // Alternate pieces start half a cycle in, so neighbouring tiles never show the
                // same frame.
                if (alt) anim = 4;
                sprite = new Sprite(new Rectangle(0, 1760, 16, 16), true, Graphics.Layer.Tiles, true);
                sprite.SetOriginBottom();
                this.pos = pos;
                }


            /// <summary>
            /// yOffset is in pixels and moves the piece down from its resting position.
            /// </summary>
            public void Update(int yOffset)
                {
                // This advances and wraps the 8-frame cycle.
                anim += 0.1f;
                // Subtracting 8 instead of resetting to 0 keeps the fractional part, so each loop
                // lasts the same number of updates.
                if (anim >= 8)
                    anim -= 8;

                sprite.SetSpriteRectX(((int)anim) * 16);
                sprite.SetOriginBottom();
                sprite.SetPos(pos + new Vector2(0, yOffset));
                }


            public void Draw()
                {
                sprite.AddToQueue();
                }
            }


        /// <summary>
        /// A growing bud: anim rises by 0.15 per update to 7 and holds there. Once wait passes 300
        /// updates it rises again, by 0.3 per update while still below 7, otherwise by 0.15.
        /// </summary>
        class Bud
            {
            Sprite sprite;
            float anim;
            int wait;

            /// <summary>
            /// Done turns true two frames after Draw stops at 12, which leaves a short gap of
            /// updates with nothing drawn.
            /// </summary>
            public bool Done { get { return anim >= 14; } }


            public Bud(Vector2 pos)
                {
                sprite = new Sprite(new Rectangle(0, 1792, 32, 32), true, Graphics.Layer.Enemies);
                sprite.SetPos(pos + new Vector2(-2, 0));
                sprite.SetOrigin(new Vector2(32, 16));
                }


            public void Update()
                {
                wait++;
                if (anim < 7)
                    anim += 0.15f;

                if (wait > 5 * 60)
                    anim += 0.15f;

                // Capping at 11 keeps the source rectangle within twelve 32-pixel frames, even
                // though anim keeps growing toward 14.
                sprite.SetSpriteRectX((int)Math.Min(anim, 11) * 32);
                }


            public void Draw()
                {
                if (anim < 12)
                    sprite.AddToQueue();
                }
            }

        List<Piece> pieces;
        Bud bud;
        Action action;
        Rectangle attackBox;
        Rectangle detectZone;
        float anim;
        float anim2;
        float lerpDown;
        bool dead;
        bool active;


        public PlantWall(Map.Room.Tile tile, Map.Room room) : base(tile.Pos, room)
            {
            pieces = new List<Piece>();
            // PassageHeight + 1 pieces, each 16 pixels above the last, so index 0 is the bottom
            // tile.
            for (int a = 0; a < tile.PassageHeight + 1; a++)
                pieces.Add(new Piece(tile.Pos + new Vector2(0, a * -16), a % 2 == 0));

            anim2 = 4;

            // attackBox is one tile wide and PassageHeight tiles high above the base. For example,
            // PassageHeight 3 gives 4 pieces and a box from pos.Y - 48 that is 48 high.
            attackBox = new Rectangle((int)pos.X, (int)pos.Y + tile.PassageHeight * -16, 16, tile.PassageHeight * 16);
            detectZone = new Rectangle((int)pos.X - 64, (int)pos.Y + tile.PassageHeight * -16, 128, tile.PassageHeight * 16);
            SetEnemy(true);
            PickupCreationOffset = new Vector2(0, -16);
            }


        protected override void UpdateI()
            {
            if (!NoControl)
                {
                anim += 0.1f;
                anim2 += 0.1f;

                if (dead)
                    {
                    ReadyToRemove(true);
                    room.AddWorldObjectWithDelay(new Explosion(Explosion.Type.Explosion, pos + new Vector2(0, -16), room));
                    room.AddPickUp(2, PickUp.Types.Seed, pos + PickupCreationOffset);
                    return;
                    }

                active = CMath.RectangleContains(detectZone, GameState.Quinn.CenterPos);
                if (active)
                    {
                    // Sinking takes 20 updates at 0.05 and rising back takes 50 at 0.02; both
                    // directions are clamped to the range 0 to 1.
                    if (lerpDown < 1)
                        lerpDown += 0.05f;
                    if (lerpDown > 1)
                        lerpDown = 1f;
                    }
                else
                    {
                    if (lerpDown > 0)
                        lerpDown -= 0.02f;
                    if (lerpDown < 0)
                        lerpDown = 0;
                    }
                foreach (Piece p in pieces)
                    p.Update((int)(MathHelper.SmoothStep(0, 1, lerpDown) * pieces.Count * 16));

                if (GameState.Quinn.Collision(attackBox))
                    {
                    // The push depends on Quinn's direction of travel. Moving right past
                    // attackBox.X - 8 snaps Quinn back to that line, and moving left inside
                    // attackBox.X + 24 snaps Quinn out to that line, before the hit is applied.
                    if (GameState.Quinn.Velocity.X > 0 && GameState.Quinn.Pos.X > attackBox.X - 8)
                        GameState.Quinn.Pos = new Vector2(attackBox.X - 8, GameState.Quinn.Pos.Y);

                    if (GameState.Quinn.Velocity.X < 0 && GameState.Quinn.Pos.X < attackBox.X + 24)
                        GameState.Quinn.Pos = new Vector2(attackBox.X + 24, GameState.Quinn.Pos.Y);

                    GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal);
                    }
                }
            }


        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
            {
            // Further hits after death pass through.
            if (!dead)
                {
                Flash();
                SetNoControl();
                dead = true;

                return HitType.Hit;
                }

            return HitType.PassThrough;
            }


        protected override void DrawI()
            {
            // A float counter keeps the division fractional. With 4 pieces and lerpDown 0.5, piece
            // 0 gives 2/4, which is not above 0.5, so it is hidden, while piece 1 gives 3/4 and is
            // drawn. The top piece always gives (count + 1)/count, which is above 1, so it always
            // stays visible.
            for (float a = 0; a < pieces.Count; a++ )
                if ((a + 2) / pieces.Count > lerpDown)
                    pieces[(int)a].Draw();
            }

        }
    }

/*
 * Pools and simulates small visual particles such as mud, water drops, snow, bubbles and embers.
 * ParticleManager.Create takes a particle from a shared pool, or allocates one when the pool is
 * empty, initialises it for its type and adds it to the room's particle list; the LaunchCurrent
 * calls then give velocity to that latest particle. Manage updates a room's list on every call and
 * periodically moves finished particles back into the pool. Each Particle moves one axis at a time
 * and tests the 16-pixel tile it enters, which can end it, bounce it or turn it into a bubble in
 * place.
 */
using System;
using SelveNor;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Eagle_Island
{
    public static class ParticleManager
    {
        /// <summary>
        /// Idle particles, filled by Init and refilled by Manage; being a HashSet, it cannot hold
        /// the same particle twice.
        /// </summary>
        private static HashSet<Particle> particleBank;

        /// <summary>
        /// The particle from the latest Create; the LaunchCurrent methods act on it, so they need a
        /// Create call first.
        /// </summary>
        private static Particle current;

        public static void Init()
        {
            particleBank = new HashSet<Particle>();
            // Preallocates 15000 particles so Create normally reuses objects; particles allocated
            // when the pool runs dry join it once they finish.
            for (int i = 0; i < 15000; i++)
            {
                particleBank.Add(new Particle());
            }
        }



        public static void Create(Vector2 pos, Particle.Type type, Map.Room room)
        {
            Create(pos, type, room, 0);
        }

        //SPAWN PARTICLE
        public static void Create(Vector2 pos, Particle.Type type, Map.Room room, int scatter)
        {
            // HashSet order is unspecified, so First gives an arbitrary pooled particle; removing
            // it stops it being handed out again while it lives in a room.
            if (particleBank.Count > 0)
            {
                current = particleBank.First();
                particleBank.Remove(current);
            }
            else
            {
                current = new Particle();
            }
            // Init resets velocity along with every other field, so launching must come after this
            // call.
            current.Init(pos, type, room, scatter);
            room.Particles.Add(current);
        }

        public static void LaunchCircleCurrent(float power)
        {
            current.LaunchCircle(power);
        }

        public static void LaunchCurrent(float power)
        {
            current.Launch(power);
        }

        public static void LaunchCurrent(Vector2 velocity)
        {
            current.Launch(velocity);
        }

        public static void LaunchCurrent(float power, float baseAngle)
        {
            current.Launch(power, baseAngle);
        }

        /// <summary>
        /// Finished particles are not removed at once: Update and Draw skip them, and only on
        /// frames where GameState.CountFrames is a multiple of 50 are they pooled and dropped, so
        /// one can linger up to 49 frames.
        /// </summary>
        public static void Manage(List<Particle> particles)
        {
            for (int i = 0; i < particles.Count; i++)
            {
                particles[i].Update();
            }

            if (GameState.CountFrames % 50 == 0)
            {
                foreach (Particle p in particles)
                {
                    if (p.Done)
                    {
                        particleBank.Add(p);
                    }
                }

                // Uses the same Done test as the loop above, so every particle just pooled also
                // leaves the list.
                particles.RemoveAll(p => p.Done);
            }
        }

    }

    /// <summary>
    /// One pooled particle; Init reconfigures it completely, so an object can serve as any type,
    /// and CheckPosSolid even re-initialises a live particle as a bubble.
    /// </summary>
    public class Particle
    {
        /// <summary>
        /// Platform particles collide with solid tiles in CheckPosSolid; Foreground ones skip that
        /// test.
        /// </summary>
        private enum Layer
        {
            Platform = 0,
            Foreground = 1
        }

        /// <summary>
        /// Fire_A and Fire_F share their values with Ember and Bubble, so every switch below treats
        /// them as those types.
        /// </summary>
        public enum Type
        {
            Pixel = 0,
            PixelFade = 1,
            Mud = 2,
            BlueMud = 3,
            Water = 4,
            Snow = 5,
            Ice = 6,
            Bubble = 7,
            SmallBubble = 8,
            Ember = 9,
            // The fire attack's particles: embers in the air, and in water the bubbles that an
            // ember turns into.
            Fire_A = Ember,
            Fire_F = Bubble
        }

        private Layer layer;
        private Coord lastCoord;
        /// <summary>
        /// The tile last tested; CheckPosSolid reruns its tests only when the particle enters a
        /// different tile.
        /// </summary>
        private Map.Room.Tile tile;

        private Type type;
        private Vector2 pos;
        private Vector2 velocity;
        /// <summary>
        /// Drawing-only displacement used for bubble sway; pos, and so collision, ignores it.
        /// </summary>
        private Vector2 offset;
        /// <summary>
        /// The movement applied in Move this frame, normally a copy of velocity taken before weight
        /// is added.
        /// </summary>
        private Vector2 finalVelocity;
        private Color color;
        /// <summary>
        /// Added to velocity.Y each Update: positive values fall toward larger Y, negative ones
        /// rise.
        /// </summary>
        private float weight;
        /// <summary>
        /// Phase for bubble sway, started at a random value so bubbles do not sway in step.
        /// </summary>
        private float count;

        private Map.Room room;
        private bool canBounce;
        private bool canOverlapSolid;
        private bool canWaterBounce;
        private bool canUnderwater;
        private bool isUnderwaterFloater;
        private bool turnsToBubbleUnderwater;

        /// <summary>
        /// Runs from 0 to 1; at 1 the particle is Done, and collisions end a particle by setting it
        /// straight to 1.
        /// </summary>
        private float life;
        private float lifeSpeed;

        private Sprite sprite;

        public Map.Room Room { get { return room; } }

        public float Weight { get { return weight; } set { weight = value; } }

        public Color Color { get { return color; } set { color = value; } }

        public bool Done { get { return life >= 1; } }

        public Vector2 Pos { get { return pos; } set { pos = value; } }

        public Particle()
        {
            // Reset moves the sprite to ForeScenery on every Init and Init replaces this 1×1
            // rectangle, so these values only hold until the first Init.
            sprite = new Sprite(new Rectangle(0, 0, 1, 1), true, Graphics.Layer.Scenery, true);
        }

        private void Reset()
        {
            tile = null;
            lastCoord = new Coord(0, 0);
            velocity = Vector2.Zero;
            finalVelocity = Vector2.Zero;
            offset = Vector2.Zero;
            color = Color.White;
            count = CMath.Random(10000);
            weight = 0;
            life = 0;
            lifeSpeed = 0;
            isUnderwaterFloater = false;
            canBounce = false;
            layer = Layer.Platform;
            canWaterBounce = false;
            canOverlapSolid = false;
            canUnderwater = false;
            turnsToBubbleUnderwater = false;
            sprite.SetLayer(Graphics.Layer.ForeScenery);
            sprite.SetColor(Color.White);
            // SetBaseSpriteRect in Init keeps the current X offset, so clearing it here stops a
            // reused particle starting on its previous type's frame.
            sprite.SetSpriteRectX(0);
        }

        public void Init(Vector2 pos, Type type, Map.Room room, int scatter)
        {
            Reset();

            this.pos = pos;
            this.type = type;

            // Shifts the start point up to scatter pixels in a random direction before any type
            // settings.
            Scatter(scatter);

            float colorVariation = CMath.Random(100) / 100f;

            this.room = room;

            switch (type)
            {
                            case Type.Snow:
                                sprite.SetBaseSpriteRect(new Rectangle(16, 1, 3, 3));
                                weight = 0.0001f;
                                break;

                            case Type.Bubble:
                            case Type.SmallBubble:
                                sprite.SetBaseSpriteRect(new Rectangle(21, 0, 2, 2));
                                weight = -0.15f;
                                // Larger bubbles use the neighbouring 2-pixel frame and rise
                                // faster.
                                if (type == Type.Bubble && CMath.ChanceIn(2))
                                {
                                    sprite.SetSpriteRectX(2);
                                    weight = -0.2f;
                                }
                                colorVariation = CMath.Random(100) / 100f;
                                // One variation value scales both red and green, so bubbles run
                                // from blue-tinted toward near white; e.g. 0.5 gives red 175 and
                                // green 200.
                                sprite.SetColor(new Color(100 + (int)(150 * colorVariation), 
                                    150 + (int)(100 * colorVariation), 
                                    240 + CMath.Random(15)));
                                // CheckPosSolid ends a floater once it reaches a tile without
                                // water.
                                isUnderwaterFloater = true;
                                canUnderwater = true;
                                break;

                            case Type.Water:
                                sprite.SetBaseSpriteRect(new Rectangle(21, 0, 2, 2));
                                sprite.SetLayer(Graphics.Layer.Explosions);
                                sprite.SetSpriteRectX(CMath.Random(6) * 2);
                                colorVariation = CMath.Random(100) / 100f;
                                sprite.SetColor(new Color(100 + (int)(155 * colorVariation),
                                    200 + (int)(55 * colorVariation), 
                                    240 + CMath.Random(15)));
                                weight = 0.1f;
                                canUnderwater = false;
                                // Water falls, and on its first landing in water may bounce back
                                // up once; CheckPosSolid then clears this flag.
                                canWaterBounce = true;
                                break;

                            case Type.Mud:
                            case Type.BlueMud:
                            case Type.Ice:
                                // Only one of RandomiseLayer's four random results chooses
                                // Foreground, so about a quarter of these particles skip
                                // solid-tile collision.
                                RandomiseLayer();

                                switch (type)
                                {
                                    case Type.Mud:
                                    case Type.BlueMud:
                                        sprite.SetBaseSpriteRect(new Rectangle(21, 0, 2, 2));
                                        sprite.SetSpriteRectX(CMath.Random(6) * 2);
                                        break;

                                    case Type.Ice:
                                        sprite.SetBaseSpriteRect(new Rectangle(21, 8, 3, 3));
                                        // Ice frames are 3 pixels wide, so the offset steps by 3
                                        // across eight frames.
                                        sprite.SetSpriteRectX(CMath.Random(8) * 3);
                                        break;
                                }

                                switch (type)
                                {
                                    case Type.Mud:
                                        sprite.SetColor(new Color(150 + CMath.Random(60), 60 + CMath.Random(60), 35 + CMath.Random(60)));
                                        weight = 0.06f;
                                        break;

                                    case Type.BlueMud:
                                        sprite.SetColor(new Color(50 + CMath.Random(30), 110 + CMath.Random(30), 150 + CMath.Random(30)));
                                        weight = 0.06f;
                                        break;

                                    case Type.Ice:
                                        sprite.SetColor(new Color(100 + CMath.Random(50), 200 + CMath.Random(50), 200 + CMath.Random(55)));
                                        weight = 0.05f;
                                        break;
                                }

                                canUnderwater = false;
                                // Lets these particles bounce off solid tiles instead of always
                                // ending on them.
                                canBounce = true;
                                break;

                            case Type.Ember:
                                sprite.SetBaseSpriteRect(new Rectangle(21, 4, 2, 2));
                                sprite.SetSpriteRectX(CMath.Random(2) * 2);
                                weight = -0.00001f;
                                // Embers last about 67 to 100 frames, because lifeSpeed is
                                // 0.01..0.02499 and life grows to 1. Other types but PixelFade have
                                // lifeSpeed 0 and end only through collisions or bounds.
                                lifeSpeed = 0.01f + CMath.Random(1500) / 100000f;
                                // An ember entering a water tile becomes a Bubble in
                                // CheckPosSolid.
                                turnsToBubbleUnderwater = true;
                                break;

                            case Type.PixelFade:
                                sprite.SetBaseSpriteRect(new Rectangle(21, 0, 2, 2));
                                // Fades from white to its colour over the same span as an ember.
                                lifeSpeed = 0.01f + CMath.Random(1500) / 100000f;
                                break;

                            // Pixel lands here: a 2×2 rectangle, no weight and no life drain.
                            default:
                                sprite.SetBaseSpriteRect(new Rectangle(21, 0, 2, 2));
                                break;
            }
        }

        private void RandomiseLayer()
        {
            int rand = CMath.Random(4);
            if (rand == 0)
            {
                layer = Layer.Foreground;
            }
            else
            {
                layer = Layer.Platform;
            }
        }

        public void Launch(float power)
        {
            // The default angle -π/2 points along negative Y, the rising direction for weights
            // here.
            Launch(power, -(float)Math.PI / 2);
        }

        public void Launch(float power, float baseAngle)
        {
            // Spreads the direction about ±0.7 radians around baseAngle and sets speed 0.2 to
            // about 0.3 times power; e.g. power 10 gives 2 to 3 pixels a frame.
            float rand = (-700 + CMath.Random(1400)) / 1000f;
            velocity = CMath.SinCosPos(Vector2.Zero, baseAngle + rand, (0.2f + (CMath.Random(1000) / 10000f)) * power);
        }

        public void Launch(Vector2 velocity)
        {
            this.velocity = velocity;
        }

        public void LaunchCircle(float power)
        {
            // Any direction, as 628 hundredths of a radian is about one turn, at 0.02 to about
            // 0.12 times power.
            velocity = CMath.SinCosPos(Vector2.Zero, CMath.Random(628) / 100f, (0.02f + (CMath.Random(100) / 1000f)) * power);
        }

        public void Scatter(int radius)
        {
            pos = pos + CMath.SinCosPos(Vector2.Zero, CMath.Random(628) / 100f, CMath.Random(radius));
        }

        public void Update()
        {
            if (life >= 1)
            {
                return;
            }

            // Vector2 is a struct, so this copies velocity; the weight added below affects
            // movement only from next frame, except for embers, which recompute finalVelocity
            // after it.
            finalVelocity = velocity;
            life += lifeSpeed;

            count++;

            velocity.Y += weight;

            switch (type)
            {
                case Type.Bubble:
                    // Once a bubble rises faster than 1 pixel a frame its speed drops back near
                    // zero, so bubbles rise in surges: with weight -0.2, five frames from -0.01
                    // reach -1.01.
                    if (velocity.Y < -1)
                    {
                        velocity.Y = -0.01f;
                    }
                    // Sway period is 20π, about 63 frames, over 4 pixels; small bubbles sway 2
                    // pixels over about 628 frames.
                    offset.X = (float)Math.Sin(count / 10) * 4;
                    break;

                case Type.SmallBubble:
                    offset.X = (float)Math.Sin(count / 100) * 2;
                    break;

                case Type.Ember:
                    if (life < 0.5f)
                    {
                        sprite.SetColor(Color.Lerp(Color.White, Color.Orange, life * 2));
                    }
                    else
                    {
                        sprite.SetColor(Color.Lerp(Color.Orange, Color.DarkRed, (life - 0.5f) * 2));
                    }
                    // Scales the movement by remaining life, so an ember slows to a stop as it
                    // fades.
                    finalVelocity = velocity * (1 - life);
                    break;
            }

            // Moving X and Y separately lets CheckPosSolid know which axis hit a tile and reflect
            // only that component.
            Move(true);
            Move(false);


            lastCoord.X = (int)(pos.X / 16);
            lastCoord.Y = (int)(pos.Y / 16);
        }

        private void Move(bool xOrY)
        {
            if (xOrY)
            {
                pos.X += finalVelocity.X;
            }
            else
            {
                pos.Y += finalVelocity.Y;
            }

            switch (type)
            {
                case Type.Bubble:
                case Type.SmallBubble:
                    // Bubbles and water test only after the X step; a tile change from the Y step
                    // is caught at the next X test, since the tile lookup uses the full position.
                    if (xOrY) CheckPosSolid(xOrY);
                    break;

                case Type.Snow:
                    // Caps snow's fall at 0.4; every flake flips between two frames each 10 frames
                    // of the global count, so all flakes flip together.
                    if (velocity.Y > 0.4f)
                    {
                        velocity.Y = 0.4f;
                    }
                    sprite.SetSpriteRectX(((int)((float)GameState.CountFrames / 10) % 2 == 0) ? 0 : 1);
                    break;

                case Type.Water:
                    if (xOrY) CheckPosSolid(xOrY);
                    break;

                case Type.Mud:
                case Type.BlueMud:
                case Type.Ice:
                    CheckPosSolid(xOrY);
                    break;

                case Type.PixelFade:
                    // Fades toward the colour set through Color after Create; Reset sets that
                    // colour to white, so without it the particle stays white.
                    sprite.SetColor(Color.Lerp(Color.White, color, life));
                    break;

                case Type.Ember:
                    CheckPosSolid(xOrY);
                    break;
            }
        }

        public void CheckPosSolid(bool movedXorY)
        {
            // Each tile is tested once on entry, not every frame, so a particle that stays in one
            // tile is not re-tested.
            if (tile == null || tile.TileCoord != new Coord(pos / 16))
            {
                tile = room.GetTile(new Coord(pos / 16));
            }
            else
            {
                return;
            }

            if (tile == null)
            {
                life = 1;
                return;
            }

            if (turnsToBubbleUnderwater && tile.Water && !tile.Solid)
            {
                // Re-initialising in place makes the ember a still Bubble at the same spot, still
                // in the same room list.
                Init(pos, Type.Bubble, room, 0);
                return;
            }

            if (isUnderwaterFloater && !tile.Water)
            {
                life = 1;
            }

            // Ends particles more than 8 pixels below the room's bottom.
            if (pos.Y > room.PosYBottom + 8)
            {
                life = 1;
            }

            if (velocity.Y > 0 && tile.Water && !tile.Solid)
            {
                if (canWaterBounce && velocity.Y > 0.1f && CMath.ChanceIn(3))
                {
                    // Bounces up at 40% of its speed with no sideways motion; e.g. falling at 0.5,
                    // it rises at 0.2.
                    velocity.Y *= -0.4f;
                    velocity.X = 0;
                    sprite.SetSpriteRectX(0);
                    canWaterBounce = false;
                }
                else if (canUnderwater)
                {
                    velocity.X = 0;
                    // Particles allowed underwater stop drifting sideways and sink no faster than
                    // 0.2.
                    if (velocity.Y > 0.2f)
                    {
                        velocity.Y = 0.2f;
                    }
                }
                else
                {
                    if (CMath.ChanceIn(2))
                    {
                        // Init zeroes velocity, so the next lines leave it at zero and the small
                        // bubble's negative weight starts it rising from rest.
                        Init(pos, Type.SmallBubble, room, 0);
                        velocity.X = 0;
                        velocity.Y = Math.Min(0.05f, velocity.Y /= 4);
                        return;
                    }
                    else
                    {
                        life = 1;
                    }
                }
            }

            if (layer == Layer.Platform && tile.SolidButNotSlope)
            {
                if (canBounce && CMath.ChanceIn(3))
                {
                    // A side hit flips X and steps back by the new velocity; a vertical hit
                    // reverses Y at half speed, steps back and may switch to Foreground, ending
                    // further collisions.
                    if (movedXorY)
                    {
                        velocity.X *= -1;
                        pos.X += velocity.X;
                    }
                    else
                    {
                        velocity.Y *= -0.5f;
                        pos.Y += velocity.Y;
                        if (CMath.ChanceIn(2))
                        {
                            layer = Layer.Foreground;
                        }
                    }
                }
                else if (!canOverlapSolid)
                {
                    life = 1;
                }
            }
        }

        public void Draw()
        {
            // Finished particles can still sit in the room list, so they are not queued.
            if (life >= 1)
            {
                return;
            }

            sprite.SetPos(pos + offset);
            sprite.AddToQueue();


        }


    }
}

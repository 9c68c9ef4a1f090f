/*
 * Base class for objects that live in a room. Each frame, Update saves the previous position and
 * velocity, applies gravity, water drag and pixel-by-pixel collision if physics was enabled, and
 * checks for water entry. It then spawns bubbles, counts down status timers and finally calls the
 * subclass UpdateI. Movement is split into whole-pixel steps per axis, with the fractional part
 * carried in velocityRemainder, and Shunt tests each step against room solidity. Velocity and the
 * speed/angle pair are two views of the same motion that the utility methods keep in sync, and a
 * static helper picks spawn tiles away from enemies and exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public abstract class WorldObject
    {
        protected abstract void DrawI();
        protected enum SplashTypes { None, Small, Large }

        #region -- GETTERS --

        /// <summary>
        /// Combo count from the last hit, which ReadyToRemove reads to size the reward drop.
        /// </summary>
        int lastCombo;
        protected int LastCombo { get { return lastCombo; } }
        public List<WorldObject> Children { get { return children; } }
        bool canUseSlopes = true;
        public bool Frozen { get { return frozen > 0; } }
        /// <summary>
        /// Steady for frozen values of 70 and above, then alternates every 5 frames: frozen 69
        /// gives 13 (odd, true), and 64 gives 12 (false).
        /// </summary>
        public bool FrozenForEffect { get { return (frozen >= 70 || (int)(frozen / 5) % 2 != 0) ; } }
        protected bool DisablePhysics { get {return disablePhysics;} set{ disablePhysics = value; } }
        public bool NoControl { get { return noControl > 0; } }
        public bool CanUseSlopes { get { return canUseSlopes; } set { canUseSlopes = value; } }
        public Vector2 Pos { get { return pos; } set { pos = value; } }
        public Vector2 LastPos { get { return lastPos; } }
        Vector2 pickupCreationOffset = Vector2.Zero;
        protected Vector2 PickupCreationOffset { get { return pickupCreationOffset; } set { pickupCreationOffset = value; } }
        public Map.Room Room { get { return room; } set { room = value; } }
        public bool Enemy { get { return enemy; } }
        public bool Hittable { get { return hittable; } }
        public bool HitObstacle { get { return hitWallLeft || hitWallRight || hitCeiling || hitFloor; } }
        public bool HitWall { get { return hitWallLeft || hitWallRight; } }
        /// <summary>
        /// True only on the first physics frame of floor contact, because previousHitFloor holds
        /// the value from the frame before.
        /// </summary>
        public bool HitFloor { get { return hitFloor && !previousHitFloor; } }
        public Vector2 LastVelocity { get { return lastVelocity; } }
        public bool HitCeiling { get { return hitCeiling; } }
        public Vector2 Velocity { get { return velocity; } }
        public float Speed { get { return speed; } }
        /// <summary>
        /// hitBox is stored relative to pos, so this adds the truncated position to get world
        /// coordinates.
        /// </summary>
        public Rectangle HitBoxFromPos { get { return new Rectangle((int)this.pos.X + hitBox.X, (int)this.pos.Y + hitBox.Y, hitBox.Width, hitBox.Height); } }
        public byte Width { get { return width; } }
        public byte Height { get { return height; } }
        public bool OnGround { get { return onGround; } }
        public bool Underwater { get { return underwater; } }
        public bool Jumping { get { return jumping; } }   
        public bool ToRemove { get { return readyToRemove; } }
        public bool Electricing { get { return electric > 0; } }
        protected bool Flashing { get { return flash > 0; } }

        #endregion

        #region -- VARIABLES --
        protected SplashTypes splashType = SplashTypes.Large;
        /// <summary>
        /// Average of width and height, set by SetSize. FindSuitableLocation uses it to keep spawns
        /// away from enemies.
        /// </summary>
        int radius;
        /// <summary>
        /// Depth below the liquid surface that pos must pass before the object counts as
        /// underwater.
        /// </summary>
        byte offsetForWater;
        /// <summary>
        /// Frames of freezing left, raised by Freeze and reduced by one each Update.
        /// </summary>
        float frozen;

        List<WorldObject> children;
        /// <summary>
        /// posIsBase means pos is the bottom centre of the box rather than its centre. Every probe
        /// offset in the collision code switches on it.
        /// </summary>
        bool physics, disablePhysics, floats, posIsBase;
        float weight, splashWeight;
        float walkAcceleration, maxWalkSpeed;
        /// <summary>
        /// noControl is a frame countdown set by SetNoControl.
        /// </summary>
        float bounce, noControl;
        bool allowedOutsideRoom, ignoreCorners;
        protected bool disableSolidCollisions;
        Sprite spriteHitBox;
        Sprite spriteAttackBox;
        protected Vector2 pos, lastPos;
        protected bool waterResistance;
        protected Map.Room room;
        bool enemy, hittable;
        bool hitWallLeft, hitWallRight, previousHitFloor, hitFloor, hitCeiling;
        Vector2 lastVelocity;
        /// <summary>
        /// velocityRemainder holds sub-pixel movement not yet applied; UpdateDirection carries it
        /// from frame to frame.
        /// </summary>
        protected Vector2 velocity, velocityRemainder;
        /// <summary>
        /// Polar form of velocity. It is current only after UpdateSpeedAngle or one of the setters
        /// that rebuild velocity.
        /// </summary>
        float speed, angle;
        protected Rectangle hitBox;
        byte width, height;
        bool onGround, readyToRemove;
        protected bool underwater;
        protected bool feetDabbledUnderwater;
        bool jumping;
        /// <summary>
        /// Frame countdowns for the electric light and flashing, decremented in Update.
        /// </summary>
        byte electric, flash;

        HashSet<Vector2> perches; 
        #endregion

        /// <summary>
        /// splashWeight defaults to 3. The white 1x1 sprite is scaled over the hitbox when debug
        /// hitboxes are drawn.
        /// </summary>
        public WorldObject(Vector2 pos, Map.Room room)
        {
            this.pos = pos;
            this.room = room;
            this.splashWeight = 3;
            spriteHitBox = new Sprite(new Rectangle(1, 1, 1, 1), true, Graphics.Layer.Explosions);
            spriteHitBox.SetColor(new Color(1f, 1f, 1f, .5f));
            spriteAttackBox = new Sprite(new Rectangle(1, 1, 1, 1), true, Graphics.Layer.Explosions);
            spriteAttackBox.SetColor(new Color(1f, 0f, 0f, .5f));
            this.children = new List<WorldObject>();
        }
        protected void IgnoreCorners(bool value) { ignoreCorners = value; }

        public void SetSize(byte width, byte height)
        {
            SetSize(width, height, 0, false);
        }
        /// <summary>
        /// Rebuilds the hitbox around pos. Width 16 and height 24 give (-8,-12,16,24) when centred,
        /// or (-8,-24,16,24) when pos is the base, with radius 20.
        /// </summary>
        public void SetSize(byte width, byte height, byte offsetForWater, bool posIsBase = false)
        {
            this.width = width;
            this.height = height;
            this.offsetForWater = offsetForWater;
            this.radius = (width + height) / 2;
            this.posIsBase = posIsBase;
            if (posIsBase) { hitBox = new Rectangle(width / -2, -height, width, height); }
            else { hitBox = new Rectangle(width / -2, height / -2, width, height); }
            spriteHitBox.SetScale(new Vector2(width, height));
        }
        /// <summary>
        /// Replaces the box from SetSize without changing width, height or radius, which the
        /// collision probes still use.
        /// </summary>
        public void SetHitBox(int x, int y, int w, int h) { hitBox.X = x; hitBox.Y = y; hitBox.Width = w; hitBox.Height = h; }

        public void AllowOutsideRoom() { allowedOutsideRoom = true; }
        public void SetLastCombo(int combo) { this.lastCombo = combo; }
        /// <summary>
        /// Only lengthens the freeze. A multiplier of 0.5 gives 175 frames, and a weaker call while
        /// more time remains changes nothing.
        /// </summary>
        public void Freeze(float multiplier) { float f = 350 * multiplier; if (frozen < f) { frozen = f; } }
        public void SetEnemy(bool enemy = true) { this.enemy = enemy; }
        public void SetHittable(bool hittable) { this.hittable = hittable; }

        /// <summary>
        /// True if the point lies in the hitbox, or if any sample does. Samples are taken every 8
        /// pixels from the point toward the hitbox centre, up to radius, so radius 20 samples at 0,
        /// 8 and 16.
        /// </summary>
        public bool Collision(Vector2 pos, int radius)
        {
            if (HitBoxFromPos.Contains(pos)) { return true; }
            for (int i = 0; i < radius; i += 8)
            {
                if (i > radius) { i = radius; }
                Vector2 newPos = CMath.SinCosPos(pos, CMath.AngleVectors(pos, HitBoxFromPos.Center.ToVector2()), i);
                if (HitBoxFromPos.Contains(newPos)) { return true; }
            }
            return false;
        }
        public bool Collision(Rectangle rect) { return HitBoxFromPos.Intersects(rect); }
        /// <summary>
        /// Centre of the overlap rectangle, or Vector2.Zero when the rectangles do not meet.
        /// </summary>
        public Vector2 GetCollisionPos(Rectangle rect) { if (Collision(rect)) { return Rectangle.Intersect(rect, HitBoxFromPos).Center.ToVector2(); } return Vector2.Zero; }

        protected void SetBounce(float bounce) { this.bounce = bounce; }
        protected void SetFloats(bool floats) { this.floats = floats; }
        protected void SetSplashWeight(float splashWeight) { this.splashWeight = splashWeight; }
        /// <summary>
        /// Turns on UpdatePhysics. weight is divided by 50 to give the gravity added per frame, so
        /// 10 becomes 0.2.
        /// </summary>
        protected void SetPhysics(float weight = 0) { physics = true; this.weight = weight / 50; }
        protected void SetWalkSpeed(float acceleration, float speed) { maxWalkSpeed = speed; walkAcceleration = acceleration; }
        /// <summary>
        /// Direction comes from the sign of amount, which is halved underwater or in the air.
        /// Acceleration applies only while below walkSpeed (eight times the maximum underwater),
        /// then speed is clamped to maxWalkSpeed: with maximum 2, acceleration 0.1 and amount 1 on
        /// the ground, 1.95 becomes 2.05 and clamps to 2. A zero amount brakes by ten times the
        /// acceleration on the ground and five in the air, stopping at zero instead of reversing.
        /// </summary>
        public void Walk(float amount)
        {
            float walkSpeed = maxWalkSpeed;
            if (underwater) { walkSpeed *= 8; }

            if (underwater || !onGround) { amount /= 2; }
            if (amount > 0)
            {
                if (velocity.X < walkSpeed) { velocity.X += walkAcceleration * amount; }
                if (velocity.X > maxWalkSpeed) { velocity.X = maxWalkSpeed; }
            }
            else if (amount < 0)
            {
                if (velocity.X > -walkSpeed) { velocity.X += walkAcceleration * amount; }
                if (velocity.X < -maxWalkSpeed) { velocity.X = -maxWalkSpeed; }
            }
            else
            {
                if (velocity.X < 0) { velocity.X += walkAcceleration * (onGround ? 10 : 5); if (velocity.X > 0) { velocity.X = 0; } }
                else if (velocity.X > 0) { velocity.X -= walkAcceleration * (onGround ? 10 : 5); if (velocity.X < 0) { velocity.X = 0; } }
            }
        }
        /// <summary>
        /// Enemies lose control for 20 frames and others for 40; Update counts it down.
        /// </summary>
        protected void SetNoControl() { this.noControl = Enemy ? 20 : 40; }

        /// <summary>
        /// Only sets the ToRemove flag. Sounds, ice shards and rewards are produced here
        /// immediately.
        /// </summary>
        protected void ReadyToRemove(bool andPopSoundAndReward = true)
        {
            readyToRemove = true;
            if (andPopSoundAndReward)
            {
                Audio.Play("enemy_pop", this);
                if (Frozen) { Audio.Play("enemy_smash", this); } 
            }

            if (Frozen)
            {
                // One shard per 12 square pixels, so a 16x16 object bursts into 21. Each shard is
                // launched as the newest entry in room.Particles.
                int count = (width * height) / 12;
                for (int i = 0; i < count; i++)
                {
                    ParticleManager.Create(posIsBase ? pos + new Vector2(0, height / -2) : pos, Particle.Type.Ice, room, width);
                    room.Particles.Last().Launch(4);
                }
            }

            // Rewards use the combo from the last hit. Combo 3 with no perk bonus gives 2 seeds, a
            // gem (combo above 1) and a health pickup (combo divisible by 3).
            if (enemy && andPopSoundAndReward)
            {
                room.AddPickUp(lastCombo-1+(int)Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.CoinEnemy), PickUp.Types.Seed, pos + pickupCreationOffset);
                if (lastCombo > 1) { room.AddPickUp(1, PickUp.Types.Gem, pos + pickupCreationOffset); }
                room.AddPickUp(lastCombo % 3 == 0 ? 1 : 0, PickUp.Types.Health, pos + pickupCreationOffset);
            }
        }

        public float DistanceFrom(Vector2 pos, bool includeRadius)
        {
            return Vector2.Distance(this.pos, pos);
        }

        protected void Electric() { electric = 50; }
        protected void Flash() { flash = 6; }
        protected void LongFlash() { flash = 10; }

        /// <summary>
        /// Previous position and velocity are saved before physics runs, so the splash check's
        /// LastVelocity is this frame's starting velocity.
        /// </summary>
        public void Update()
        {
            lastPos = pos;
            lastVelocity = velocity;
            if (physics) { UpdatePhysics(); }
            CheckAndSetUnderwater();
            if (underwater && splashWeight > 0)
            {
                // Bubbles appear with a 1 in 300 chance per frame, plus a 1 in 10 chance once
                // speed exceeds 0.2.
                if (CMath.ChanceIn(300) || (Vector2.Distance(Vector2.Zero, velocity) > 0.2f && CMath.ChanceIn(10)))
                {
                    ParticleManager.Create(pos - new Vector2(width / 2, height / 4) + new Vector2(CMath.Random(width), CMath.Random(height / 4)), Particle.Type.Bubble, room);
                }
            }

            // Timers tick before UpdateI, so subclasses see the already-reduced values.
            if (flash > 0) { flash--; }
            if (electric > 0) { electric--; }
            if (frozen > 0) { frozen--; }
            if (noControl > 0) { noControl--; }

            SoundUpdate();
            UpdateI();
        }
        /// <summary>
        /// Wall and ceiling flags are cleared each frame. hitFloor survives while the object is on
        /// the ground, and its old value goes to previousHitFloor for the HitFloor edge check.
        /// </summary>
        private void UpdatePhysics()
        {
            hitWallLeft = false;
            hitWallRight = false;
            previousHitFloor = hitFloor;
            if (!onGround) { hitFloor = false; }
            hitCeiling = false;

            if (!disablePhysics)
            {
                // Out of water, gravity is added and falling is capped at 6 pixels per frame.
                if (!underwater)
                {
                    velocity.Y += weight;
                    if (velocity.Y > 6) { velocity.Y = 6; }
                }
                else
                {
                    // Underwater, horizontal speed is held to half the walking maximum, and
                    // sinking faster than 3 is braked by 0.03 per frame. Floating objects rise by
                    // 0.08 per frame until moving up at 1; others sink at half gravity.
                    if (maxWalkSpeed > 0)
                    {
                        if (velocity.X > maxWalkSpeed / 2) { velocity.X = maxWalkSpeed / 2; }
                        if (velocity.X < maxWalkSpeed / -2) { velocity.X = maxWalkSpeed / -2; }
                    }
                    if (velocity.Y > 3) { velocity.Y -= .03f; }

                    if (floats && velocity.Y > -1) { velocity.Y -= .08f; }
                    else { velocity.Y += weight / 2; }
                }

                // Vertical movement is resolved before horizontal, each with its own ground test.
                UpdateDirection(true);
                UpdateDirection(false);

                // Above the room's top edge, the object is kept at least 8 pixels inside the left
                // and right room bounds.
                if (pos.Y < room.PosY)
                {
                    if (pos.X < room.PosX + 8) { pos.X = room.PosX + 8; }
                    else if (pos.X > room.PosXRight - 8) { pos.X = room.PosXRight - 8; }
                }
            }
        }
        /// <summary>
        /// Spawns count water particles at pos. Each is launched with the given power at an angle
        /// computed from the velocity with 3 added to its Y.
        /// </summary>
        protected void Splash(int count, float launchPower, Vector2 velocity)
        {
            for (int i = 0; i < count; i++)
            {
                ParticleManager.Create(pos, Particle.Type.Water, room);
                ParticleManager.LaunchCurrent(launchPower, CMath.AngleVectors(velocity + new Vector2(0,3), Vector2.Zero));
            }
        }
        /// <summary>
        /// underwater compares pos, less offsetForWater, against the liquid surface, while
        /// feetDabbledUnderwater tests the bottom edge; a larger Y is deeper. A splash fires only
        /// on the frame the feet first go under while falling faster than 0.05.
        /// </summary>
        private bool CheckAndSetUnderwater()
        {
            bool previouslyFeetDabbleUnderwater = feetDabbledUnderwater;
            underwater = pos.Y - offsetForWater > room.LiquidPosY;
            if (posIsBase) { feetDabbledUnderwater = pos.Y > room.LiquidPosY; }
            else { feetDabbledUnderwater = pos.Y + height / 2 > room.LiquidPosY; }
            if (!previouslyFeetDabbleUnderwater && feetDabbledUnderwater && LastVelocity.Y > .05f && splashType != SplashTypes.None)
            {
                // Large splashes only make a sound from a fall speed of at least 0.1.
                if (splashType == SplashTypes.Large && LastVelocity.Y >= .1) { Audio.Play("splash", this); }
                else if (splashType == SplashTypes.Small) { Audio.Play("splash_small", this); }
                Map.Room.Tile tile = room.GetTileFromPos(pos);
                // Particle count and power scale with impact speed and splashWeight: speed 2 and
                // weight 3 give 30 particles at power 4.53.
                Splash((int)(Vector2.Distance(Vector2.Zero, LastVelocity) * splashWeight * 5), .03f + Vector2.Distance(Vector2.Zero, LastVelocity) * splashWeight * .75f, LastVelocity);
                if (tile != null) { tile.Splash(velocity.Y * 3); }
                // On entry, waterResistance quarters horizontal speed and cuts vertical speed to
                // two thirds.
                if (waterResistance) { velocity.X /= 4; velocity.Y /= 1.5f; }
            }
            // Shunt also calls this during a step, so a crossing can be detected and splash
            // mid-move.
            return underwater;
        }
        /// <summary>
        /// Adds velocity to the carried remainder and spends it one pixel per Shunt call. A blocked
        /// step discards what is left and sets the matching hit flag. For example, velocity 2.3
        /// with remainder 0.5 makes 2.8: two steps are taken and 0.8 is stored for the next frame.
        /// </summary>
        private void UpdateDirection(bool vertically)
        {
            // Ground state is refreshed before each axis, so Shunt's downward shortcut uses the
            // current contact.
            TestOnGround();

            float remainder = vertically ? velocity.Y + velocityRemainder.Y : velocity.X + velocityRemainder.X;
            if (remainder != 0)
            {
                while (remainder <= -1)
                {
                    remainder++;
                    if (Shunt(-1, vertically)) { remainder = 0; if (vertically) { hitCeiling = true; } else { hitWallLeft = true; } break; }
                }
                while (remainder >= 1)
                {
                    remainder--;
                    // Contact below counts as ground only out of water, so a blocked step
                    // underwater leaves onGround false.
                    if (Shunt(1, vertically)) { remainder = 0; if (vertically) { if (!underwater) { onGround = true; } } else { hitWallRight = true; } break; }
                }

                if (vertically) { velocityRemainder.Y = remainder; }
                else { velocityRemainder.X = remainder; }
            }
        }
        /// <summary>
        /// Moves pos one pixel, or returns true when the step is blocked. With
        /// disableSolidCollisions set, the step always succeeds.
        /// </summary>
        private bool Shunt(sbyte direction, bool vertically)
        {
            if (disableSolidCollisions) 
            {
                if (vertically) { pos.Y += direction; } 
                else { pos.X += direction; }
                return false;
            }

            Map.Room.Tile hitTile = null;

            // Offset from pos to the pixel just past the leading edge. With height 24, moving down
            // gives 13 when centred or 1 when pos is the base; moving up gives -13 or -25.
            float distance = posIsBase ? direction > 0 ? 1 : -height - 1 : direction > 0 ? height / 2 + 1 : height / -2 - 1;

            if (vertically)
            {
                // A downward step while on the ground skips the probes and is treated as a floor
                // hit, unless ignoreCorners is set.
                if (direction < 0 || !onGround || ignoreCorners)
                {
                    // The centre, right and left points of the leading edge must all be clear for
                    // the step to happen.
                    Vector2 d = pos + new Vector2(0, distance);
                    if (!room.IsPosSolid(d, ignoreCorners))
                    {
                        Vector2 dRight = d + new Vector2(width/2, 0);
                        if (!room.IsPosSolid(dRight, ignoreCorners))
                        {
                            Vector2 dLeft = d + new Vector2(width / -2, 0);
                            if (!room.IsPosSolid(dLeft, ignoreCorners))
                            {
                                pos.Y += (direction);

                                // A rising step that leaves the water ends the climb. Floating
                                // objects with clear edges are set one pixel past the underwater
                                // threshold, with upward speed removed.
                                if (underwater && direction < 0)
                                {
                                    if (!CheckAndSetUnderwater())
                                    {
                                        if (floats)
                                        {
                                            Vector2 posRight = pos + new Vector2(width / 2, distance);
                                            Vector2 posLeft = pos + new Vector2(width / -2, distance);
                                            int liquidPosY = room.LiquidPosY;
                                            if (!room.IsPosSolid(posRight, ignoreCorners) && !room.IsPosSolid(posLeft, ignoreCorners))
                                            {
                                                pos.Y = (liquidPosY + offsetForWater + 1);
                                                if (velocity.Y < 0) { velocity.Y = 0; }
                                            }
                                        }
                                        return true;
                                    }
                                }
                                else if (!underwater && direction > 0 && velocity.Y < 2)
                                {
                                    // A slow descent (under 2) that enters water stops 2 pixels
                                    // past the threshold; faster falls continue down.
                                    if (CheckAndSetUnderwater())
                                    {
                                        if (velocity.Y < 0) { velocity.Y = 0; }
                                        pos.Y = (room.LiquidPosY + offsetForWater + 2);
                                        return true;
                                    }
                                }
                                return false;
                            }
                        }
                    }
                }

                // When blocked vertically, jumping ends only while falling. Speeds beyond 1 in
                // either direction bounce, while smaller ones stop.
                if(velocity.Y > 0){ jumping = false; }
                hitFloor = true;
                if (velocity.Y > 1  || velocity.Y < -1)
                {
                    PushOutDropDown();
                    velocity.Y *= -bounce;
                    
                    Vector2 p = pos + new Vector2(0, distance);
                    hitTile = room.GetTileFromPos(p);
                    // Bouncing off a TopLeft slope nudges X by -0.025 and off a TopRight slope by
                    // +0.025; any other tile halves X.
                    if (bounce > 0 && hitTile != null)
                    {
                        if (hitTile.Slope == Map.Room.Tile.SlopeType.TopLeft) { velocity.X += -.025f; }
                        else if (hitTile.Slope == Map.Room.Tile.SlopeType.TopRight) { velocity.X += .025f; }
                        else { velocity.X /= 2; }
                    }
                }
                else { velocity.Y = 0; }
                return true;
            }
            else
            {
                // Side probes sit one pixel past the half width, at the top of the box and at the
                // bottom raised by half the width plus 2. Lower bumps therefore do not block and
                // are climbed by PushOutDropDown; width 16 lifts the low probe by 10.
                Vector2 d = pos + new Vector2((width / 2 + 1) * direction, posIsBase ? -height : -height / 2);
                Vector2 e = pos + new Vector2((width / 2 + 1) * direction, posIsBase ? 0 : height / 2);
                e.Y -= width / 2f + 2;

                // Unless AllowOutsideRoom was called, touching the room's side bounds also blocks
                // like a wall.
                if ((room.IsPosSolid(e, ignoreCorners) || room.IsPosSolid(d, ignoreCorners)) ||
                    ((!this.allowedOutsideRoom) && (this.pos.X + this.width / -2 <= this.room.PosX || this.pos.X + this.width / 2 >= this.room.PosXRight)))
                {
                    // With bounce, the reversed speed is applied to pos immediately; otherwise
                    // horizontal speed is zeroed.
                    if (bounce > 0) { this.velocity.X *= -bounce; this.pos.X += this.velocity.X; }
                    else { this.velocity.X = 0; }
                    return true;
                }
                this.pos.X += direction;
                if (canUseSlopes) { PushOutDropDown(); }
                return false;
            }
        }
        /// <summary>
        /// Probes one pixel below the bottom edge at the centre and both corners. Rising or being
        /// underwater always means not grounded.
        /// </summary>
        private void TestOnGround()
        {
            if (this.velocity.Y >= 0)
            {
                Vector2 p, pRight, pLeft;
                if (posIsBase)
                {
                    p = pos + new Vector2(0, 1);
                    pRight = pos + new Vector2(width / 2, 1);
                    pLeft = pos + new Vector2(width / -2, 1);
                }
                else 
                {
                    p = pos + new Vector2(0, height/2 + 1);
                    pRight = pos + new Vector2(width / 2, height / 2 + 1);
                    pLeft = pos + new Vector2(width / -2, height / 2 + 1);
                }

                if ((room.IsPosSolid(p) || room.IsPosSolid(pLeft) || room.IsPosSolid(pRight)) && !underwater)
                {
                    onGround = true;
                }
                else { onGround = false; }
            }
            else
            {
                onGround = false;
            }
        }
        /// <summary>
        /// First moves down until the top-centre point is clear of solid. On the ground it then
        /// follows slopes: if the foot point is free, the pixel under it is free and solid lies 8
        /// pixels below, it steps down one pixel; if the foot point is inside solid, it rises until
        /// clear. In the air it pushes sideways until both bottom corners, one pixel up, are clear.
        /// </summary>
        private void PushOutDropDown()
        {
            int relPos = posIsBase ? 0 : height / 2;

            Vector2 d = this.pos + new Vector2(0, posIsBase ? -height : -height/2);
            while (room.IsPosSolid(d, ignoreCorners)) { this.pos.Y++; d.Y++; }

            if (this.onGround)
            {
                Vector2 d2 = pos + new Vector2(0, relPos);
                if (!room.IsPosSolid(d2, ignoreCorners))
                {
                    Vector2 d3 = pos + new Vector2(0, relPos + 1);
                    Vector2 d4 = pos + new Vector2(0, relPos + 8);
                    if (room.IsPosSolid(d3, ignoreCorners) || !room.IsPosSolid(d4, ignoreCorners)) { return; }
                    this.pos.Y++;
                }
                while (room.IsPosSolid(d2, ignoreCorners)) { this.pos.Y--; d2.Y--; }
            }
            else if (!this.onGround)
            {
                Vector2 d2 = pos + new Vector2(width / 2, relPos - 1);
                Vector2 d3 = pos + new Vector2(width / -2, relPos - 1);
                while (room.IsPosSolid(d2, ignoreCorners)) { this.pos.X--; d2.X--; }
                while (room.IsPosSolid(d3, ignoreCorners)) { this.pos.X++; d3.X++; }
            }
        }

        /// <summary>
        /// Sets upward velocity directly, replacing any vertical speed, and adds a randomly
        /// numbered jump sound when isQuill is true.
        /// </summary>
        protected void Jump(float power, bool isQuill)
        {
            this.velocity.Y = -power;
            this.jumping = true;
            if (isQuill) { Audio.Play("player_jump" + CMath.Random(3), this); }
            Audio.Play("man_jump", this);
        }
        /// <summary>
        /// Divides upward speed by 1.5, so -3 becomes -2; falling is untouched.
        /// </summary>
        protected void DiscourageJump()
        {
            if (velocity.Y < 0) { velocity.Y /= 1.5f; }
        }
        private void SoundUpdate()
        {
        }


        #region utility

        protected void SetPos(Vector2 newPos)
        {
            pos = newPos;
        }
        protected void SetPosStopVelocity(Vector2 newPos)
        {
            pos = newPos;
            velocity = Vector2.Zero;
        }
        /// <summary>
        /// SetAngle and SetSpeed rebuild velocity from the polar pair.
        /// </summary>
        protected void SetAngle(float angle)
        {
            this.angle = angle;
            UpdateVelocity();
        }
        protected void SetSpeed(float speed)
        {
            this.speed = speed;
            UpdateVelocity();
        }
        /// <summary>
        /// Compares against the stored speed, which reflects velocity only as of the last sync.
        /// </summary>
        protected void LimitSpeed(float limit)
        {
            if (speed > limit)
            {
                speed = limit;
                UpdateVelocity();
            }
        }
        /// <summary>
        /// Slow and Accelerate first resync from velocity, since physics changes velocity without
        /// updating speed and angle. Slow stops at zero instead of reversing.
        /// </summary>
        protected void Slow(float amount)
        {
            UpdateSpeedAngle();
            speed -= amount;
            if (speed < 0) { speed = 0; }
            UpdateVelocity();
        }
        protected void Accelerate(float amount)
        {
            UpdateSpeedAngle();
            speed += amount;
            UpdateVelocity();
        }

        /// <summary>
        /// The velocity setters refresh speed and angle, so later polar edits start from the right
        /// values.
        /// </summary>
        public void SetVelocity(Vector2 newVelocity)
        {
            this.velocity = newVelocity;
            UpdateSpeedAngle();
        }

        public void AddVelocity(Vector2 addVelocity)
        {
            this.velocity += addVelocity;
            UpdateSpeedAngle();
        }

        protected void UpdateVelocity()
        {
            this.velocity = CMath.SinCosPos(Vector2.Zero, angle, speed);
        }

        protected void UpdateSpeedAngle()
        {
            this.speed = Vector2.Distance(Vector2.Zero, velocity);
            this.angle = CMath.AngleVectors(Vector2.Zero, velocity);
        }

        #endregion


        public virtual HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            return HitType.PassThrough;
        }

        protected virtual void UpdateI() { }

        /// <summary>
        /// Light strength is electric / 10, capped at 3: 50 frames left gives 3, and 20 gives 2.
        /// </summary>
        public void Draw()
        {
            // The hitbox overlay is rebuilt from the live box on each draw, so SetHitBox changes
            // show.
            if (Graphics.DrawHitboxes)
            {
                spriteHitBox.SetPos(new Vector2(HitBoxFromPos.X, HitBoxFromPos.Y));
                spriteHitBox.SetScale(new Vector2(HitBoxFromPos.Width, HitBoxFromPos.Height));
                spriteHitBox.AddToQueue();
            } 
            if (Electricing) { Graphics.AddLight(new Light(Math.Min(3f, electric / 10f), pos, Color.Yellow)); }
            DrawI();
        }

        #region -- STATIC HELPERS --
        /// <summary>
        /// Tries position types in the order given, considering only tiles with an accessible tile
        /// above or below. A tile is rejected if its centre (Pos plus 8 on each axis) is within an
        /// enemy's radius plus 32, or within 128 of any exit. The first acceptable tile is removed
        /// from every position list so it is not handed out twice, and its Pos is returned;
        /// Vector2.Zero means nothing fit.
        /// </summary>
        public static Vector2 FindSuitableLocation(Map.Room room, List<TilePositionType> positionTypes)
        {
            foreach (TilePositionType type in positionTypes)
            {
                foreach (Map.Room.Tile t in room.PositionTiles[type].Where(t => t.upTile.AccessibleSpaceTraversal || t.downTile.AccessibleSpaceTraversal))
                {
                    bool closeToEnemy = false;
                    bool closeToExit = false;

                    #region testIfAnywereClose
                    foreach (WorldObject wo in room.WorldObjects.Where(wo => wo.Enemy))
                    { if (Vector2.Distance(t.Pos + new Vector2(8), wo.pos) < (wo.radius + 32)) { closeToEnemy = true; } }
                    foreach (Map.Room.Exit e in room.Exits)
                    { if (Vector2.Distance(t.Pos + new Vector2(8), e.Pos) < (128)) { closeToExit = true; } }
                    #endregion

                    if (!closeToEnemy && !closeToExit)
                    {
                        foreach (TilePositionType positionType in Enum.GetValues(typeof(TilePositionType))) { room.PositionTiles[positionType].Remove(t); }
                        return t.Pos;
                    }
                }
            }
            return Vector2.Zero;
        }
        #endregion
    }
}

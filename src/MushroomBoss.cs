/*
 * Drives a mushroom boss as a timed state machine: the body rises into the room, then the boss
 * loops through shaking out spores, a blow attack that spins its face away, a vulnerable pause and
 * a turn back to the front. The face's turn is faked from one angle: the angle's sine shifts the
 * face sideways and its cosine squeezes it horizontally. Update must run every frame, because each
 * mode counts frames through modeTimer, and SetMode resets that counter. Spores are nested world
 * objects that fall with per-type motion.
 */
using Microsoft.Xna.Framework;
using System;

namespace Eagle_Island
{
    class MushroomBoss : Boss
    {
        #region Private Fields

        private Map.Room room;
        private Sprite spriteBody;
        private Sprite spriteFace;
        /// <summary>
        /// Offset from the room origin shared by body and face; the rise animation changes only its
        /// Y value.
        /// </summary>
        private Vector2 posInRoom;
        private int modeTimer;
        private int center;
        /// <summary>
        /// The face's turn angle in radians, kept within -π to π by Update; 0 faces forward.
        /// </summary>
        private float angle;

        Modes mode;

        enum Modes
        {
            Initial,
            TitleWait,
            Blow,
            Vulnerable,
            TurnToFaceForward,
            ShakeSpores
        }

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The body starts 240 pixels down, half hidden, and rises during the Initial mode.
        /// </summary>
        public MushroomBoss(Map.Room room)
        {
            spriteBody = new Sprite(new Rectangle(0, 0, 432, 240), true, Graphics.Layer.BackgroundTiles, Graphics.Textures["boss_a"], true);
            spriteFace = new Sprite(new Rectangle(0, 0, 176, 128), true, Graphics.Layer.Enemies, Graphics.Textures["boss_a"]);
            spriteFace.AddAnimation("forward", new Rectangle(0, 1920, 176, 128), 1, 0);
            spriteFace.SetAnimation("forward");

            this.room = room;
            posInRoom = new Vector2(216, 240);
            spriteBody.SetPos(room.Pos + posInRoom);
            spriteFace.SetPos(room.Pos + posInRoom);

            SetMode(Modes.Initial);
            // The room-space X of the body's centre, 216, converted to world X for placing the
            // spores.
            center = (int)room.Pos.X + 216;
        }

        #endregion Public Constructors

        #region Public Methods
        
        /// <summary>
        /// Fades out the current music rather than cutting it, ahead of the boss song started at
        /// the end of the rise.
        /// </summary>
        public void Activate()
        {
            Audio.StopSong(false);
        }

        public void Update()
        {
            switch (mode)
            {
                case Modes.Initial:
                    UpdateInitial();
                    break;
                case Modes.TitleWait:
                    UpdateTitleWait();
                    break;
                case Modes.ShakeSpores:
                    UpdateShakeSpores();
                    break;
                case Modes.Blow:
                    UpdateBlow();
                    break;
                case Modes.Vulnerable:
                    UpdateVulnerable();
                    break;
                case Modes.TurnToFaceForward:
                    TurnToFaceForwardUpdate();
                    break;
            }

            // Wrapping turns a swing just past -π into a value near +π, which is the range
            // TurnToFaceForward handles.
            angle = MathHelper.WrapAngle(angle);

            spriteBody.Update(room.Pos + posInRoom);

            // The second value equals cos(angle); for example, at angle π/3 the face moves 80 *
            // 0.87 ≈ 69 pixels sideways and is scaled to a width of 0.5.
            float px = (float)Math.Sin(angle), py = (float)Math.Sin(angle + MathHelper.PiOver2);

            spriteFace.Update(room.Pos + posInRoom + new Vector2(px * 80, 48));
            spriteFace.SetScale(new Vector2(Math.Abs(py), 1));
        }

        /// <summary>
        /// Waits 240 frames, then rises 0.2 pixels per frame from Y 240 to Y 120, which takes about
        /// 600 frames of camera shake and rumble.
        /// </summary>
        void UpdateInitial()
        {
            modeTimer++;
            if (modeTimer >= 240)
            {
                if (posInRoom.Y > 120)
                {
                    posInRoom.Y -= 0.2f;
                    Camera.Shake(2);
                    Input.Vibrate(Input.Vibrates.Weak, 50);
                }
                else
                {
                    SetMode(Modes.TitleWait);
                    Audio.PlaySong("boss");
                }
            }
        }

        void UpdateTitleWait()
        {
            modeTimer++;
            if (modeTimer == 120)
            {
                SetMode(Modes.ShakeSpores);
            }
        }

        /// <summary>
        /// The face wobbles by up to ±0.1 rad; one spore volley drops at frame 180, and the Blow
        /// attack starts at frame 360.
        /// </summary>
        void UpdateShakeSpores()
        {
            modeTimer++;
            // Frame 314 is almost exactly five full periods of sin(t/10), so the wobble stops near
            // zero.
            if (modeTimer < 314)
            {
                angle = (float)Math.Sin(modeTimer / 10f) / 10f;
            }
            if (modeTimer == 180)
            {
                CreateSpores();
            }
            if (modeTimer == 360)
            {
                SetMode(Modes.Blow);
            }
        }

        /// <summary>
        /// Drops four spores of one shared random type, 64 pixels apart, at X = centre -96, -32,
        /// +32 and +96, 48 pixels below the room's top.
        /// </summary>
        void CreateSpores()
        {
            int y = room.PosY + 48;
            Spore.Types type = (Spore.Types)CMath.Random(3);
            for (int i = 0; i < 4; i++)
            {
                Spore spore = new Spore(new Vector2(center - 96 + i * 64, y), room, type);
                room.AddWorldObjectWithDelay(spore);
            }
        }

        void UpdateBlow()
        {
            modeTimer++;
            if (modeTimer >= 120)
            {
                if (modeTimer < 240)
                {
                    // progress runs from 0 to 1, so the angle swings up to sin(1), about 0.84 rad.
                    float progress = (modeTimer - 120) / 120f;
                    angle = (float)Math.Sin(progress);
                }
                else
                {
                    // After the swing up, the face turns at 0.02 rad per frame from about 0.84 to
                    // -π, roughly 199 frames, and then becomes vulnerable.
                    if (angle > -MathHelper.Pi)
                        angle -= 0.02f;
                    if (angle <= -MathHelper.Pi)
                    {
                        SetMode(Modes.Vulnerable);
                    }
                    // Red smoke comes from the face every fifth frame only while it is still
                    // within a quarter turn of front.
                    if (angle > -MathHelper.PiOver4 && modeTimer % 5 == 0)
                    {
                        room.AddWorldObjectWithDelay(new Smoke(spriteFace.Pos, room, 1, 0.01f, CMath.Random(200) / 1000f, Color.Red), true);
                    }
                }
            }
        }

        /// <summary>
        /// Holds vulnerable for 360 frames before turning back.
        /// </summary>
        void UpdateVulnerable()
        {
            modeTimer++;
            if (modeTimer >= 360)
            {
                if (modeTimer == 360)
                {
                    SetMode(Modes.TurnToFaceForward);
                }
            }
        }

        /// <summary>
        /// Coming from Vulnerable, the wrapped angle sits near +π, so it drops 0.02 per frame to
        /// about 0 over roughly 157 frames, then snaps to 0 and restarts the spore cycle.
        /// </summary>
        void TurnToFaceForwardUpdate()
        {
            if (angle > -MathHelper.Pi && angle < 0)
            {
                angle -= 0.02f;
            }
            else if (angle > 0.02f)
            {
                angle -= 0.02f;
            }
            else
            {
                angle = 0;
                SetMode(Modes.ShakeSpores);
            }
        }

        /// <summary>
        /// Every mode change resets the frame counter, so each Update method counts from 0 inside
        /// its own mode.
        /// </summary>
        void SetMode(Modes mode)
        {
            this.mode = mode;
            modeTimer = 0;
        }
        
        public void Draw()
        {
            spriteBody.AddToQueue();

            // The face is hidden while turned more than a quarter turn away, which is the half
            // where cos(angle) would flip it.
            if (angle > -MathHelper.PiOver2 && angle < MathHelper.PiOver2)
            {
                spriteFace.AddToQueue();
            }
        }

        #endregion Public Methods

        /// <summary>
        /// A falling spore whose vertical acceleration and sideways motion depend on its type.
        /// </summary>
        class Spore : WorldObject
        {
            #region Public Enums

            public enum Types
            {
                Wave,
                Gas,
                Bomb
            }

            #endregion Public Enums

            #region Private Fields

            Types type;
            Sprite sprite;
            int timer;
            int startX;

            #endregion Private Fields

            #region Public Constructors

            public Spore(Vector2 pos, Map.Room room, Types type) : base(pos, room)
            {
                sprite = new Sprite(true, Graphics.Layer.Enemies, Graphics.Textures["boss_a"]);
                sprite.AddAnimation("fall", new Rectangle(2032, 0, 16, 16), 1, 0);
                sprite.SetAnimation("fall");
                startX = (int)pos.X;

                this.type = type;
            }

            #endregion Public Constructors

            #region Protected Methods
            
            /// <summary>
            /// Bomb spores keep accelerating by 0.1 per frame with no cap, while Gas and Wave
            /// spores gain 0.05 per frame until their fall speed reaches about 2.
            /// </summary>
            protected override void UpdateI()
            {
                timer++;
                switch (type)
                {
                    case Types.Bomb:
                        velocity.Y += 0.1f;
                        break;
                    case Types.Gas:
                        if (velocity.Y < 2)
                        {
                            velocity.Y += 0.05f;
                        }
                        break;
                    case Types.Wave:
                        if (velocity.Y < 2)
                        {
                            velocity.Y += 0.05f;
                        }
                        // Wave spores sway ±32 pixels around their starting X, with one full sway
                        // about every 63 frames.
                        pos.X = startX + (float)Math.Sin(timer / 10f) * 32f;
                        break;
                }

                pos += velocity;

                sprite.Update(pos, Frozen);
            }

            protected override void DrawI()
            {
                sprite.AddToQueue();
            }
            #endregion Protected Methods
        }
    }
}

/*
 * Describes one drawable rectangle of a texture, with position, origin, scale, rotation, colour
 * and an optional set of named strip animations. Update advances the current animation and copies
 * its frame rectangle into the sprite, then, when the sprite follows a WorldObject, takes that
 * object's position. AddToQueue hands the sprite to Graphics with a draw mode, and Draw renders it
 * either in colour or, in the normals pass, from the frame stored one or two heights below it.
 * Positions are rounded to whole pixels and offset by the camera unless the sprite was built
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    public class Sprite
    {
        /// <summary>
        /// When set, Update copies this object's position each call, replacing any position given
        /// through SetPos.
        /// </summary>
        private WorldObject worldObject;
        private Graphics.Layer layer;
        private Vector2 pos;
        private Vector2 origin;
        private Rectangle baseSpriteRect;
        /// <summary>
        /// The base rect is the frame's place in the texture; drawSpriteRect is what is drawn, the
        /// base moved by SetSpriteRectX/Y offsets or the normals-pass shift.
        /// </summary>
        private Rectangle drawSpriteRect;
        private Color color;
        private SpriteEffects spriteEffect;
        private Texture2D texture;
        private float rotate;
        private float tiltNormalX;
        private float tiltNormalY;
        /// <summary>
        /// False keeps the sprite out of the normals pass in Draw.
        /// </summary>
        private bool normals;
        private bool normalsShouldInvertR = true;
        /// <summary>
        /// Set only when a texture was given; otherwise Draw uses Graphics.Textures["a"].
        /// </summary>
        private bool customTexture;
        /// <summary>
        /// Camera-relative sprites have Camera.DisplayPos subtracted when drawn.
        /// </summary>
        private bool onCamera;
        private bool precision;
        private Graphics.DrawMode drawMode;

        private Vector2 scale = Vector2.One;
        private Vector2 drawPos = Vector2.Zero;

        private Animation currentAnimation;
        private Dictionary<string, Animation> animations;

        public SpriteEffects SpriteEffect { get { return spriteEffect; } }

        public Animation CurrentAnimation { get { return currentAnimation; } }

        public bool NormalsShouldInvertR { get { return normalsShouldInvertR; } set { normalsShouldInvertR = value; } }
        public Vector2 Origin { get { return origin; } }
        public Rectangle BaseSpriteRect { get { return baseSpriteRect; } }
        public float Rotate { get { return rotate; } set { rotate = value; } }
        public Vector2 Pos { get { return pos; } }
        public int Width { get { return baseSpriteRect.Width; } }
        public int Height { get { return baseSpriteRect.Height; } }
        public Graphics.Layer Layer { get { return layer; } }
        public float TiltNormalX { get { return tiltNormalX; } set { tiltNormalX = value; } }
        public float TiltNormalY { get { return tiltNormalY; } set { tiltNormalY = value; } }

        public Sprite(WorldObject worldObject, Graphics.Layer layer, Texture2D texture, Vector2 origin)
        {
            Init(new Rectangle(0, 0, 0, 0), true, layer, texture, true);
            this.worldObject = worldObject;
            this.origin = origin;
        }

        public Sprite(bool onCamera, Graphics.Layer layer, Texture2D texture)
        {
            Init(new Rectangle(0, 0, 0, 0), onCamera, layer, texture, true);
        }

        public Sprite(Rectangle baseSpriteRect, bool onCamera, Graphics.Layer layer)
        {
            Init(baseSpriteRect, onCamera, layer, null, true);
        }

        public Sprite(Rectangle baseSpriteRect, bool onCamera, Graphics.Layer layer, bool normals)
        {
            Init(baseSpriteRect, onCamera, layer, null, normals);
        }

        public Sprite(Rectangle baseSpriteRect, bool onCamera, Graphics.Layer layer, Texture2D texture)
        {
            Init(baseSpriteRect, onCamera, layer, texture, true);
        }

        /// <summary>
        /// With precision, Draw places the sprite at its exact position instead of rounding it to
        /// whole pixels.
        /// </summary>
        public Sprite(Rectangle baseSpriteRect, bool onCamera, Graphics.Layer layer, Texture2D texture, bool normals = true, bool precision = false)
        {
            Init(baseSpriteRect, onCamera, layer, texture, normals);
            this.precision = precision;
        }

        private void Init(Rectangle baseSpriteRect, bool onCamera, Graphics.Layer layer, Texture2D texture, bool normals)
        {
            pos = Vector2.Zero;

            // The origin defaults to the rect centre by integer division, e.g. a 3×3 rect gives
            // (1, 1).
            origin = new Vector2(baseSpriteRect.Width / 2, baseSpriteRect.Height / 2);
            this.baseSpriteRect = baseSpriteRect;
            drawSpriteRect = baseSpriteRect;
            this.layer = layer;
            color = Color.White;
            spriteEffect = SpriteEffects.None;
            this.texture = texture;
            if (texture != null)
            {
                customTexture = true;
            }
            this.onCamera = onCamera;
            this.normals = normals;
            animations = new Dictionary<string, Animation>();
        }

        //IMPORTANT
        public void Update(Vector2 pos, bool frozen = false)
        {
            // SetPos runs first, so a sprite tied to a WorldObject still ends with the object's
            // position.
            SetPos(pos);
            Update(frozen);
        }

        //IMPORTANT
        public void Update(bool frozen)
        {
            if (currentAnimation != null)
            {
                currentAnimation.Update(frozen);
                // Overwrites both rectangles with the animation frame, so SetSpriteRectX/Y offsets
                // do not survive an Update while an animation is active.
                drawSpriteRect = currentAnimation.Rectangle;
                baseSpriteRect = drawSpriteRect;
            }

            if (worldObject != null)
            {
                pos = worldObject.Pos;
            }
        }

        #region ~ ~ ~ ANIMATION CONTROL ~ ~ ~

        public void AddAnimation(string name, Rectangle rect)
        {
            // Dictionary.Add throws ArgumentException on a repeated name, so each name can be
            // added once.
            animations.Add(name, new Animation(name, rect));
        }

        public void AddAnimation(string name, Rectangle rect, int length, float speed, bool loop = true)
        {
            animations.Add(name, new Animation(name, rect, length, speed, loop));
        }

        public void RandomiseAnimationFrame()
        {
            // Picks a counter anywhere up to just below Length, e.g. Length 4 gives
            // Random(399)/100; it needs a current animation.
            currentAnimation.SetAnimCounter((float)CMath.Random((currentAnimation.Length - 1) * 100 + 99) / 100);
        }

        public void SetAnimationFrame(int frame)
        {
            // Sets the counter only; the frame number and rectangle follow at the next Update,
            // which also adds one step.
            currentAnimation.SetFrame(frame);
        }

        public void SetAnimationFrameMultiplier(string name, int frame, float multiplier)
        {
            animations[name].SetFrameMultiplier(frame, multiplier);
        }

        public void SetAnimation(string name)
        {
            // Switching names restarts the animation; asking for the one already playing keeps its
            // progress but clears reverse play.
            if (currentAnimation == null || currentAnimation.Name != name)
            {
                ForceAnimation(name);
            }
            currentAnimation.Reverse(false);
        }

        public void SetAnimationOffsetY(int y)
        {
            currentAnimation.SetOffsetY(y);
        }

        public void SetAnimationReverse(string name)
        {
            if (currentAnimation == null || currentAnimation.Name != name)
            {
                ForceAnimation(name);
            }
            currentAnimation.Reverse(true);
        }

        public void ForceAnimation(string name)
        {
            // Unknown names throw KeyNotFoundException; each name maps to one stored instance, so
            // Reset restarts that shared object.
            currentAnimation = animations[name];
            currentAnimation.Reset();
        }

        public bool AnimationEnded()
        {
            // Reads currentAnimation.Name, so it needs a current animation, unlike the named
            // overload, which returns false without one.
            return AnimationEnded(currentAnimation.Name);
        }

        public bool AnimationEnded(string name)
        {
            return currentAnimation != null && currentAnimation.Name == name && currentAnimation.Ended;
        }

        public bool IsAnimationFrame(int frame)
        {
            return currentAnimation != null && IsAnimationFrame(currentAnimation.Name, frame);
        }

        public bool IsAnimationFrame(string name, int frame)
        {
            return currentAnimation != null && currentAnimation.Name == name && currentAnimation.IsFrame(frame);
        }

        /// <summary>
        /// True only on the Update that moves into the frame, while IsAnimationFrame stays true for
        /// the frame's whole duration.
        /// </summary>
        public bool HitAnimationFrame(int frame)
        {
            return currentAnimation != null && HitAnimationFrame(currentAnimation.Name, frame);
        }

        public bool HitAnimationFrame(string name, int frame)
        {
            return currentAnimation != null && currentAnimation.Name == name && currentAnimation.HitFrame(frame);
        }

        /// <summary>
        /// A horizontal strip of equal frames: frame n is drawn at baseRect.X + n × width, e.g.
        /// base X 32, width 16 and frame 2 give X 64.
        /// </summary>
        public class Animation
        {
            private string name;
            private int offsetY;
            private int offsetX;
            private Rectangle baseRect;
            private Rectangle currentRect;
            private int length;
            private int lastFrame;
            private int frame;
            private float speed;
            private float anim;
            private bool loop;
            private bool ended;
            private bool reverse;
            /// <summary>
            /// Per-frame speed factors, 1 by default; a factor of 2 on a frame with speed 0.25
            /// makes it last 2 updates instead of 4.
            /// </summary>
            private float[] frameMultipliers;

            public string Name { get { return name; } }
            public bool Ended { get { return ended; } }
            public bool Beginning { get { return anim == 0; } }
            public int Length { get { return length; } }
            public Rectangle Rectangle { get { return new Rectangle(currentRect.X + offsetX, currentRect.Y + offsetY, currentRect.Width, currentRect.Height); } }

            public Animation(string name, Rectangle rect)
            {
                // A single still frame: speed 0 keeps the counter at 0, so it never reports Ended.
                Init(name, rect, 1, 0, false);
            }

            public Animation(string name, Rectangle rect, int length, float speed, bool loop)
            {
                Init(name, rect, length, speed, loop);
            }

            private void Init(string name, Rectangle rect, int length, float speed, bool loop)
            {
                this.name = name;
                baseRect = rect;
                currentRect = rect;
                this.length = length;
                this.speed = speed;
                this.loop = loop;
                frameMultipliers = new float[length];
                for (int i = 0; i < length; i++)
                {
                    frameMultipliers[i] = 1;
                }
            }

            public void Reset()
            {
                anim = 0;
                ended = false;
                reverse = false;
                // Leaves frame and lastFrame as they were; the next Update recomputes them.
                currentRect = baseRect;
            }

            public void SetOffsetY(int y)
            {
                offsetY = y;
            }

            public void SetFrameMultiplier(int frame, float multiplier)
            {
                frameMultipliers[frame] = multiplier;
            }

            public void SetAnimCounter(float frame)
            {
                anim = frame;
            }

            public void SetFrame(int frame)
            {
                anim = frame;
            }

            public void Update(bool frozen)
            {
                if (frozen)
                {
                    return;
                }
                if (!reverse)
                {
                    // The speed factor comes from the frame the counter is in before this step.
                    anim += speed * frameMultipliers[(int)anim];
                    // E.g. length 4, speed 0.5: a counter at 3.5 reaches 4, then loops to 0 or,
                    // without loop, stays on frame 3 with Ended set.
                    if (anim >= length)
                    {
                        if (loop)
                        {
                            anim -= length;
                        }
                        else
                        {
                            ended = true;
                            anim = length - 1;
                        }
                    }
                }
                else
                {
                    anim -= speed * frameMultipliers[(int)anim];
                    if (anim <= 0)
                    {
                        if (loop)
                        {
                            // Wraps below length, so a counter of exactly 0 stays on frame 0.
                            anim = (anim + length) % length;
                        }
                        else
                        {
                            ended = true;
                            // A non-looping reverse play stops on frame 0 and reports Ended on the
                            // update it gets there.
                            anim = 0;
                        }
                    }
                }
                // Keeping the previous frame is what lets HitFrame tell that a frame was just
                // entered.
                lastFrame = frame;
                frame = (int)anim;

                currentRect.X = baseRect.X + frame * baseRect.Width;
            }

            public void Reverse(bool reverse)
            {
                this.reverse = reverse;
            }

            public bool IsFrame(int checkFrame)
            {
                return frame == checkFrame;
            }

            public int CurrentFrame()
            {
                return frame;
            }

            public bool HitFrame(int checkFrame)
            {
                return lastFrame != checkFrame && frame == checkFrame;
            }
        }

        #endregion

        #region ~ ~ ~ SETTERS ~ ~ ~

        #region ~ Origin Setter ~

        public void SetOrigin(Vector2 origin)
        {
            this.origin = origin;
        }

        /// <summary>
        /// The origin setters read Width and Height from the base rect, so they must follow any
        /// rect change; Width / 2 is integer division.
        /// </summary>
        public void SetOriginBottomLeft()
        {
            origin = new Vector2(0, Height);
        }

        public void SetOriginBottomRight()
        {
            origin = new Vector2(Width, Height);
        }

        public void SetOriginBottom()
        {
            SetOriginBottom(0);
        }

        public void SetOriginBottom(int minus)
        {
            origin = new Vector2(Width / 2, Height - minus);
        }

        public void SetOriginTop()
        {
            origin = new Vector2(Width / 2, 0);
        }

        public void SetOriginTopLeft()
        {
            origin = Vector2.Zero;
        }

        #endregion

        #region ~ Scale Setter ~

        public void SetScale(float scale)
        {
            this.scale = new Vector2(scale);
        }

        public void SetScale(Vector2 scale)
        {
            this.scale = scale;
        }

        #endregion Scale

        #region ~ Rotate Setter ~

        public void SetRotate(float rotate)
        {
            this.rotate = rotate;
        }

        #endregion Rotate

        #region ~ Position Setter ~

        public void SetPos(Vector2 pos)
        {
            this.pos = pos;
        }

        #endregion Position

        #region ~ Color Setter ~

        public void SetColor(Color color)
        {
            this.color = color;
        }

        #endregion Color

        #region ~ Sprite Effect Setter ~

        public void SetSpriteEffect(SpriteEffects spriteEffect)
        {
            this.spriteEffect = spriteEffect;
        }

        #endregion Sprite Effects

        #region ~ Draw Mode Setter ~

        private void SetDrawMode(Graphics.DrawMode drawMode)
        {
            this.drawMode = drawMode;
        }

        #endregion Draw Mode

        #region ~ Layer Setter ~

        public void SetLayer(Graphics.Layer layer)
        {
            this.layer = layer;
        }

        #endregion Layers

        #region ~ Sprite Rect ~

        public void SetSpriteRectX(int offsetX)
        {
            // The offset is from the base rect, not cumulative: calling with 2 twice still draws
            // at base X + 2.
            drawSpriteRect.X = baseSpriteRect.X + offsetX;
        }

        public void SetSpriteRectY(int offsetY)
        {
            drawSpriteRect.Y = baseSpriteRect.Y + offsetY;
        }

        public void SetBaseSpriteRect(Rectangle rect)
        {
            // Keeps the current frame offset across the change: a sprite drawn 2 pixels right of
            // the old base is drawn 2 pixels right of the new one.
            Rectangle diff = drawSpriteRect;
            diff.X -= baseSpriteRect.X;
            diff.Y -= baseSpriteRect.Y;
            baseSpriteRect = rect;
            drawSpriteRect = rect;
            drawSpriteRect.X += diff.X;
            drawSpriteRect.Y += diff.Y;
        }

        #endregion

        #endregion

        #region ~ ~ ~ GRAPHICS ~ ~ ~

        #region ~ Add To Queue ~

        public void AddToQueue(Graphics.DrawMode drawMode)
        {
            this.drawMode = drawMode;

            // Freeze mode also adds a small cyan light at the sprite's position.
            if (drawMode == Graphics.DrawMode.Freeze)
            {
                Graphics.AddLight(new Light(1, pos, Color.Cyan));
            }

            Graphics.AddSprite(this);
        }

        public void AddToQueue()
        {
            // Resets the mode to Normal, so an earlier Flash or Freeze does not carry over.
            drawMode = Graphics.DrawMode.Normal;
            Graphics.AddSprite(this);
        }

        #endregion

        #region ~ Draw ~

        public void Draw(SpriteBatch spriteBatch, bool normals = false)
        {
            Draw(spriteBatch, normals, false);
        }

        public void Draw(SpriteBatch spriteBatch, bool normals, bool extraNormalForSmoke)
        {
            // In the normals pass only sprites built with normals draw; the colour pass draws all.
            if (!normals || normals && this.normals)
            {
                // Precision keeps fractional positions; otherwise the screen position is rounded
                // to whole pixels after any camera offset.
                if (precision)
                    drawPos = onCamera ? pos - Camera.DisplayPos : pos;
                else if (onCamera)
                {
                    drawPos.X = (float)Math.Round(pos.X - Camera.DisplayPos.X);
                    drawPos.Y = (float)Math.Round(pos.Y - Camera.DisplayPos.Y);
                }
                else
                {
                    drawPos.X = (float)Math.Round(pos.X);
                    drawPos.Y = (float)Math.Round(pos.Y);
                }
                // Skips sprites whose screen position lies more than about two sprite sizes
                // outside the main render target.
                if (drawPos.X > -baseSpriteRect.Width * scale.X * 2 &&
                    drawPos.X < Graphics.RtMain.Width + baseSpriteRect.Width * 2 &&
                    drawPos.Y > -baseSpriteRect.Height * scale.Y * 2 &&
                    drawPos.Y < Graphics.RtMain.Height + baseSpriteRect.Height * 2)
                {
                    if (normals)
                    {
                        // Normals are stored below the colour frame in the texture, two frame
                        // heights down for smoke, so the source rect shifts down for this draw and
                        // back after it.
                        drawSpriteRect.Y += drawSpriteRect.Height * (extraNormalForSmoke ? 2 : 1);

                        if (drawMode == Graphics.DrawMode.Flash)
                        {
                            Graphics.SetInvert(spriteBatch, Graphics.EffectInvert, false, true);
                        }
                        else
                        {
                            // Mirroring a sprite mirrors its normals' horizontal direction, so a
                            // flipped sprite raises the first flag unless NormalsShouldInvertR is
                            // off or the mode is Electric.
                            Graphics.SetInvert(spriteBatch, Graphics.EffectInvert, spriteEffect == SpriteEffects.FlipHorizontally &&
                                normalsShouldInvertR && 
                                drawMode != Graphics.DrawMode.Flash &&
                                drawMode != Graphics.DrawMode.Electric, 
                                drawMode == Graphics.DrawMode.Electric);
                        }
                    }
                    else
                    {
                        Graphics.SetFlash(spriteBatch, Graphics.EffectFlash, drawMode);
                    }
                    Color colorDraw = color;
                    if (normals)
                    {
                        // Normal data is drawn untinted, or red in Flash mode, as the sprite's
                        // colour would alter the stored normals.
                        colorDraw = drawMode == Graphics.DrawMode.Flash ? Color.Red : Color.White;
                    }
                    spriteBatch.Draw(customTexture ? texture : Graphics.Textures["a"], drawPos, drawSpriteRect, colorDraw,
                        rotate, origin, scale, spriteEffect, 0f);
                    // Counts only sprites that passed the screen test.
                    Graphics.SpritesDrawn++;
                    if (normals)
                    {
                        drawSpriteRect.Y -= drawSpriteRect.Height * (extraNormalForSmoke ? 2 : 1);
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}

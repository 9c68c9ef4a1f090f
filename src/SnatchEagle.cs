/*
 * Scripts an eagle that snatches Chickie2. While active it slides left across the backdrop, then
 * reappears off the room's top-left corner in the foreground and homes in on a point offset from
 * Chickie2. After capture it climbs away to the right carrying Chickie2. The offset follows each
 * frame of the snatch animation, and the single sprite switches layer depending on whether
 * DrawIfBackground or DrawI queues it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class SnatchEagle : WorldObject
    {
        Sprite sprite;
        bool active;
        bool foreground;
        bool captured;

        public SnatchEagle(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(1024, 0, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true);

            sprite.AddAnimation("background", new Rectangle(1024, 512, 256, 256), 1, 0, true);
            sprite.AddAnimation("dive", new Rectangle(1024, 0, 256, 256), 1, 0, true);
            sprite.AddAnimation("snatch", new Rectangle(1024, 0, 256, 256), 4, 0.2f, false);

            sprite.ForceAnimation("dive");
        }

        protected override void UpdateI()
        {
            if (active)
            {
                //Keep track of chickie to snatch
                Vector2 snatchOffset = new Vector2(-41, -77);
                // Frame 0 and any animation other than snatch keep the default offset; frames 1 to
                // 3 move the grip point as the snatch plays.
                if (sprite.CurrentAnimation.Name == "snatch")
                {
                    if (sprite.CurrentAnimation.CurrentFrame() == 1)
                        snatchOffset = new Vector2(0, -84);
                    if (sprite.CurrentAnimation.CurrentFrame() == 2)
                        snatchOffset = new Vector2(30, -84);
                    if (sprite.CurrentAnimation.CurrentFrame() == 3)
                        snatchOffset = new Vector2(52, -45);
                }

                if (!foreground)
                {
                    // In the background pass it moves 4 pixels left per update until it is 64
                    // pixels past the room's left edge. It then jumps to 128 pixels above and left
                    // of the room's corner for the foreground dive.
                    pos.X -= 4;

                    if (pos.X < Map.CurrentRoom.Pos.X - 64)
                    {
                        foreground = true;
                        sprite.SetAnimation("dive");

                        pos = Map.CurrentRoom.Pos + new Vector2(-128);
                    }

                }
                else if (!captured)
                {
                    // Homes at a constant 6 pixels per update straight at the grip point, and
                    // captures once within 12 pixels.
                    velocity = CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(pos, GameState.Chickie2.Pos + snatchOffset), 6);
                    pos += velocity;

                    if (Vector2.Distance(pos, GameState.Chickie2.Pos + snatchOffset) < 12)
                    {
                        Capture();
                    }
                }
                else
                {
                    // After capture it accelerates to at most 2 pixels per update upward and 6
                    // rightward.
                    if (velocity.Y > -2)
                        velocity.Y -= 0.2f;
                    if (velocity.X < 6)
                        velocity.X += 0.25f;

                    pos += velocity;

                }

                sprite.Update(pos);

                // The offset is recomputed after sprite.Update so the carried Chickie2 matches the
                // frame just advanced to, not the previous one.
                if (captured)
                {
                    snatchOffset = new Vector2(-41, -77);
                    if (sprite.CurrentAnimation.Name == "snatch")
                    {
                        if (sprite.CurrentAnimation.CurrentFrame() == 1)
                            snatchOffset = new Vector2(0, -84);
                        if (sprite.CurrentAnimation.CurrentFrame() == 2)
                            snatchOffset = new Vector2(30, -84);
                        if (sprite.CurrentAnimation.CurrentFrame() == 3)
                            snatchOffset = new Vector2(52, -45);
                    }
                    // Chickie2 is placed at pos minus the offset, the inverse of the homing
                    // target, which is Chickie2 plus the offset.
                    GameState.Chickie2.Pos = pos - snatchOffset;
                }
            }
        }

        private void Activate()
        {
            active = true;

            // Starts 64 pixels left of the room and already in the foreground, so activating this
            // way skips the background pass.
            pos = Map.CurrentRoom.Pos + new Vector2(-64,0);
            foreground = true;
        }


        private void Capture()
        {
            captured = true;

            GameState.Chickie2.Capture();

            sprite.SetAnimation("snatch");

            Map.CurrentRoom.AddScenery(new EnemyBurst(GameState.Chickie2.Pos, Map.CurrentRoom, 24, true));
            Camera.Shake(6);
        }

        public void DrawIfBackground()
        {
            if (active && !foreground)
            {
                // The layer is set on every queue because DrawI puts the same sprite on the
                // Enemies layer.
                sprite.SetLayer(Graphics.Layer.Backdrop);
                sprite.AddToQueue();
            }
        }

        protected override void DrawI()
        {
            if (foreground)
            {
                sprite.SetLayer(Graphics.Layer.Enemies);
                sprite.AddToQueue();
            }
        }
    }
}

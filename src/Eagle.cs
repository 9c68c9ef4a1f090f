/*
 * Runs a scripted eagle that stays put until the snatch action is tapped. It then flies diagonally
 * as one full-size sprite and, on reaching a fixed x, lands with a camera shake and a spread of
 * smoke bursts. After landing it is drawn as six separately positioned parts, with body and head
 * bobbing on a shared sine. The landed flag gates both the movement and which set of sprites is
 * drawn.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Eagle : WorldObject
    {
        /// <summary>
        /// Parts of the landed eagle, keyed by name; all are flipped horizontally in the
        /// constructor and queued only after landing.
        /// </summary>
        Dictionary<string, Sprite> sprites;
        Sprite fullSizeSprite;

        bool active;
        bool landed;

        float breath = 0;

        public Eagle(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            sprites = new Dictionary<string, Sprite>();
            sprites.Add("body", new Sprite(new Rectangle(0, 0, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true));
            sprites.Add("head", new Sprite(new Rectangle(256, 0, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true));
            sprites.Add("wing", new Sprite(new Rectangle(512, 0, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true));
            sprites.Add("backwing", new Sprite(new Rectangle(768, 0, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true));
            sprites.Add("tail", new Sprite(new Rectangle(0, 512, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true));
            sprites.Add("leg", new Sprite(new Rectangle(256, 512, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true));

            fullSizeSprite = new Sprite(new Rectangle(1024, 0, 256, 256), true, Graphics.Layer.Enemies, Graphics.Textures["eagle"], true);
            fullSizeSprite.AddAnimation("background", new Rectangle(1024, 512, 256, 256), 1, 0, true);
            fullSizeSprite.AddAnimation("dive", new Rectangle(1280, 0, 256, 256), 2, 0.018f, false);
            fullSizeSprite.AddAnimation("snatch", new Rectangle(1024, 0, 256, 256), 4, 0.2f, false);

            fullSizeSprite.ForceAnimation("dive");

            foreach (Sprite sprite in sprites.Values)
                sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
        }

        /// <summary>
        /// Called on each tap of the snatch action, so a later tap forces the dive animation again.
        /// </summary>
        private void Activate()
        {
            active = true;
            fullSizeSprite.ForceAnimation("dive");
        }

        protected override void UpdateI()
        {
            if (Input.Tap(Input.Actions.EagleSnatch))
                Activate();

            // breath grows by 0.1 per update, giving a sine period of about 63 updates with 1
            // pixel of travel either way.
            breath += 0.1f;

            sprites["tail"].SetPos(pos);
            sprites["body"].SetPos(pos + new Vector2(0, (float)Math.Sin(breath)));
            // The head uses the same sine one radian behind the body, so it trails the body's bob
            // rather than moving with it.
            sprites["head"].SetPos(pos + new Vector2(0, (float)Math.Sin(breath-1)));
            sprites["leg"].SetPos(pos);
            sprites["wing"].SetPos(pos);
            sprites["backwing"].SetPos(pos);

            fullSizeSprite.Update(pos);

            if (active && !landed)
            {
                // Moves 3 right and 2 down per update until it is 170 pixels past the room's left
                // edge. The else branch runs once, since it sets landed and this block needs
                // landed false.
                if (pos.X < room.Pos.X + 170)
                {

                    pos += new Vector2(3, 2);
                }
                else
                {
                    landed = true;

                    //Proper whoosh
                    Camera.Shake(8);

                    // The five bursts sit at -48, -24, 0, 24 and 48 pixels across, with the outer
                    // and centre ones 22 pixels lower than the inner pair.
                    room.AddScenery(new EnemyBurst(pos + new Vector2(0, 72), room, 32, true, EnemyBurst.Speeds.Slow));
                    room.AddScenery(new EnemyBurst(pos + new Vector2(24, 50), room, 32, true, EnemyBurst.Speeds.Slow));
                    room.AddScenery(new EnemyBurst(pos + new Vector2(48, 72), room, 32, true, EnemyBurst.Speeds.Slow));
                    room.AddScenery(new EnemyBurst(pos + new Vector2(-24, 50), room, 32, true, EnemyBurst.Speeds.Slow));
                    room.AddScenery(new EnemyBurst(pos + new Vector2(-48, 72), room, 32, true, EnemyBurst.Speeds.Slow));
                }
            }
        }

        protected override void DrawI()
        {
            if (!landed)
            {
                fullSizeSprite.AddToQueue();
                return;
            }

            // Parts are queued with the back wing first and the front wing last.
            sprites["backwing"].AddToQueue();
            sprites["tail"].AddToQueue();
            sprites["body"].AddToQueue();
            sprites["head"].AddToQueue();
            sprites["leg"].AddToQueue();
            sprites["wing"].AddToQueue();
        }

        /// <summary>
        /// Every hit reports a hit and changes no state, so the eagle takes no damage.
        /// </summary>
        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            return HitType.Hit;
        }
    }
}

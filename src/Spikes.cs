/*
 * Static spike scenery that deals one Normal hit to Quinn on every update in which Quinn's
 * position point lies in a 16 by 12 box starting 8 pixels below the spike's position.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace Eagle_Island
    {
    class Spikes : Scenery
        {
        Sprite sprite;


        public Spikes(Vector2 pos, Map.Room room) : base(pos, room)
            {
            sprite = new Sprite(new Rectangle(688, 1184, 16, 32), true, Graphics.Layer.BackScenery);
            sprite.SetPos(pos);
            sprite.SetOrigin(new Vector2(0, 16));
            hitBox = new Rectangle((int)pos.X, (int)pos.Y + 8, 16, 12);
            }


        public override void UpdateUnique()
            {
            // Only Quinn's Pos point is tested, truncated to integers, rather than Quinn's whole
            // hit box.
            if(hitBox.Contains(new Point((int)GameState.Quinn.Pos.X, (int)GameState.Quinn.Pos.Y)))
                {
                GameState.Quinn.Hit(this, Vector2.Zero, 1, AttackType.Normal);
                }
            }


        protected override void DrawI()
            {
            sprite.AddToQueue();
            }
        }
    }

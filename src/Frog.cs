/*
 * A frog that picks a random action whenever its counter runs out: sit still, puff, or hop a few
 * times in a random direction. actionCounter counts frames for Sit but completed animation cycles
 * for Blow and Hop. Before each hop frame it checks the tile 16 pixels ahead, and if it can't
 * stand there it switches to sitting for 50 frames. Position and facing are pushed to the sprite
 * at the end of every update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    class Frog : Scenery
    {
        private enum Actions { Sit, Blow, Hop }

        int actionCounter;
        Actions action;
        float anim;

        bool direction;

        Sprite sprite;

        public Frog(Vector2 pos, Map.Room room) : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(224, 1520, 16, 16), true, Graphics.Layer.Scenery);
        }

        public override void UpdateUnique()
        {
            if (actionCounter == 0)
            {
                // The random index is cast straight to Actions, so it depends on the three members
                // staying in the order Sit, Blow, Hop.
                action = (Actions)CMath.Random(3);
                anim = 0;
                switch (action)
                {
                    case Actions.Sit:
                        actionCounter = 50 + CMath.Random(100);
                        break;
                    case Actions.Blow:
                        // Counted in puff cycles, not frames; each cycle is 8 anim units at 0.2
                        // per frame, so 40 frames.
                        actionCounter = 1 + CMath.Random(4);
                        break;
                    case Actions.Hop:
                        actionCounter = 1 + CMath.Random(3);
                        direction = CMath.ChanceIn(2);
                        break;
                }
            }
            switch (action)
            {
                case Actions.Sit:
                    sprite.SetSpriteRectX(0);
                    actionCounter--;
                    break;
                case Actions.Blow:
                    anim += 0.2f;
                    if (anim >= 8)
                    {
                        anim -= 8;
                        actionCounter--;
                    }
                    sprite.SetSpriteRectX((int)anim * 16);
                    break;
                case Actions.Hop:
                    // direction true means moving left (minus x) and drawn flipped.
                    if (!room.CanStandOnTileFromPos(pos + new Vector2(direction ? -16 : 16, 0)))
                    { //Check to stay on tile
                        anim = 0;
                        actionCounter = 50;
                        action = Actions.Sit;
                    }
                    else
                    {
                        anim += 0.2f;
                        // The frog only moves during the first 4 of 7 anim units, about 20 frames
                        // at 1 pixel, so each hop covers about 20 pixels and then lands in place.
                        if (anim < 4)
                        {
                            pos.X += direction ? -1 : 1;
                        }
                        if (anim >= 7)
                        {
                            anim -= 7;
                            actionCounter--;
                        }
                        sprite.SetSpriteRectX(128 + (int)anim * 16);
                    }
                    break;
            }
            sprite.SetPos(pos + new Vector2(0, 2));
            sprite.SetSpriteEffect(direction ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
        }

        protected override void DrawI()
        {
            sprite.AddToQueue();
        }
    }
}

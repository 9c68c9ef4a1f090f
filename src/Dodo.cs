/*
 * A dodo that strolls back and forth on the ground, runs from Quinn, hides when Quinn gets close,
 * and emerges once left alone. UpdateUnique switches on action. Strolling becomes Running within
 * 96 pixels. Running becomes Hiding within 48 pixels, or Strolling beyond 160. Hiding waits over
 * 300 frames, then may become Emerging on a random check while Quinn is over 128 pixels away.
 * Emerging ends in Strolling. EnterRoom resets a dodo to strolling after a long absence. DrawI
 * applies the facing and a 2-pixel downward offset each frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    class Dodo : Scenery
    {
        enum Actions { Strolling, Running, Hiding, Emerging }

        bool direction;

        int hideCount;

        Actions action;

        Sprite sprite;

        float anim;

        public Dodo(Vector2 pos, Map.Room room)
            : base(pos, room)
        {
            sprite = new Sprite(new Rectangle(0, 1456, 16, 16), true, Graphics.Layer.Scenery);
        }

        public override void UpdateUnique()
        {
            // Half a tile ahead in the facing direction; a solid tile there turns the dodo around.
            Map.Room.Tile frontTile = room.GetTileFromPos(pos + new Vector2((direction ? 4 : -4), 0));
            // One tile down in front, the ground under the next step; walking into a gap or slope
            // turns the dodo back.
            Map.Room.Tile groundTile = room.GetTileFromPos(pos + new Vector2((direction ? 4 : -4), 8));
            switch (action)
            {
                case Actions.Strolling:
                    anim += 0.1f;
                    if (anim > 7) anim -= 7;
                    sprite.SetSpriteRectX((int)anim * 16);
                    pos.X += direction ? 0.1f : -0.1f;
                    // The dodo also turns 16 pixels inside the room's left edge (room.Pos.X) and
                    // at TilePosXRight * 16 less 16 on the right.
                    if (pos.X < room.Pos.X + 16 || pos.X > room.TilePosXRight * 16 - 16 || groundTile.SpaceOrSlope || frontTile.Solid)
                    {
                        direction = !direction;
                    }
                    if (Vector2.Distance(GameState.Quinn.Pos, pos) < 96)
                    {
                        action = Actions.Running;
                        // Faces away from Quinn: true (rightward) when Quinn is to the left.
                        direction = GameState.Quinn.Pos.X < pos.X;
                        anim = 0;
                    }
                    break;
                case Actions.Running:
                    anim += 0.15f;
                    if (anim > 6) anim -= 6;
                    sprite.SetSpriteRectX(112 + (int)anim * 16);
                    // Running covers 0.75 pixels per frame against 0.1 when strolling, with the
                    // same turn-back rules.
                    pos.X += direction ? 0.75f : -0.75f;
                    if (pos.X < room.Pos.X + 16 || pos.X > room.TilePosXRight * 16 - 16 || groundTile.SpaceOrSlope || frontTile.Solid)
                    {
                        direction = !direction;
                    }
                    // The near check comes first, so a dodo caught within 48 pixels hides instead
                    // of running on.
                    if (Vector2.Distance(GameState.Quinn.Pos, pos) < 48)
                    {
                        action = Actions.Hiding;
                        anim = 0;
                        hideCount = 0;
                    }
                    else if (Vector2.Distance(GameState.Quinn.Pos, pos) > 160)
                    {
                        action = Actions.Strolling;
                        anim = 0;
                        hideCount = 0;
                    }
                    break;
                case Actions.Hiding:
                    hideCount++;
                    // The hiding frames climb to anim 4 and then hold, ending at x = 208 + 4 * 16
                    // = 272.
                    if (anim < 4) anim += 0.2f;
                    sprite.SetSpriteRectX(208 + (int)anim * 16);
                    if (hideCount > 300 && CMath.ChanceIn(25) && Vector2.Distance(GameState.Quinn.Pos, pos) > 128)
                    {
                        action = Actions.Emerging;
                        anim = 0;
                    }
                    break;
                case Actions.Emerging:
                    // Emerging runs fast for the first four frames and at half speed after. That
                    // is about 40 frames to reach 4, plus 70 more to reach 7.5.
                    if (anim < 4) anim += 0.1f;
                    else anim += 0.05f;
                    sprite.SetSpriteRectX(288 + (int)anim * 16);
                    if (anim >= 7.5f)
                    {
                        anim = 0;
                        action = Actions.Strolling;
                    }
                    break;
            }
        }

        public override void EnterRoom(bool itsBeenAWhile)
        {
            // Without this reset, a dodo left hiding or running would pick up where it was when
            // the player comes back.
            if (itsBeenAWhile)
            {
                action = Actions.Strolling;
                anim = 0;
            }
        }

        protected override void DrawI()
        {
            sprite.SetSpriteEffect(direction ? SpriteEffects.None : SpriteEffects.FlipHorizontally);
            sprite.SetPos(pos + new Vector2(0, 2));
            sprite.AddToQueue();
        }
    }
}

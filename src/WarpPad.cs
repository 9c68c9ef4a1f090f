/*
 * Runs a warp statue that rises when the player first comes near. The constructor turns the tile
 * position into a world position (×16), makes a four-tile stone platform with sloped outer ends,
 * and reconfigures the room. Update activates the pad when the player is within 40 units, moves a
 * 0-to-1 progress value forward with camera shake and vibration, and drops health and gem pickups
 * once when the value reaches 1. Draw places the tower and bird sprites from that same value.
 * StaticUpdate counts down a cooldown shared by all pads, and the pads' dialogue prompt waits on
 * that cooldown.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public class WarpPad
    {
        /// <summary>
        /// Shared by every pad; the Up prompt only works while it is zero.
        /// </summary>
        private static int coolOff;

        Map.Room room;

        private bool activated, activatedComplete;
        private float lerpActivated;

        Vector2 tilePos;
        Vector2 pos;
        Vector2 birdPos;

        Color cInactive;
        Color cActive;

        BlankObject woForSound;

        Sprite spriteBase, spriteForeBase;
        Sprite spriteBird;
        Sprite spriteTower;

        public Map.Room Room { get { return room; } }
        public bool Activated { get { return activated; } set { activated = value; } }

        public Vector2 Pos { get { return pos; } }
        /// <summary>
        /// Derived from pos rather than from the stored tilePos, by dividing by 16.
        /// </summary>
        public Vector2 TilePos { get { return pos / 16; } }

        public WarpPad(Map.Room room, Vector2 tilePos)
        {
            this.tilePos = tilePos;
            pos = tilePos * 16;

            spriteBase = new Sprite(new Rectangle(672, 48, 64, 16), true, Graphics.Layer.Scenery);
            spriteBase.SetPos(pos + new Vector2(16, 17));
            spriteBase.SetOriginBottom();

            spriteForeBase = new Sprite(new Rectangle(688, 0, 48, 16), true, Graphics.Layer.ForeScenery);
            spriteForeBase.SetPos(pos + new Vector2(16, 17));
            spriteForeBase.SetOriginBottom();

            spriteBird = new Sprite(new Rectangle(736, 0, 80, 32), true, Graphics.Layer.Scenery);
            birdPos = pos + new Vector2(16, 46);
            spriteBird.SetOriginBottom();

            spriteTower = new Sprite(new Rectangle(736, 64, 32, 48), true, Graphics.Layer.Scenery);
            spriteTower.SetOriginBottom();


            this.room = room;

            // Tiles at columns -1, 0, +1 and +2 relative to tilePos become stone-sounding
            // secondary solids, a span of 64 units that matches the base sprite's width.
            var tile = room.GetTile(tilePos);
            tile.SetSecondarySolid(Map.Theme.FootstepSound.stone);
            tile.rightTile.SetSecondarySolid(Map.Theme.FootstepSound.stone);
            tile.leftTile.SetSecondarySolid(Map.Theme.FootstepSound.stone);

            // The outer ends get locked TopLeft and TopRight slopes, so the platform edges are
            // ramps instead of steps.
            tile.leftTile.LockSlope(Map.Room.Tile.SlopeType.TopLeft);

            room.GetTile(tilePos + new Vector2(2, 0)).SetSecondarySolid(Map.Theme.FootstepSound.stone);
            room.GetTile(tilePos + new Vector2(2, 0)).LockSlope(Map.Room.Tile.SlopeType.TopRight);

            cInactive = new Color(170, 200, 230);
            // The active tint is halfway between white and the section theme colour.
            cActive = Color.Lerp(Color.White, room.Section.Theme.Color, 0.5f);

            woForSound = new BlankObject(pos, room);

            // Called after all the solidity and slope changes, so the room sees the finished
            // platform.
            room.ConfigureTiles();
        }

        public static void StaticUpdate()
        {
            // Drops by one per call and stops at zero.
            if (coolOff > 0) coolOff--;
        }

        public void Update()
        {

            if (Vector2.Distance(GameState.Quinn.Pos, pos) < 40)
            {
                if (!activated)
                {
                    activated = true;
                    Audio.Play("warp_rise", woForSound);
                }

                // The prompt needs the cooldown at zero, a fresh Up tap, the player on the ground
                // and not grabbed; SayOnce shows its text a single time.
                if (coolOff == 0 && Input.Tap(Input.Actions.Up, true) && GameState.Quinn.OnGround && !GameState.Quinn.Grabbed)
                    Dialogue.SayOnce("In the full game, these will be quick-warp statues.");
            }

            if (activated && lerpActivated < 1)
            {
                // Adds 0.016 per update, so full activation takes about 63 updates; the shake and
                // vibration run only during this rise.
                lerpActivated += 0.016f;
                Camera.ShakeX(1);
                Input.Vibrate(Input.Vibrates.Weak, 50);
            }

            // activatedComplete makes sure the pickups are spawned only once, 48 units above the
            // pad.
            if (!activatedComplete && lerpActivated >= 1)
            {
                activatedComplete = true;

                room.AddPickUp(2, PickUp.Types.Health, pos + new Vector2(16, -48));
                room.AddPickUp(2, PickUp.Types.Gem, pos + new Vector2(16, -48));
            }
        }

        public void Draw()
        {
            // SmoothStep eases the height. At progress 0.5 the height factor is 0.5, so the tower
            // rises 14.5 units and the bird sits 62.5 units above birdPos. The colour uses the
            // unsmoothed value.
            var lerpHeight = MathHelper.SmoothStep(0, 1, lerpActivated);

            // The bird always stays 48 units above the tower, and both move up 29 units as the
            // rise completes.
            spriteBird.SetPos(birdPos + new Vector2(0, lerpHeight * -29f - 48));
            spriteBird.SetColor(Color.Lerp(cInactive, cActive, lerpActivated));

            spriteTower.SetPos(birdPos + new Vector2(0, lerpHeight * -29f));

            spriteBird.AddToQueue();
            spriteTower.AddToQueue();
            spriteBase.AddToQueue();
            spriteForeBase.AddToQueue();
        }
    }
}

/*
 * Checks the pause screen's map in the running game. It reads the map's render target back as
 * pixels, and reads and writes the view's private offsets by reflection. Each test first calls
 * Play.InPlay. It opens the map with a tap of Enter and closes it with another, so the shared game
 * is left unpaused. Pixel checks treat the first pixel's colour as the background and count what
 * differs from it. The room marker is found as pixels whose red far outweighs their green.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    [Collection("Game")]
    public class MapScreenTests
    {
        // The map view's position has no public state.
        private static readonly FieldInfo idealOffset = typeof(Pause).GetField("mapIdealOffset", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// The offset the map is drawn at, subtracted from a room's scaled tile position to place
        /// that room in RtPauseMap's pixels.
        /// </summary>
        private static readonly FieldInfo offset = typeof(Pause).GetField("mapOffset", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly GameFixture game;

        public MapScreenTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Copies the whole render target, in row-major order, on the game's thread, since the GL
        /// context belongs to that thread.
        /// </summary>
        private Color[] PauseMap()
        {
            return game.Do(() =>
            {
                Color[] data = new Color[Map.RtPauseMap.Width * Map.RtPauseMap.Height];
                Map.RtPauseMap.GetData(data);
                return data;
            });
        }

        /// <summary>
        /// More differing pixels means more was drawn over the background; a map showing only
        /// background gives 0.
        /// </summary>
        private static int Drawn(Color[] map)
        {
            return map.Count(c => c != map[0]);
        }

        [Fact]
        public void EnterOpensTheMapWithTheMarkerInTheCurrentRoomPerksAddToItAndEnterClosesIt()
        {
            Play.InPlay(game);
            // Has every room render its map image if it needs to, so the pause map has something
            // to show for each room before it opens.
            game.Do(() => { foreach (Map.Room room in Map.Rooms) room.RenderMapIfNecessary(); });
            // The marker shows while the blink phase is below pi/2, and the phase holds while paused.
            Assert.True(game.StepUntil(() => Map.Blink < 1.2f, 40));
            // This Enter tap pauses the game and opens the map.
            game.Tap(Keys.Enter);
            Assert.True(game.Do(() => Pause.IsPaused));

            Color[] map = PauseMap();
            Rectangle room = game.Do(() =>
            {
                Vector2 pos = Map.CurrentRoom.TilePos * Map.MapScaler - (Vector2)offset.GetValue(null);
                return new Rectangle((int)pos.X, (int)pos.Y, Map.CurrentRoom.Width * 16, Map.CurrentRoom.Height * 9);
            });
            // Indices are row-major in a target read as 256 wide, so index i lies at x = i % 256
            // and y = i / 256.
            int[] marker = Enumerable.Range(0, map.Length).Where(i => map[i].R > 2 * map[i].G).ToArray();
            // The 8x8 marker is drawn about its point (4, 6).
            Assert.NotEmpty(marker);
            // Least x and least y are taken separately across all marker pixels. For example, a
            // least index column of 10 and least row of 20 give the marker's top-left (10, 20),
            // and (14, 26) must fall inside the room.
            Assert.True(room.Contains(marker.Min(i => i % 256) + 4, marker.Min(i => i / 256) + 6), "marker outside the current room");

            // The Map perk draws every room and the Compass perk adds the chests and warp pads.
            game.Do(() => GameState.Quinn.GainPerk(new Perk(Perk.Names.Map), 0));
            // One frame lets the paused map redraw with the new perk before it is read back.
            game.Frames(1);
            int withMap = Drawn(PauseMap());
            Assert.True(withMap > Drawn(map));
            game.Do(() => GameState.Quinn.GainPerk(new Perk(Perk.Names.Compass), 1));
            game.Frames(1);
            Assert.True(Drawn(PauseMap()) > withMap);
            // Takes both perks off again, so later tests on the shared game start without them.
            game.Do(() => { GameState.Quinn.RemoveFirstPerk(Perk.Names.Map); GameState.Quinn.RemoveFirstPerk(Perk.Names.Compass); });

            // The second Enter tap closes the map and unpauses.
            game.Tap(Keys.Enter);
            Assert.False(game.Do(() => Pause.IsPaused));
        }

        [Fact]
        public void ArrowsPanTheMapFourAcrossAndThreeDownAFrameButNotPastItsEdges()
        {
            Play.InPlay(game);
            game.Tap(Keys.Enter);

            // The 256x128 view may show 16 past the outermost rooms left and right and 9 above and
            // below them; an axis with less than 32 or 16 of play stays at its middle.
            int[] limits = game.Do(() => new[]
            {
                (int)(Map.LeftMost.TilePosX * Map.MapScaler.X) - 16,
                (int)(Map.RightMost.TilePosXRight * Map.MapScaler.X) - 240,
                (int)(Map.TopMost.TilePosY * Map.MapScaler.Y) - 9,
                (int)(Map.BottomMost.TilePosYBottom * Map.MapScaler.Y) - 119
            });
            // Bounds in the order left, right, up, down. For example, with LeftMost scaled to 100
            // and RightMost's right edge to 300, left is 84 and right 60. They are less than 32
            // apart, so both become 72.
            int left = limits[0], right = limits[1], up = limits[2], down = limits[3];
            if (right - left < 32)
                left = right = (right + left) / 2;
            // The same rule vertically: bounds closer than 16 collapse to their midpoint.
            if (down - up < 16)
                up = down = (down + up) / 2;

            // From far up-left, one frame of Left and Up must leave the target clamped exactly at
            // the top-left bound.
            game.Do(() => idealOffset.SetValue(null, new Vector2(-100000)));
            game.Frames(1, Keys.Left, Keys.Up);
            Assert.Equal(new Vector2(left, up), game.Do(() => (Vector2)idealOffset.GetValue(null)));

            // One frame of Right and Down moves 4 across and 3 down from that corner, each capped
            // by the far bound.
            game.Frames(1, Keys.Right, Keys.Down);
            Assert.Equal(new Vector2(System.Math.Min(left + 4, right), System.Math.Min(up + 3, down)), game.Do(() => (Vector2)idealOffset.GetValue(null)));

            // From far down-right, the target clamps to the bottom-right bound.
            game.Do(() => idealOffset.SetValue(null, new Vector2(100000)));
            game.Frames(1, Keys.Right, Keys.Down);
            Assert.Equal(new Vector2(right, down), game.Do(() => (Vector2)idealOffset.GetValue(null)));

            // Closes the map, so the game is left unpaused.
            game.Tap(Keys.Enter);
        }
    }
}

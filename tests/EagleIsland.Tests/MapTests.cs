/*
 * Drives generated maps through the shared game fixture. Tests start or reuse a map, move Quinn by
 * setting her position and velocity on the game's thread, hold keys for counted frames, and read
 * state back through game.Do. StartMap and Wait cover the long waits for background generation by
 * stepping single frames with sleeps between them. MapInPlay reuses a map whenever one suits, so
 * the order tests run in decides which map each one plays. FindTile and Open pick spots from room
 * tiles, while GoThrough and Connected deal with moving between rooms by their exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    /// <summary>
    /// Plays generated maps in the real game: generation in each demo mode, Quinn's moves, rooms,
    /// death and the speed-run timer.
    /// </summary>
    [Collection("Game")]
    public class MapTests
    {
        private readonly GameFixture game;

        public MapTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Steps frames until the condition holds, sleeping between them so that the generation
        /// threads get the processor.
        /// </summary>
        private bool Wait(Func<bool> done, double seconds)
        {
            // The bound is wall-clock time, not frames. Each pass checks done, steps at most one
            // frame, checks again, then sleeps 100 ms, so 120 seconds allows roughly 1200 frames.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                if (game.StepUntil(done, 1))
                    return true;
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// From wherever the game is, goes to the title, picks the mode with Left and starts a map
        /// with Enter. Returns whether the start room's exits stayed shut while generating.
        /// </summary>
        private bool StartMap(GameState.DemoModes mode)
        {
            Play.Settle(game);
            // A fade already under way ends in play first.
            Assert.True(Wait(() =>
            {
                // The condition is also the action. Once a map is ready and no fade is out, it
                // puts the game on the title and reports done.
                if (Map.Ready && !Map.FadeOut)
                    Interface.SetTitleMode(true);
                return Map.Ready && !Map.FadeOut;
            }, 120));
            // Each Left tap moves the title's mode choice. At most three taps are tried before the
            // mode must match.
            for (int i = 0; i < 3 && game.Do(() => GameState.DemoMode) != mode; i++)
                game.Tap(Keys.Left);
            Assert.Equal(mode, game.Do(() => GameState.DemoMode));
            game.Tap(Keys.Enter);
            // Map.Ready going false shows the old map was dropped and a new one begun.
            Assert.True(game.StepUntil(() => !Map.Ready, 200), "the fade never led to a new map");
            // Only the start room and Quinn are needed here; the rest of the map may still be
            // generating.
            Assert.True(Wait(() => Map.StartRoomReady && GameState.Quinn != null && Map.CurrentRoom == Map.StartRoom, 60));
            game.Frames(2);
            // Sampled two frames in, while generation may still be running. It is true if the map
            // was already ready, or if every start-room exit is closed or above ground. The result
            // is returned for the caller to assert.
            bool shut = game.Do(() => Map.Ready || Map.StartRoom.Exits.All(e => e.Closed || e.AboveGround));
            Assert.True(Wait(() => Map.Ready, 120), "generation never finished");
            game.Frames(2);
            // Play must begin in the start room with Quinn alive.
            Assert.True(game.Do(() => Interface.InGameMode && Map.CurrentRoom == Map.StartRoom && !GameState.Quinn.Dead));
            return shut;
        }

        /// <summary>
        /// A generated map in play (a seeded one if asked), started afresh only when the one in
        /// play is not one.
        /// </summary>
        private void MapInPlay(bool seeded)
        {
            Play.Settle(game);
            // A map is reused only when it is ready, in game mode, with more than three rooms and
            // Quinn alive. When seeded is asked for, it must also be in SpeedRun mode. Otherwise a
            // SpeedRun map is started, which serves both cases.
            if (!game.Do(() => Map.Ready && Interface.InGameMode && Map.Rooms.Count > 3 && (!seeded || GameState.DemoMode == GameState.DemoModes.SpeedRun) && !GameState.Quinn.Dead))
                StartMap(GameState.DemoModes.SpeedRun);
        }

        /// <summary>
        /// Changes room first when needed, then sets position and zero velocity in the same
        /// game-thread call, so no frame runs between the room change and the move.
        /// </summary>
        private void Place(Map.Room room, Vector2 pos, bool calm = false)
        {
            // Enemies wandering into Quinn would upset the moves under test.
            if (calm)
                MapPlay.Calm(game, room);
            game.Do(() =>
            {
                if (Map.CurrentRoom != room)
                    Map.ChangeRoom(room.CenterPos);
                GameState.Quinn.Pos = pos;
                GameState.Quinn.SetVelocity(Vector2.Zero);
            });
        }

        /// <summary>
        /// Reads GameState.Quinn at the time of each call, so it follows the new Quinn after a
        /// fresh map.
        /// </summary>
        private T Q<T>(Func<Quinn, T> f) { return game.Do(() => f(GameState.Quinn)); }

        /// <summary>
        /// The first tile, in rooms without enemies first, that passes the test.
        /// </summary>
        private Map.Room.Tile FindTile(Func<Map.Room, Map.Room.Tile, bool> test)
        {
            // Skips final and boss rooms and orders rooms by enemy count, fewest first. Within a
            // room it keeps tiles more than 2 in from the left edge, 8 from the right, 7 below the
            // top and 3 above the bottom. It scans column by column (X*1000+Y) and returns default
            // when nothing passes.
            return game.Do(() => Map.Rooms.Where(r => r.RoomEvent != Map.Room.Events.FinalRoom && r.RoomEvent != Map.Room.Events.Boss).OrderBy(r => r.WorldObjects.Count(w => w.Enemy))
                .SelectMany(r => r.Tiles.Values.Where(t => t.TilePos.X > r.TilePosX + 2 && t.TilePos.X < r.TilePosXRight - 8 && t.TilePos.Y > r.TilePosY + 7 && t.TilePos.Y < r.TilePosYBottom - 3)
                .OrderBy(t => t.TilePos.X * 1000 + t.TilePos.Y).Where(t => test(r, t))).FirstOrDefault());
        }

        /// <summary>
        /// True when no tile is solid in a block `across` wide from t's column, spanning `up` rows
        /// above t to `down` rows below it. A negative down stops short of t's own row: Open(r, t,
        /// 6, 7, -1) checks rows -7 to -1 over 6 columns.
        /// </summary>
        private static bool Open(Map.Room r, Map.Room.Tile t, int across, int up, int down)
        {
            for (int x = 0; x < across; x++)
                for (int y = -up; y <= down; y++)
                    if (r.GetTile(t.TilePos.X + x, t.TilePos.Y + y).Solid)
                        return false;
            return true;
        }

        /// <summary>
        /// Puts Quinn just inside the exit and holds toward it; true when the room changed.
        /// </summary>
        private bool GoThrough(Map.Room.Exit exit)
        {
            // Read before moving, since success is judged by the current room becoming this one.
            Map.Room to = game.Do(() => exit.ToRoom);
            Assert.True(game.StepUntil(() => !exit.Closed, 200), "the exit never opened");
            // Quinn starts just inside the exit: 6 from its position on a right-hand exit or 10 on
            // a left-hand one, and 12 down. She is then given at most 30 frames walking toward it.
            Place(exit.Room, exit.Pos + new Vector2(exit.OnRight ? 6 : 10, 12));
            return game.StepUntil(() => Map.CurrentRoom == to, 30, exit.OnRight ? Keys.Right : Keys.Left);
        }

        /// <summary>
        /// Breadth-first search from the start room over each exit's ToRoom. HashSet.Add returning
        /// false stops revisits, so the result is the number of distinct rooms reached, the start
        /// room included.
        /// </summary>
        private static int Connected()
        {
            HashSet<Map.Room> seen = new HashSet<Map.Room> { Map.StartRoom };
            Queue<Map.Room> next = new Queue<Map.Room>(seen);
            while (next.Count > 0)
                foreach (Map.Room.Exit e in next.Dequeue().Exits)
                    if (seen.Add(e.ToRoom))
                        next.Enqueue(e.ToRoom);
            return seen.Count;
        }

        [Theory]
        [InlineData("Normal")]
        [InlineData("Challenge")]
        public void EachDemoModeGeneratesAConnectedValidatedMapWithItsSectionsAndContents(string modeName)
        {
            GameState.DemoModes mode = Enum.Parse<GameState.DemoModes>(modeName);
            // StartMap's result: the start room's exits stayed shut while the rest generated.
            Assert.True(StartMap(mode), "the start room's exits were open while generating");
            Assert.True(game.StepUntil(() => Map.StartRoom.Exits.All(e => !e.Closed), 200), "the start room's exits never opened");

            game.Do(() =>
            {
                List<Map.Room> rooms = Map.Rooms;
                Assert.Contains(Map.StartRoom, rooms);
                // Exactly one Door among the map's world objects.
                Assert.Single(Map.WorldObjects.OfType<Door>());
                // Every room must be reachable from the start through exits.
                Assert.Equal(rooms.Count, Connected());
                Assert.All(rooms, r => Assert.True(r.GenerationAttempts > 0, "a room was never carved and validated"));
                Assert.True(Map.RoomsReady >= rooms.Count);

                Assert.Contains(rooms, r => r.Section.Theme.Name == Map.Theme.ThemeName.Glade);
                Assert.Contains(rooms, r => r.Section.Theme.Name == Map.Theme.ThemeName.Canyon);
                Assert.Equal(Map.Theme.ThemeName.Kickstarter, rooms.Single(r => r.RoomEvent == Map.Room.Events.FinalRoom).Section.Theme.Name);
                // Challenge expects three boss rooms holding a SkullMan, every other mode one.
                Assert.Equal(mode == GameState.DemoModes.Challenge ? 3 : 1, rooms.Count(r => r.RoomEvent == Map.Room.Events.Boss && r.WorldObjects.OfType<SkullMan>().Any()));

                Assert.Contains(rooms, r => r.WarpPad != null);
                Assert.NotEmpty(Map.Chests);
                Assert.Contains(rooms, r => r.WorldObjects.Any(w => w.Enemy));
                Assert.Contains(rooms, r => r.Scenery.OfType<SignPost>().Any());
                // More scenery pieces in total than there are rooms.
                Assert.True(rooms.Sum(r => r.Scenery.Count) > rooms.Count);
            });
        }

        [Fact]
        public void SeededSpeedRunModeGivesTheSameLayoutTwice()
        {
            // A text fingerprint of the whole layout. Rooms are sorted by coordinates, each with
            // its size, theme and exits, plus a '#' or '.' per tile for PrimarySolid, tiles sorted
            // column by column.
            Func<string> layout = () => game.Do(() => string.Join(";", Map.Rooms.OrderBy(r => r.CoordX * 1000 + r.CoordY).Select(r =>
                $"{r.CoordVec}{r.Width}{r.Height}{r.Section.Theme.Name}{string.Join(",", r.Exits.Select(e => e.Coord + "" + e.OnRight))}{new string(r.Tiles.OrderBy(t => t.Key.X * 100000 + t.Key.Y).Select(t => t.Value.PrimarySolid ? '#' : '.').ToArray())}")));
            MapInPlay(true);
            string first = layout();
            // Taken before the second map starts. The dump must have been written at or after this
            // time, less one second of slack, so it comes from this generation.
            DateTime started = DateTime.UtcNow;
            StartMap(GameState.DemoModes.SpeedRun);
            Assert.Equal(first, layout());

            // The seeded map has buildings, which other maps have only by chance, and rooms that
            // fail validation on the way, each dumped as text: the last reason, then one line per
            // tile row.
            Assert.True(game.Do(() => Map.Rooms.Any(r => r.Scenery.OfType<Building>().Any())));
            string dump = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EagleIsland-failed-room.txt");
            Assert.True(System.IO.File.GetLastWriteTimeUtc(dump) >= started.AddSeconds(-1));
            string[] lines = System.IO.File.ReadAllLines(dump);
            // Past the reason line, the rows must make a whole number of TilesHigh-tall rooms, all
            // as wide as the first row, and that width a multiple of TilesWide.
            Assert.True(lines.Length > 1 && (lines.Length - 1) % Map.TilesHigh == 0 && lines.Skip(1).All(l => l.Length == lines[1].Length && l.Length % Map.TilesWide == 0));
        }

        [Fact]
        public void QuinnWalksRunsJumpsGlidesHangsClimbsDropsAndSwims()
        {
            MapInPlay(true);

            // Walk into a run: speed builds to the top speed and the run plays.
            Map.Room.Tile floor = FindTile((r, t) => t.Solid && Open(r, t, 6, 7, -1) && Enumerable.Range(0, 6).All(x => r.GetTile(t.TilePos.X + x, t.TilePos.Y).SolidButNotSlope));
            // Quinn starts 8 into the floor tile and 2 above its top, then settles onto it.
            Place(floor.Room, floor.Pos + new Vector2(8, -2), true);
            Assert.True(game.StepUntil(() => GameState.Quinn.OnGround, 30));
            float x0 = Q(q => q.Pos.X);
            // Four frames of Right already show the run animation at a speed from 0.2 to 1. Twelve
            // more reach the top speed of 2.4.
            game.Frames(4, Keys.Right);
            Assert.Equal("run", Q(q => q.Sprite.CurrentAnimation.Name));
            Assert.InRange(Q(q => q.Velocity.X), 0.2f, 1f);
            game.Frames(12, Keys.Right);
            Assert.Equal(2.4f, Q(q => q.Velocity.X), 3);
            Assert.True(Q(q => q.Pos.X) - x0 > 16);
            // Letting go, she must come to a stop before the jumps are measured.
            Assert.True(game.StepUntil(() => GameState.Quinn.Velocity.X == 0, 30));

            // A tapped jump is cut short; a held one goes about twice as high.
            Func<bool, float> jump = held =>
            {
                // Tracks the least Y while rising. After the Jump press, frames step while
                // vertical velocity is not positive, up to 40, with Jump held or not. The height
                // is the start Y less that top. Waiting for landing makes the next jump start from
                // the ground.
                float y = Q(q => q.Pos.Y), top = y;
                game.Frames(1, Keys.X);
                for (int i = 0; i < 40 && Q(q => q.Velocity.Y) <= 0; i++)
                {
                    game.Frames(1, held ? new[] { Keys.X } : new Keys[0]);
                    top = Math.Min(top, Q(q => q.Pos.Y));
                }
                Assert.True(game.StepUntil(() => GameState.Quinn.OnGround && !GameState.Quinn.Jumping, 60));
                return y - top;
            };
            // The tapped jump is measured first, then the held one from the same spot.
            float shortJump = jump(false), fullJump = jump(true);
            Assert.InRange(shortJump, 20, 40);
            Assert.InRange(fullJump, 60, 80);

            // Jump again in mid-air and hold: Koji glides and the fall is slowed.
            game.Frames(1, Keys.X);
            // Three frames into the jump, a second press of Jump in mid-air starts Koji's glide.
            game.Frames(3);
            game.Frames(1, Keys.X);
            Assert.Equal(Koji.States.Gliding, game.Do(() => GameState.Chickie.GetState()));
            // With Jump held, the fall passes 0.7 a frame and then stays at 0.75 for five more
            // frames while still airborne.
            Assert.True(game.StepUntil(() => GameState.Quinn.Velocity.Y > 0.7f, 30, Keys.X));
            game.Frames(5, Keys.X);
            Assert.False(Q(q => q.OnGround));
            Assert.Equal(0.75f, Q(q => q.Velocity.Y), 3);
            Assert.True(game.StepUntil(() => GameState.Quinn.OnGround, 120));
            // After landing, Koji is Free again.
            Assert.Equal(Koji.States.Free, game.Do(() => GameState.Chickie.GetState()));

            // Fall past a ledge holding toward it: Quinn hangs, climbs on holding, drops on Down.
            Map.Room.Tile ledge = FindTile((r, t) => t.SolidButNotTopSlope && Open(r, t, 1, 3, -1) && Open(r, r.GetTile(t.TilePos.X - 2, t.TilePos.Y), 2, 1, 3));
            // The first pass climbs by holding Right; the second lets go with Down.
            for (int climb = 0; climb < 2; climb++)
            {
                // Quinn starts 6 left of the ledge tile and 12 down, falling at 1 a frame. Holding
                // Right must catch the hang within 3 frames.
                Place(ledge.Room, ledge.Pos + new Vector2(-6, 12), true);
                game.Do(() => GameState.Quinn.SetVelocity(new Vector2(0, 1)));
                Assert.True(game.StepUntil(() => GameState.Quinn.Hanging, 3, Keys.Right));
                if (climb == 0)
                {
                    Assert.True(game.StepUntil(() => !GameState.Quinn.Hanging, 12, Keys.Right));
                    Assert.True(game.StepUntil(() => GameState.Quinn.OnGround, 40, Keys.Right));
                    // Climbed onto the ledge: Quinn rests above the tile's top.
                    Assert.True(Q(q => q.Pos.Y) < ledge.Pos.Y);
                }
                else
                {
                    game.Tap(Keys.Down);
                    game.Frames(6);
                    Assert.False(Q(q => q.Hanging));
                    // Dropped: after six frames she is more than 24 below the ledge's top.
                    Assert.True(Q(q => q.Pos.Y) > ledge.Pos.Y + 24);
                }
            }

            // In water Quinn treads, swims on Right and jumps out on Jump.
            Map.Room.Tile water = game.Do(() => Map.Rooms.SelectMany(r => r.Tiles.Values.Where(t => t.TilePos.Y < r.TilePosYBottom && t.TilePos.X > r.TilePosX && t.TilePos.X < r.TilePosXRight - 1 && t.Pos.Y >= r.LiquidPosY && !t.Solid))
                .FirstOrDefault());
            Assert.NotNull(water);
            // Quinn goes 8 across and 15 down into the first non-solid tile found at or below its
            // room's LiquidPosY, away from the room's side and bottom edges.
            Place(water.Room, water.Pos + new Vector2(8, 15), true);
            Assert.True(game.StepUntil(() => GameState.Quinn.Underwater, 10));
            game.Frames(2);
            Assert.Equal("tread", Q(q => q.Sprite.CurrentAnimation.Name));
            Assert.True(game.StepUntil(() => GameState.Quinn.Sprite.CurrentAnimation.Name == "swim", 10, Keys.Right));
            game.Frames(1, Keys.X);
            // Jumping out of water sets an upward speed of 2.4 on that frame.
            Assert.Equal(-2.4f, Q(q => q.Velocity.Y), 3);
        }

        [Fact]
        public void GoingThroughExitsDiscoversRoomsStartsTheirSoundsAndALockInShutsItsExits()
        {
            MapInPlay(false);
            Map.Room start = game.Do(() => Map.StartRoom);
            Map.Room.Exit exit = game.Do(() => start.Exits[0]);
            Map.Room next = game.Do(() => exit.ToRoom);
            // Stops the song, so music playing after the move shows that entering the next room
            // started it.
            game.Do(() => Audio.StopSong(true));

            Assert.True(GoThrough(exit));
            game.Frames(2);
            // The room is discovered, the previous room is recorded as LastRoom, and Quinn now
            // belongs to the new room.
            Assert.True(game.Do(() => next.Discovered && Map.LastRoom == start && GameState.Quinn.Room == next));
            Assert.True(game.Do(() => next.Exits.All(e => !e.Closed)));
            Assert.True(game.Do(() => Audio.MusicPlaying));
            // The theme's private ambience instance must be playing, the interior one when the
            // room has a ceiling.
            Microsoft.Xna.Framework.Audio.SoundEffectInstance ambience = game.Do(() => (Microsoft.Xna.Framework.Audio.SoundEffectInstance)typeof(Map.Theme)
                .GetField(next.HasCeiling ? "ambienceInterior" : "ambienceExterior", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(next.Section.Theme));
            Assert.Equal(Microsoft.Xna.Framework.Audio.SoundState.Playing, game.Do(() => ambience.State));

            // The boss room shuts its exits once Quinn is inside.
            Map.Room boss = game.Do(() => Map.Rooms.First(r => r.RoomEvent == Map.Room.Events.Boss));
            // Place switches rooms directly, so Quinn enters the boss room without passing an
            // exit.
            Place(boss, boss.CenterPos);
            Assert.True(game.StepUntil(() => boss.Exits.All(e => e.Closed), 30));
        }

        [Fact]
        public void TakingDamageAndDyingLeadsToANewMapAndF2ReturnsToTheTitle()
        {
            MapInPlay(false);
            // A floor 6 tiles wide with 3 open rows above it.
            Map.Room.Tile floor = FindTile((r, t) => t.Solid && Open(r, t, 6, 3, -1) && Enumerable.Range(0, 6).All(x => r.GetTile(t.TilePos.X + x, t.TilePos.Y).SolidButNotSlope));
            Place(floor.Room, floor.Pos + new Vector2(8, -2));
            // With one health left, spikes placed 40 to the right and 12 up make the next hit
            // fatal.
            game.Do(() => { GameState.Quinn.Health = 1; floor.Room.AddScenery(new Spikes(floor.Pos + new Vector2(40, -12), floor.Room)); });

            // Running into the spikes takes the last health; the fade then leads to a new map.
            Assert.True(game.StepUntil(() => GameState.Quinn.Health == 0, 40, Keys.Right));
            Assert.True(Q(q => q.Dead));
            game.Frames(1);
            // Music is stopped one frame after death.
            Assert.False(game.Do(() => Audio.MusicPlaying));
            Assert.True(game.StepUntil(() => !Map.Ready, 200), "death never led to a new map");
            Assert.True(Wait(() => Map.Ready, 120), "the new map never finished");
            game.Frames(2);
            Assert.True(game.Do(() => Interface.InGameMode && Map.CurrentRoom == Map.StartRoom && GameState.Quinn.Health == 3 && Map.Rooms.Count > 1 && Map.Rooms.Contains(Map.StartRoom)));
            float x = Q(q => q.Pos.X);
            // Ten frames right then ten left must leave Quinn somewhere else, showing input moves
            // her on the new map.
            game.Frames(10, Keys.Right);
            game.Frames(10, Keys.Left);
            Assert.NotEqual(x, Q(q => q.Pos.X));

            // F2 goes to the title, and ten frames later it must still be there with no fade out.
            game.Tap(Keys.F2);
            game.Frames(10);
            Assert.True(game.Do(() => Interface.Mode == Interface.Modes.Title && !Map.FadeOut), "F2 did not stay on the title");
        }

        [Fact]
        public void AFenceBeginsWithItsStartPiece()
        {
            MapInPlay(true);
            // A run of five platform tiles, in a room with no fence yet, away from its right side.
            Map.Room.Tile start = game.Do(() => Map.Rooms.Where(r => !r.Scenery.OfType<Fence>().Any())
                .SelectMany(r => r.Tiles.Values.Where(t => t.TilePos.X < r.TilePosXRight - 8 && Enumerable.Range(0, 5).All(x => r.GetTile(t.TilePos.X + x, t.TilePos.Y) is Map.Room.Tile p && p.PrimaryPlatform && !p.Water)))
                .First());
            // Builds a fresh Fence at that tile without adding it to the room, and reads its
            // private sprite list. The first piece must use source X 400 and every later one 416.
            List<Sprite> pieces = game.Do(() => (List<Sprite>)typeof(Fence).GetField("sprites", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(new Fence(start)));
            Assert.True(pieces.Count >= 3);
            Assert.Equal(400, pieces[0].BaseSpriteRect.X);
            Assert.All(pieces.Skip(1), p => Assert.Equal(416, p.BaseSpriteRect.X));
        }

        [Fact]
        public void SpeedRunTimerCountsOnlyOutsideTheStartRoomAndStopsInTheFinalRoom()
        {
            MapInPlay(true);
            Map.Room start = game.Do(() => Map.StartRoom);
            // Clears the completion flag, so the timer can count in this test.
            game.Do(() => Map.SpeedRunComplete = false);
            // At the door in the start room, ten frames must leave the timer unchanged.
            Place(start, game.Do(() => Map.WorldObjects.OfType<Door>().First().Pos));
            int timer = game.Do(() => GameState.Timer);
            game.Frames(10);
            Assert.Equal(timer, game.Do(() => GameState.Timer));

            Assert.True(GoThrough(game.Do(() => start.Exits[0])));
            timer = game.Do(() => GameState.Timer);
            game.Frames(10);
            // Outside the start room the timer counts one per frame, so ten frames add 10.
            Assert.Equal(timer + 10, game.Do(() => GameState.Timer));

            Map.Room final = game.Do(() => Map.Rooms.Single(r => r.RoomEvent == Map.Room.Events.FinalRoom));
            Place(final, final.CenterPos);
            // The flag is checked with no frame stepped, so the room change inside Place sets it.
            // From then on, ten frames leave the timer unchanged.
            Assert.True(game.Do(() => Map.SpeedRunComplete));
            timer = game.Do(() => GameState.Timer);
            game.Frames(10);
            Assert.Equal(timer, game.Do(() => GameState.Timer));
        }
    }
}

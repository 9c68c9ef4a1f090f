using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    [Collection("Game")]
    public class KojiTests : IDisposable
    {
        private readonly GameFixture game;

        public KojiTests(GameFixture game) { this.game = game; MapPlay.Play(game); }

        public void Dispose() { MapPlay.Leave(game); }

        /// <summary>
        /// Waits for Koji to be ready, holds Attack with the aim keys, then lets go of Attack and
        /// returns Koji's velocity on the frame it leaves Quinn's hands.
        /// </summary>
        private Vector2 Throw(params Keys[] aim)
        {
            Assert.True(MapPlay.Until(game, () => GameState.Chickie.State == Koji.States.Free && GameState.Chickie.ThrowCooldown == 0, 300));
            MapPlay.Run(game, 10, aim.Concat(new[] { Keys.C }).ToArray());
            Assert.True(game.Do(() => GameState.Quinn.Grabbed && GameState.Chickie.State == Koji.States.Held));
            Assert.True(MapPlay.Until(game, () => GameState.Chickie.State == Koji.States.Thrown, 20, aim));
            return game.Do(() => GameState.Chickie.Velocity);
        }

        [Fact]
        public void AttackGrabsKojiAndReleasingThrowsHerInEightDirections()
        {
            MapPlay.StandQuiet(game);
            // A straight throw is 8 and a diagonal 5.6 a side, both scaled by 1.2 and by Normal's 0.5.
            var aims = new List<(Keys[] keys, Vector2 velocity)>
            {
                (new[] { Keys.Up }, new Vector2(0, -4.8f)),
                (new[] { Keys.Up, Keys.Right }, new Vector2(3.36f, -3.36f)),
                (new[] { Keys.Right }, new Vector2(4.8f, 0)),
                (new[] { Keys.Down, Keys.Right }, new Vector2(3.36f, 3.36f)),
                (new[] { Keys.Down }, new Vector2(0, 4.8f)),
                (new[] { Keys.Down, Keys.Left }, new Vector2(-3.36f, 3.36f)),
                (new[] { Keys.Left }, new Vector2(-4.8f, 0)),
                (new[] { Keys.Up, Keys.Left }, new Vector2(-3.36f, -3.36f)),
            };
            foreach (var aim in aims)
                Assert.True(Vector2.Distance(aim.velocity, Throw(aim.keys)) < 0.01f, string.Join("+", aim.keys));
        }

        [Fact]
        public void FeatherRingAndTogglesPickTheAttackTypeAndEachElementalThrowSpendsAGem()
        {
            MapPlay.StandQuiet(game);
            game.Do(() => GameState.Quinn.Gems = 2);

            // Hold Z, turn one notch with Left, let go: Lightning, thrown at 0.8 instead of 0.5.
            MapPlay.Run(game, 5, Keys.Z);
            MapPlay.Run(game, 2, Keys.Z, Keys.Left);
            MapPlay.Run(game, 5, Keys.Z);
            MapPlay.Run(game, 40);
            Assert.Equal(7.68f, Throw(Keys.Right).X, 2);
            Assert.True(MapPlay.Until(game, () => GameState.Chickie.State == Koji.States.Free, 120));
            Assert.Equal(1, game.Do(() => GameState.Quinn.Gems));

            // D turns back to Normal, which costs nothing.
            MapPlay.Run(game, 1, Keys.D);
            MapPlay.Run(game, 80);
            Assert.Equal(4.8f, Throw(Keys.Right).X, 2);
            Assert.True(MapPlay.Until(game, () => GameState.Chickie.State == Koji.States.Free, 120));
            Assert.Equal(1, game.Do(() => GameState.Quinn.Gems));

            // Two taps of D reach Fire (0.6). Its throw spends the last gem, and Koji turns Normal.
            MapPlay.Run(game, 1, Keys.D);
            MapPlay.Run(game, 2);
            MapPlay.Run(game, 1, Keys.D);
            MapPlay.Run(game, 80);
            Assert.Equal(5.76f, Throw(Keys.Right).X, 2);
            Assert.True(MapPlay.Until(game, () => GameState.Chickie.State == Koji.States.Free, 120));
            Assert.Equal(0, game.Do(() => GameState.Quinn.Gems));
            Assert.Equal(4.8f, Throw(Keys.Right).X, 2);

            // Without gems the ring refuses every feather but Normal.
            MapPlay.Run(game, 60);
            MapPlay.Run(game, 1, Keys.A);
            MapPlay.Run(game, 80);
            Assert.Equal(4.8f, Throw(Keys.Right).X, 2);
        }

        [Fact]
        public void ARangeRunningOutAsTheThrowMeetsAnEnemyEndsItOnce()
        {
            Map.Room room = MapPlay.StandQuiet(game, 150);
            game.Do(() => GameState.Quinn.Gems = 3);
            // Two taps of D reach Fire, thrown at 5.76: it spends 11.52 of its 250 range a frame,
            // so the range runs out on the throw's 22nd frame.
            MapPlay.Run(game, 1, Keys.D);
            MapPlay.Run(game, 2);
            MapPlay.Run(game, 1, Keys.D);
            MapPlay.Run(game, 80);
            Assert.Equal(5.76f, Throw(Keys.Right).X, 2);
            MapPlay.Run(game, 20);
            // A mushroom where Koji comes on that frame.
            game.Do(() => room.WorldObjects.Add(new Mushroom(GameState.Chickie.Pos + GameState.Chickie.Velocity, room)));
            Assert.Equal(Koji.States.Thrown, game.Do(() => GameState.Chickie.State));
            MapPlay.Run(game, 1);
            Assert.Equal((Koji.States.Free, 2), game.Do(() => (GameState.Chickie.State, GameState.Quinn.Gems)));
        }

        [Fact]
        public void KojiFollowsQuinnThroughAnExitIntoTheNextRoom()
        {
            // Quinn walks out from 40 inside the exit; an exit with a wall or a drop on the way
            // is passed over.
            var ways = game.Do(() => Map.Rooms.Where(r => MapPlay.IsQuiet(r)).SelectMany(r => r.Exits.Select(e => (r, e)))
                .Where(x => x.e.ToRoom != null && !x.e.ToRoom.StartRoom && x.e.ToRoom.RoomEvent != Map.Room.Events.Boss && !MapPlay.LockIn(x.e.ToRoom)).ToList());
            var (room, exit) = ways.First(x =>
            {
                MapPlay.Calm(game, x.r);
                MapPlay.Put(game, game.Do(() => x.r.FindNearestClearPos(x.e.Pos + new Vector2(x.e.OnRight ? -40 : 40, -8), 8)));
                MapPlay.Run(game, 30);
                return MapPlay.Until(game, () => Map.CurrentRoom == x.e.ToRoom, 200, x.e.OnRight ? Keys.Right : Keys.Left);
            });
            MapPlay.Run(game, 2);
            Assert.Same(exit.ToRoom, game.Do(() => GameState.Chickie.Room));
            // Koji keeps to a spot she picks within about 100 of Quinn.
            Assert.True(MapPlay.Until(game, () => Vector2.Distance(GameState.Chickie.Pos, GameState.Quinn.Pos) < 128, 300));
        }
    }

    /// <summary>
    /// Brings the shared game into a generated map and steps it. Drawing with software GL takes
    /// most of a frame's time, so only the last frame of each run is drawn.
    /// </summary>
    internal static class MapPlay
    {
        public static void Run(GameFixture game, int frames, params Keys[] held)
        {
            Until(game, () => false, frames, held);
        }

        /// <summary>
        /// Steps frames with the keys held until done holds, and draws the last frame stepped.
        /// </summary>
        public static bool Until(GameFixture game, Func<bool> done, int maxFrames, params Keys[] held)
        {
            return game.Do(() =>
            {
                bool reached = false;
                GameFixture.Hold(held);
                for (int i = 0; i < maxFrames && !(reached = done()); i++)
                {
                    if (i < maxFrames - 1)
                        game.Game.SuppressDraw();
                    game.Game.RunOneFrame();
                }
                GameFixture.Hold();
                return reached || done();
            });
        }

        /// <summary>
        /// Plays in the generated map already loaded, or starts one from the title (Enter), and
        /// clears what other tests may have left: an open box or menu, perks, gems, Koji's type.
        /// </summary>
        private static Map.Room started;

        public static void Play(GameFixture game)
        {
            // Another test file's map may have been changed under these tests, so only one
            // started here is played again.
            bool generated = game.Do(() => Map.StartRoom == started && Map.Ready && Map.Rooms.Any(r => r.RoomEvent == Map.Room.Events.Boss) && !GameState.Quinn.GameOvered);
            if (!generated)
            {
                Eagle_Island.Tests.Play.ToTitle(game);
                Run(game, 2);
                Run(game, 1, Keys.Enter);
                // The map is built on a thread of its own, so this waits on the clock.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (!Until(game, () => Interface.InGameMode && Map.Ready && Map.Fade == 0, 20) && clock.Elapsed.TotalSeconds < 120)
                    System.Threading.Thread.Sleep(20);
                Assert.True(game.Do(() => Map.Ready && Map.Fade == 0), "no map was generated");
                started = game.Do(() => Map.StartRoom);
            }
            for (int i = 0; i < 4 && game.Do(() => Pause.IsPaused); i++)
                Run(game, 2, Keys.Escape);
            game.Do(() =>
            {
                if (Interface.Mode == Interface.Modes.Title)
                    Interface.SetGameplayMode();
            });
            for (int i = 0; i < 8 && game.Do(() => Dialogue.Open || Interface.Mode == Interface.Modes.PlacePerk); i++)
            {
                Run(game, 1, Keys.X);
                Run(game, 20);
            }
            game.Do(() =>
            {
                Array.Clear(GameState.Quinn.Perks, 0, GameState.Quinn.Perks.Length);
                GameState.Quinn.Gems = 0;
                GameState.Quinn.Health = 3;
                Interface.FeatherRing.ResetToDefault();
                GameState.Chickie.SetNextType(AttackType.Normal);
            });
            Run(game, 30);
            Assert.True(Until(game, () => Interface.InGameMode && !Dialogue.Open && GameState.Chickie.State == Koji.States.Free, 300));
        }

        /// <summary>
        /// Hands the title back to the tests that expect it.
        /// </summary>
        public static void Leave(GameFixture game)
        {
            Eagle_Island.Tests.Play.ToTitle(game);
        }

        /// <summary>
        /// A plain room: no lock-in, boss, door or warp pad.
        /// </summary>
        public static bool IsQuiet(Map.Room r)
        {
            return !r.StartRoom && r.RoomEvent != Map.Room.Events.Boss && r.RoomEvent != Map.Room.Events.FinalRoom
                && r.WarpPad == null && !LockIn(r);
        }

        /// <summary>
        /// Clears the room of its enemies, so that none wanders into Quinn and upsets the moves
        /// under test.
        /// </summary>
        public static void Calm(GameFixture game, Map.Room room)
        {
            game.Do(() => room.WorldObjects.RemoveAll(w => w.Enemy));
        }

        public static bool LockIn(Map.Room r)
        {
            return (bool)typeof(Map.Room).GetField("lockIn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(r);
        }

        /// <summary>
        /// Stands Quinn in the middle of a long flat platform, open above for 40 behind her and
        /// ahead to the right within the room, in a quiet room cleared of enemies, with Koji come
        /// back to her. A spot the camera can't reach keeps Koji away, so such a spot is passed over.
        /// </summary>
        public static Map.Room StandQuiet(GameFixture game, int ahead = 40)
        {
            var spots = game.Do(() => Map.Rooms.Where(IsQuiet).SelectMany(r => r.PositionTiles[TilePositionType.PlatformLong].Select(t => (r, t)))
                .Where(x => Enumerable.Range(-10, 11 + ahead / 4).All(i => !x.r.IsPosSolid(x.t.Pos + new Vector2(8 + i * 4, -24)) && !x.r.IsPosOutside(x.t.Pos + new Vector2(8 + i * 4, -24)))).ToList());
            var spot = spots.FirstOrDefault(x =>
            {
                Calm(game, x.r);
                Put(game, x.t.Pos + new Vector2(8, -1));
                Run(game, 30);
                return Until(game, () => GameState.Quinn.OnGround && GameState.Chickie.State == Koji.States.Free
                    && Vector2.Distance(GameState.Chickie.Pos, GameState.Quinn.Pos) < 64, 200);
            });
            Assert.True(spot.r != null, game.Do(() => $"no quiet spot of {spots.Count}: quinn {GameState.Quinn.Pos} {GameState.Quinn.OnGround} {GameState.Quinn.Health} koji {GameState.Chickie.State} {GameState.Chickie.Pos} {GameState.Chickie.Room?.RoomId}/{Map.CurrentRoom.RoomId} mode {Interface.Mode} {Dialogue.Open} {Pause.IsPaused} {Map.FadeOut}"));
            return spot.r;
        }

        /// <summary>
        /// The top of the platform nearest to the point, with open air above it.
        /// </summary>
        public static Vector2 GroundNear(Map.Room room, Vector2 near)
        {
            return room.PositionTiles[TilePositionType.Platform].Where(t => !room.IsPosSolid(t.Pos + new Vector2(8, -24)))
                .OrderBy(t => Vector2.Distance(t.Pos, near)).First().Pos + new Vector2(8, -1);
        }

        /// <summary>
        /// Puts Quinn at pos, at rest, moving into its room first when needed, with the camera on
        /// her. A hang is let go with Down and a chest's opening plays out first, since either
        /// holds her where she is.
        /// </summary>
        public static void Put(GameFixture game, Vector2 pos, Map.Room room = null)
        {
            FieldInfo chesting = typeof(Quinn).GetField("chesting", BindingFlags.NonPublic | BindingFlags.Instance);
            if (game.Do(() => GameState.Quinn.Hanging))
                Run(game, 1, Keys.Down);
            Assert.True(Until(game, () => !GameState.Quinn.Hanging && !(bool)chesting.GetValue(GameState.Quinn), 300), "Quinn stayed busy");
            game.Do(() =>
            {
                GameState.Quinn.Pos = pos;
                GameState.Quinn.SetVelocity(Vector2.Zero);
                if ((room ?? Map.GetRoomAtPos(pos)) != Map.CurrentRoom)
                    Map.ChangeRoom(room == null ? pos : room.CenterPos);
                Camera.ForcePos(pos);
                Camera.ForceInRoom();
            });
            // One frame at the new spot, so that OnGround no longer tells of the last one.
            Run(game, 1);
        }

    }
}

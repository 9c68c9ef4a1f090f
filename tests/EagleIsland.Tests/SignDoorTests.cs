using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    [Collection("Game")]
    public class SignDoorTests : IDisposable
    {
        private readonly GameFixture game;

        public SignDoorTests(GameFixture game) { this.game = game; MapPlay.Play(game); }

        public void Dispose() { MapPlay.Leave(game); }

        /// <summary>
        /// How many letters of the dialogue box are out, and whether all are (the box keeps no
        /// public record of either).
        /// </summary>
        private (int letters, bool done, string text) Box()
        {
            return game.Do(() => ((int)Field("characters"), (bool)Field("done"), ((string)Field("current")).Trim()));
        }

        private static object Field(string name)
        {
            return typeof(Dialogue).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Stands Quinn by the thing, taps Up and checks the box that opens says the text. She is put
        /// where she rests, 1 above the ground, since on the way down she could catch a ledge.
        /// </summary>
        private void ReadWithUp(Vector2 pos, string text, Map.Room room = null)
        {
            MapPlay.Put(game, pos, room);
            Assert.True(MapPlay.Until(game, () => GameState.Quinn.OnGround, 100));
            MapPlay.Run(game, 10);
            MapPlay.Run(game, 1, Keys.Up);
            Assert.True(MapPlay.Until(game, () => Dialogue.Open, 6), game.Do(() => $"quinn {GameState.Quinn.Pos} {GameState.Quinn.OnGround} at {pos} mode {Interface.Mode}"));
            Assert.Equal(Interface.Modes.Dialogue, game.Do(() => Interface.Mode));
            Assert.Equal(text, Box().text);
        }

        private void Close()
        {
            // Players read before tapping, so the Up that opened the box has long gone.
            MapPlay.Run(game, 10);
            if (!Box().done)
                MapPlay.Run(game, 1, Keys.C);
            MapPlay.Run(game, 2);
            MapPlay.Run(game, 1, Keys.X);
            MapPlay.Run(game, 2);
            Assert.False(game.Do(() => Dialogue.Open));
            Assert.True(game.Do(() => Interface.InGameMode));
        }

        [Fact]
        public void UpReadsASignWhoseLettersTypeOutUntilAttackRevealsThemAndJumpCloses()
        {
            SignPost sign = game.Do(() => Map.Rooms.SelectMany(r => r.Scenery).OfType<SignPost>().First());
            // The sign's room is cleared of enemies, so that none knocks Quinn off her feet.
            MapPlay.Calm(game, sign.Room);
            string text = (string)typeof(SignPost).GetField("text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sign);
            // A sign, like a warp pad, stands in the tile above the ground; a door's foot is on it.
            ReadWithUp(sign.Pos + new Vector2(4, 15), text, sign.Room);
            var early = Box();
            MapPlay.Run(game, 20);
            var later = Box();
            Assert.True(later.letters > early.letters && !later.done);
            MapPlay.Run(game, 1, Keys.C);
            Assert.True(Box().done);
            Assert.True(game.Do(() => Dialogue.Open));
            Close();
        }

        [Fact]
        public void TheDoorAndAWarpPadSayWhatTheyWillBeAndThePadRisesWithRewards()
        {
            WorldObject door = game.Do(() => Map.WorldObjects.OfType<Door>().Single());
            ReadWithUp(door.Pos + new Vector2(4, -1), "In the full game, this door will return to the hub world.", Map.StartRoom);
            Close();

            WarpPad pad = game.Do(() => Map.Rooms.Select(r => r.WarpPad).First(w => w != null && !w.Activated));
            var before = game.Do(() => pad.Room.PickUps.ToList());
            MapPlay.Calm(game, pad.Room);
            MapPlay.Put(game, pad.Pos + new Vector2(16, 15), pad.Room);
            MapPlay.Run(game, 2);
            Assert.True(game.Do(() => pad.Activated));
            // The statue rises over about 63 frames, then drops two healths and two gems.
            Assert.Empty(game.Do(() => pad.Room.PickUps.Except(before).ToList()));
            MapPlay.Run(game, 70);
            var rewards = game.Do(() => pad.Room.PickUps.Except(before).ToList());
            Assert.Equal((2, 2), (rewards.OfType<Health>().Count(), rewards.OfType<Gem>().Count()));
            ReadWithUp(pad.Pos + new Vector2(16, 15), "In the full game, these will be quick-warp statues.", pad.Room);
            // The pad takes the Up tap, so a box closed at once doesn't open again.
            MapPlay.Run(game, 1, Keys.C);
            MapPlay.Run(game, 1);
            MapPlay.Run(game, 1, Keys.X);
            MapPlay.Run(game, 3);
            Assert.False(game.Do(() => Dialogue.Open));
        }
    }
}

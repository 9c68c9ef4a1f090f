using System;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    /// <summary>
    /// Brings the shared game, from wherever an earlier test left it, to a generated map in play,
    /// unpaused, on the arrow keys.
    /// </summary>
    internal static class Play
    {
        public static void InPlay(GameFixture game)
        {
            Settle(game);
            if (!game.Do(() => Interface.InGameMode))
                StartMap(game);
            WaitUntilReady(game);
        }

        /// <summary>
        /// Closes the pause menu and any dialogue that an earlier test left open, on the arrow keys.
        /// </summary>
        public static void Settle(GameFixture game)
        {
            game.Do(() => { if (Input.KeyboardMode != Input.KeyboardModes.Arrows) Input.SwitchKeyboardMode(); });
            for (int i = 0; i < 3 && game.Do(() => Pause.IsPaused); i++)
                game.Tap(Keys.Escape);
            for (int i = 0; i < 3 && game.Do(() => Dialogue.Open); i++)
                game.Tap(Keys.X);
        }

        /// <summary>
        /// Enter on the title (past its intro) fades out and starts a new map.
        /// </summary>
        public static void StartMap(GameFixture game)
        {
            ToTitle(game);
            game.Tap(Keys.Enter);
            Assert.True(game.StepUntil(() => Interface.InGameMode && Map.StartRoomReady && Map.CurrentRoom != null, 300), "no map started");
        }

        /// <summary>
        /// Goes to the title as F2 does, which the game offers only once the map is ready.
        /// </summary>
        public static void ToTitle(GameFixture game)
        {
            WaitUntilReady(game);
            game.Do(() => Interface.SetTitleMode(true));
        }

        /// <summary>
        /// The rest of the map is built on threads of its own, so no frames are needed meanwhile.
        /// </summary>
        public static void WaitUntilReady(GameFixture game)
        {
            Assert.True(SpinWait.SpinUntil(() => game.Do(() => Map.Ready), 120000), "the map never finished");
        }

        public static GraphicsDeviceManager Gdm(GameFixture game)
        {
            return (GraphicsDeviceManager)game.Game.Services.GetService(typeof(IGraphicsDeviceManager));
        }

        /// <summary>
        /// Taps the menu buttons' choice key, then waits out the 10 updates a button stays down.
        /// </summary>
        public static void Choose(GameFixture game, Keys key)
        {
            game.Tap(key);
            game.Frames(10);
        }
    }

    [Collection("Game")]
    public class PauseTests
    {
        private readonly GameFixture game;

        public PauseTests(GameFixture game) { this.game = game; }

        [Fact]
        public void EscOpensTheMenuWhichHoldsPlayAndEscClosesIt()
        {
            Play.InPlay(game);
            game.Tap(Keys.Escape);
            uint frames = game.Do(() => GameState.CountFrames);
            game.Frames(2, Keys.Right);
            Assert.True(game.Do(() => Pause.IsPaused));
            Assert.Equal(frames, game.Do(() => GameState.CountFrames));

            game.Tap(Keys.Escape);
            Assert.False(game.Do(() => Pause.IsPaused));
        }

        [Fact]
        public void UpFromResumeWrapsToExitGameWhichEndsTheProgramAndDownWrapsBackToResume()
        {
            Play.InPlay(game);
            int exits = 0;
            EventHandler<ExitingEventArgs> exiting = (s, e) => { exits++; e.Cancel = true; };
            game.Do(() => game.Game.Exiting += exiting);
            try
            {
                game.Tap(Keys.Escape);
                game.Tap(Keys.Up);
                Play.Choose(game, Keys.Enter);
                game.Frames(1);
                Assert.Equal(1, game.Do(() => exits));

                game.Tap(Keys.Down);
                Play.Choose(game, Keys.X);
                Assert.False(game.Do(() => Pause.IsPaused));
                Assert.Equal(1, game.Do(() => exits));
            }
            finally
            {
                game.Do(() => game.Game.Exiting -= exiting);
            }
        }

        [Fact]
        public void KeyboardChoiceSwitchesToWasdJklWhoseKeysThenWorkAndSwitchesBack()
        {
            Play.InPlay(game);
            game.Tap(Keys.Escape);
            game.Tap(Keys.Down);
            game.Tap(Keys.Down);
            game.Tap(Keys.Down);
            Play.Choose(game, Keys.Enter);
            Assert.Equal(Input.KeyboardModes.WASD, game.Do(() => Input.KeyboardMode));

            // In play the arrows no longer move Quinn and D does.
            game.Tap(Keys.Escape);
            float x = game.Do(() => GameState.Quinn.Pos.X);
            game.Frames(4, Keys.Right);
            Assert.Equal(x, game.Do(() => GameState.Quinn.Pos.X));
            game.Frames(4, Keys.D);
            Assert.True(game.Do(() => GameState.Quinn.Pos.X) > x);

            // S moves down the menu and K chooses.
            game.Tap(Keys.Escape);
            game.Tap(Keys.S);
            game.Tap(Keys.S);
            game.Tap(Keys.S);
            Play.Choose(game, Keys.K);
            Assert.Equal(Input.KeyboardModes.Arrows, game.Do(() => Input.KeyboardMode));
        }

        [Fact]
        public void FullScreenChoiceTogglesFullScreen()
        {
            Play.InPlay(game);
            bool before = game.Do(() => Play.Gdm(game).IsFullScreen);
            game.Tap(Keys.Escape);
            game.Tap(Keys.Down);
            game.Tap(Keys.Down);
            Play.Choose(game, Keys.Enter);
            Assert.NotEqual(before, game.Do(() => Play.Gdm(game).IsFullScreen));

            Play.Choose(game, Keys.Enter);
            Assert.Equal(before, game.Do(() => Play.Gdm(game).IsFullScreen));
        }

        [Fact]
        public void ReturnToTitleIsRefusedWithAMessageWhileTheMapIsNotReadyAndTakenOnceItIs()
        {
            Play.InPlay(game);
            // A map's threads finish it within fewer frames than a choice takes, so the test holds
            // it not ready instead.
            FieldInfo ready = typeof(Map).GetField("ready", BindingFlags.NonPublic | BindingFlags.Static);
            game.Do(() => ready.SetValue(null, false));
            try
            {
                game.Tap(Keys.Escape);
                game.Tap(Keys.Down);
                Play.Choose(game, Keys.Enter);
            }
            finally
            {
                game.Do(() => ready.SetValue(null, true));
            }
            Assert.Equal(Interface.Modes.Dialogue, game.Do(() => Interface.Mode));
            Assert.True(game.Do(() => Dialogue.Open));
            Assert.False(game.Do(() => Pause.IsPaused));

            game.Tap(Keys.X);
            game.Tap(Keys.X);
            Assert.Equal(Interface.Modes.Gameplay, game.Do(() => Interface.Mode));
            game.Tap(Keys.Escape);
            game.Tap(Keys.Down);
            Play.Choose(game, Keys.Enter);
            Assert.Equal(Interface.Modes.Title, game.Do(() => Interface.Mode));
            Assert.False(game.Do(() => Pause.IsPaused));
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    /// <summary>
    /// Starts the real game once, in a window on the display that .ci/run starts, and steps it
    /// frame by frame on one thread of its own (the GL context belongs to the thread that made it).
    /// Keys are handed to MonoGame's keyboard, which the game reads through Input.Update.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        private static readonly MethodInfo setKeys = typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Thread thread;

        public EagleIsland Game { get; private set; }

        public GameFixture()
        {
            thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            thread.Start();
            Do(() =>
            {
                Game = new EagleIsland();
                Game.IsFixedTimeStep = false;
                Game.RunOneFrame();
            });
            Assert.True(StepUntil(() => Map.StartRoomReady && Map.Ready, 3000), "the island never finished loading");
        }

        public T Do<T>(Func<T> func)
        {
            T result = default(T);
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = e; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                throw new Exception("in the game's thread", error);
            return result;
        }

        public void Do(Action action) { Do(() => { action(); return 0; }); }

        /// <summary>
        /// Runs the given number of frames with these keys held.
        /// </summary>
        public void Frames(int count, params Keys[] held)
        {
            Do(() =>
            {
                Hold(held);
                for (int i = 0; i < count; i++)
                    Game.RunOneFrame();
                Hold();
            });
        }

        /// <summary>
        /// Sets the keys that MonoGame's keyboard reports held; call it on the game's thread.
        /// </summary>
        public static void Hold(params Keys[] held)
        {
            setKeys.Invoke(null, new object[] { new List<Keys>(held) });
        }

        /// <summary>
        /// Holds the keys for one frame, then lets go for one, so that the game sees a tap.
        /// </summary>
        public void Tap(params Keys[] keys)
        {
            Frames(1, keys);
            Frames(1);
        }

        public bool StepUntil(Func<bool> done, int maxFrames, params Keys[] held)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (Do(done))
                    return true;
                Frames(1, held);
            }
            return Do(done);
        }

        public void Dispose()
        {
            Do(() => Game.Dispose());
            work.CompleteAdding();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}

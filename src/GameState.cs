/*
 * Holds the session state as static members: the player actor, the Koji companions, the selected
 * demo mode, frame counters, pending freeze frames and a time scale. Map generation drives it
 * through hooks. CreateMan and CreateKoji must run before Update or Draw, because both use quinn
 * and chickie without a null check. AfterFullGenerated resets the frame count, starts music and
 * configures rooms, and AfterMap tears the map down. Per step, UpdateLoop reports whether a step
 * happens at the current time scale, UpdateEvenPaused counts down freeze frames, and Update,
 * UpdatePhysics and Draw advance the actors and the current and previous rooms.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Eagle_Island
{
    static class GameState
    {
        public enum DemoModes
        {
            Normal,
            Challenge,
            SpeedRun
        }

        static DemoModes demoMode = DemoModes.Normal;
        /// <summary>
        /// Time scale between 0 and 1. UpdateLoop moves it 0.05 per call, toward 0 while the
        /// feather ring is open and toward 1 otherwise, so a full swing takes about 20 calls.
        /// </summary>
        static float updateSpeed = 0.1f;

        /// <summary>
        /// Fractional accumulator read by UpdateLoop and IsEvenUpdateLoop. Whole steps are added to
        /// it, and updateSpeed is drained from it.
        /// </summary>
        static float updateCount = 0;

        /// <summary>
        /// If false, you'll miss an update loop.
        /// </summary>
        public static bool IsEvenUpdateLoop
        {
            get
            {
                // The accumulator is truncated before the parity test, so 1.5 counts as odd and
                // 2.0 as even.
                return ((int)updateCount % 2 == 0);
            }
        }

        static bool justStarted;

        static Quinn quinn;
        static Koji chickie;

        static Koji chickie2;

        /// <summary>
        /// The number of frames you'll freeze when the game loop
        /// comes around again.
        /// </summary>
        static int freezeAction;

        static bool forceResetLevel;

        static int timer;

        /// <summary>
        /// Update increments countFrames, while UpdateEvenPaused increments countFramesAndPaused,
        /// which also advances during freezes.
        /// </summary>
        static uint countFrames;
        static uint countFramesAndPaused;

        public static DemoModes DemoMode
        {
            get
            {
                return demoMode;
            }
        }

        public static float UpdateSpeed
        {
            get
            {
                return updateSpeed;
            }
        }

        public static bool FrozenAction
        {
            get
            {
                return freezeAction > 0;
            }
        }

        public static int Timer
        {
            get
            {
                return timer;
            }
            set
            {
                timer = value;
            }
        }

        public static ContentManager Content { get; set; }

        public static bool JustStarted
        {
            get
            {
                return justStarted;
            }
        }

        public static Quinn Quinn
        {
            get
            {
                return quinn;
            }
        }

        public static Koji Chickie
        {
            get
            {
                return chickie;
            }
        }

        public static Koji Chickie2
        {
            get
            {
                return chickie2;
            }
        }

        public static uint CountFrames
        {
            get
            {
                return countFrames;
            }
        }

        public static uint CountFramesAndPaused
        {
            get
            {
                return countFramesAndPaused;
            }
        }

        public static void Init(ContentManager content)
        {
            Content = content;
        }

        /// <summary>
        /// Forwards cycles Normal, Challenge, SpeedRun and back to Normal, and backwards takes the
        /// reverse order. The interface sound plays on every call.
        /// </summary>
        public static void ToggleDemoMode(bool forwards)
        {
            switch (demoMode)
            {
                case DemoModes.Normal:
                    demoMode = forwards ? DemoModes.Challenge : DemoModes.SpeedRun;
                    break;
                case DemoModes.Challenge:
                    demoMode = forwards ? DemoModes.SpeedRun : DemoModes.Normal;
                    break;
                case DemoModes.SpeedRun:
                    demoMode = forwards ? DemoModes.Normal : DemoModes.Challenge;
                    break;
            }

            Audio.Play("interface_change");
        }

        public static void BeforeMapGeneration()
        {
            
        }

        /// <summary>
        /// Replaces the player actor. Update and Draw use it unguarded, so this must run before
        /// them.
        /// </summary>
        public static void CreateMan(Map.Room room)
        {
            quinn = new Quinn(room);
        }

        /// <summary>
        /// Creates the primary companion in the Free state at pos. Like quinn, it must exist before
        /// Update or Draw.
        /// </summary>
        public static void CreateKoji(Map.Room room, Vector2 pos)
        {
            chickie = new Koji(pos, room, Koji.States.Free, "koji");
        }

        public static void AfterStartGenerated()
        {
            
        }

        public static void AfterFullGenerated()
        {
            // Restarting countFrames means frame-based timers begin from zero on each new map, and
            // the speed-run flag is cleared for the new run.
            countFrames = 0;
            Map.SpeedRunComplete = false;

            Audio.PlaySong(CMath.ChanceIn(2) ? "glade" : "glade2");

            // The start room is skipped, so only the remaining rooms have their tiles configured
            // here.
            foreach (Map.Room r in Map.Rooms.Where(r => r.StartRoom == false))
            {
                r.ConfigureTiles();
            }

            // Stays true until the start of the next Update, which clears it before any actor
            // updates run. Only code that runs in between sees it.
            justStarted = true;
        }

        public static void AfterMap()
        {
            // After a map, resets audio, clears the forced-reset flag and leaves the current room
            // if there is one.
            Audio.Reset();
            forceResetLevel = false;

            if (Map.CurrentRoom != null)
            {
                Map.CurrentRoom.LeaveRoom();
            }
        }

        public static void FreezeAction(int frames)
        {
            // Keeps the longest pending freeze instead of adding. With 5 frames pending, a request
            // for 3 leaves 5, and a request for 8 raises it to 8.
            if (frames > freezeAction)
            {
                freezeAction = frames;
            }
        }

        /// <summary>
        /// This is the only update function to
        /// pass in your control if freezeAction is greater
        /// than 0. This is so frozen actions can resume
        /// without messing something up.
        /// </summary>
        public static void UpdateEvenPaused()
        {
            countFramesAndPaused++;

            // Counts down one per call, so FreezeAction(3) keeps FrozenAction true for the next
            // three calls.
            if (freezeAction > 0)
            {
                freezeAction--;
            }
        }

        /// <summary>
        /// This loop isn't like the usual update loop.
        /// If the update speed is 1 (for standard 60fps,
        /// it's doesn't really do anything. But if the
        /// update speed is 0.5, every other UpdateLoop will
        /// have to wait before an actual update is processed.
        /// </summary>
        /// <returns>Returns false if time has to be delayed.</returns>
        public static bool UpdateLoop()
        {
            // Ring sloth
            if (Interface.FeatherRing.Open)
            {
                // The paired checks clamp the ramp, because 0.05 float steps need not land exactly
                // on 0 or 1.
                if (updateSpeed > 0)
                {
                    updateSpeed -= 0.05f;
                }
                if (updateSpeed < 0)
                {
                    updateSpeed = 0;
                }
            }
            else // And the regular speed
            {
                if (updateSpeed < 1)
                {
                    updateSpeed += 0.05f;
                }
                if (updateSpeed > 1)
                {
                    updateSpeed = 1;
                }
            }

            // Adds a whole step and returns true when the accumulator is at or below the speed;
            // otherwise it drains the speed and returns false. At speed 0.5 starting from 0: 0
            // gives true (1), 1 gives false (0.5), 0.5 gives true (1.5), 1.5 gives false (1.0),
            // 1.0 gives false (0.5). At speed 0 the accumulator never drains once above 0, so
            // every call returns false.
            if (updateCount <= updateSpeed)
            {
                updateCount++;
                return true;
            }
            else
            {
                updateCount -= updateSpeed;
                return false;
            }
        }

        public static void ForceResetLevel()
        {
            forceResetLevel = true;
        }

        public static void Update()
        {
            countFrames++;
            // Wraps to zero at int.MaxValue instead of the uint limit, which keeps the count
            // within int range.
            if (countFrames >= int.MaxValue)
            {
                countFrames = 0;
            }

            if (justStarted)
            {
                justStarted = false;
            }

            // The actors pause during a map fade-out while the rooms keep updating. chickie2 is
            // optional and is updated only when set.
            if (Map.FadeOut == false)
            {
                quinn.Update();

                chickie.Update();

                if(chickie2 != null)
                {
                    chickie2.Update();
                }
            }

            if (Map.CurrentRoom != null)
            {
                Map.CurrentRoom.Update(true);
            }

            if (Map.CurrentRoom != null)
            {
                Map.CurrentRoom.UpdateSound();
            }

            // The previously visited room keeps updating, with false passed, and keeps its sound
            // running alongside the current room, which gets true.
            if (Map.LastRoom != null)
            {
                Map.LastRoom.UpdateSound();
                Map.LastRoom.Update(false);
            }

            // Tapping the reset action returns to title mode, but only once the map is ready.
            if (Map.Ready)
            {
                if (Input.Tap(Input.Actions.Reset, true))
                {
                    Interface.SetTitleMode(true);
                }
            }
        }

        /// <summary>
        /// Physics runs for both the current room and the previous room, each only when present.
        /// </summary>
        public static void UpdatePhysics()
        {
            if (Map.CurrentRoom != null)
            {
                Map.CurrentRoom.UpdatePhysics();
            }

            if (Map.LastRoom != null)
            {
                Map.LastRoom.UpdatePhysics();
            }
        }

        public static void Draw()
        {
            // Actors are drawn only once the start room is ready.
            if (Map.StartRoomReady)
            {
                quinn.Draw();
                chickie.Draw();

                if (chickie2 != null)
                {
                    chickie2.Draw();
                }
            }
        }
    }
}

/*
 * Maps game actions to keyboard keys and first-gamepad buttons, and reports each action either as
 * held right now or as freshly pressed within the last few frames. Init builds the bindings, and
 * Update must then run once per frame. Update saves the previous frame's states and reads new
 * ones, but only while the window is active. It then turns new presses into short-lived taps, ages
 * and drops old ones, and drives controller rumble. Held reads the current state directly, while
 * Tap reads the tap list, so a press can be consumed once. The last device whose key or button
 * made a tap sets ControlMode.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace Eagle_Island
{
    /// <summary>
    /// Static, so every caller shares one input state; Init must run before Update, Held or Tap,
    /// because the dictionaries and lists start out null.
    /// </summary>
    static class Input
    {
        /// <summary>
        /// AddTaps walks every value each frame and indexes keyDictionary without a check, so a new
        /// action needs a key entry in both layouts; gamepad entries are optional.
        /// </summary>
        public enum Actions
        {
            Up,
            Down,
            Left,
            Right,
            Jump,
            Attack,
            Feathers,
            Pause,
            Menu,
            FullScreen,
            Debug,
            ScreenScale,
            HUD,
            RenderMode,
            ToggleLeft,
            ToggleRight,
            TitleScaleDown,
            TitleScaleUp,
            TitleScaleReset,
            Reset,
            EagleSnatch
        }

        /// <summary>
        /// Changes only when AddTap sees a key or button press; thumbstick taps leave it as it was.
        /// </summary>
        static ControlModes controlMode;
        /// <summary>
        /// Only some actions have gamepad bindings, so each lookup first checks ContainsKey.
        /// </summary>
        static Dictionary<Actions, List<Buttons>> buttonDictionary;
        static Dictionary<Actions, List<Keys>> keyDictionary;
        public enum ControlModes
        {
            KeyArrows, KeyWASD, Gamepad
        }
        static KeyboardModes keyboardMode;
        public enum KeyboardModes
        {
            Arrows, WASD
        }

        public static ControlModes ControlMode { get { return controlMode; } }
        public static KeyboardModes KeyboardMode { get { return keyboardMode; } }

        static bool hasFocus;
        public static bool HasFocus { get { return hasFocus; } }
        /// <summary>
        /// Cleared at the start of each Update; only Held checks it, while Tap ignores it.
        /// </summary>
        static bool disableFurtherInput;

        public static void Init()
        {
            buttonDictionary = new Dictionary<Actions, List<Buttons>>();

            buttonDictionary[Actions.Left] = new List<Buttons>() { Buttons.DPadLeft };
            buttonDictionary[Actions.Right] = new List<Buttons>() { Buttons.DPadRight };
            buttonDictionary[Actions.Up] = new List<Buttons>() { Buttons.DPadUp };
            buttonDictionary[Actions.Down] = new List<Buttons>() { Buttons.DPadDown };
            buttonDictionary[Actions.Attack] = new List<Buttons>() { Buttons.X };
            buttonDictionary[Actions.Jump] = new List<Buttons>() { Buttons.A };
            buttonDictionary[Actions.Feathers] = new List<Buttons>() { Buttons.B };
            buttonDictionary[Actions.Pause] = new List<Buttons>() { Buttons.Y };
            buttonDictionary[Actions.Menu] = new List<Buttons>() { Buttons.Back, Buttons.Start };
            buttonDictionary[Actions.ToggleLeft] = new List<Buttons>() { Buttons.LeftShoulder, Buttons.LeftTrigger };
            buttonDictionary[Actions.ToggleRight] = new List<Buttons>() { Buttons.RightShoulder, Buttons.RightTrigger };

            // Set to WASD so that the toggle in SwitchKeyboardMode lands on Arrows, making arrow
            // keys the starting layout.
            keyboardMode = KeyboardModes.WASD;

            SwitchKeyboardMode();

            // Holds the remaining rumble time in seconds for each kind; Vibrate and UpdateVibrate
            // index all three directly, so all three must exist.
            vibrations = new Dictionary<Vibrates, float>();
            vibrations.Add(Vibrates.Weak, 0);
            vibrations.Add(Vibrates.Strong, 0);
            vibrations.Add(Vibrates.Both, 0);

            actionTaps = new List<ActionTap>();

            lastHeldKeys = new Keys[1];
        }

        /// <summary>
        /// Flips to the other layout and rebuilds keyDictionary from scratch, so no binding from
        /// the old layout lingers; Pause, Menu and the function keys stay the same in both.
        /// </summary>
        public static void SwitchKeyboardMode()
        {
            // next keyboard control mode
            if (keyboardMode == KeyboardModes.Arrows) keyboardMode = KeyboardModes.WASD;
            else keyboardMode = KeyboardModes.Arrows;

            keyDictionary = new Dictionary<Actions, List<Keys>>();

            // keys for movement and usage
            if (keyboardMode == KeyboardModes.Arrows)
            {
                keyDictionary[Actions.Up] = new List<Keys>() { Keys.Up };
                keyDictionary[Actions.Left] = new List<Keys>() { Keys.Left };
                keyDictionary[Actions.Down] = new List<Keys>() { Keys.Down };
                keyDictionary[Actions.Right] = new List<Keys>() { Keys.Right };
                keyDictionary[Actions.Attack] = new List<Keys>() { Keys.C };
                keyDictionary[Actions.Jump] = new List<Keys>() { Keys.X };
                keyDictionary[Actions.Feathers] = new List<Keys>() { Keys.Z };
                keyDictionary[Actions.ToggleLeft] = new List<Keys>() { Keys.A };
                keyDictionary[Actions.ToggleRight] = new List<Keys>() { Keys.D };
            }
            else
            {
                keyDictionary[Actions.Up] = new List<Keys>() { Keys.W };
                keyDictionary[Actions.Left] = new List<Keys>() { Keys.A };
                keyDictionary[Actions.Down] = new List<Keys>() { Keys.S };
                keyDictionary[Actions.Right] = new List<Keys>() { Keys.D };
                keyDictionary[Actions.Attack] = new List<Keys>() { Keys.J };
                keyDictionary[Actions.Jump] = new List<Keys>() { Keys.K };
                keyDictionary[Actions.Feathers] = new List<Keys>() { Keys.L };
                keyDictionary[Actions.ToggleLeft] = new List<Keys>() { Keys.U };
                keyDictionary[Actions.ToggleRight] = new List<Keys>() { Keys.O };
            }
            keyDictionary[Actions.Pause] = new List<Keys>() { Keys.Enter };
            keyDictionary[Actions.Menu] = new List<Keys>() { Keys.Escape };

            // keys for debugging
            keyDictionary[Actions.Debug] = new List<Keys>() { Keys.F8 };
            keyDictionary[Actions.HUD] = new List<Keys>() { Keys.F4 };
            keyDictionary[Actions.FullScreen] = new List<Keys>() { Keys.F11 };
            keyDictionary[Actions.ScreenScale] = new List<Keys>() { Keys.F12 };
            keyDictionary[Actions.RenderMode] = new List<Keys>() { Keys.F7 };
            keyDictionary[Actions.TitleScaleUp] = new List<Keys>() { Keys.OemPlus };
            keyDictionary[Actions.TitleScaleDown] = new List<Keys>() { Keys.OemMinus };
            keyDictionary[Actions.TitleScaleReset] = new List<Keys>() { Keys.D0 };
            keyDictionary[Actions.Reset] = new List<Keys>() { Keys.F2 };
            keyDictionary[Actions.EagleSnatch] = new List<Keys>() { Keys.F3 };
        }

        /// <summary>
        /// A stick axis must pass this magnitude, about a third of full travel, before it counts as
        /// a direction.
        /// </summary>
        static float deadzone = 0.33f;
        static KeyboardState keyboardState;
        static Point lastMouse;
        static GamePadState gamepadState;
        static GamePadState oldGamepadState;
        /// <summary>
        /// Number of updates left before an idle cursor is hidden.
        /// </summary>
        static int mouseHideWait;

        /// <summary>
        /// Order matters: previous states are saved before new ones are read, taps are added before
        /// they are aged, and rumble runs last.
        /// </summary>
        public static void Update(Game game)
        {
            // stop input from reaching things
            disableFurtherInput = false;

            // for that past frame tracker
            oldGamepadState = gamepadState;
            // On the very first Update, heldKeys is still null, so lastHeldKeys becomes null and
            // AddTap records no taps that frame.
            lastHeldKeys = heldKeys;

            // window input
            hasFocus = game.IsActive;

            MouseState mouseState = Mouse.GetState();

            // Any mouse movement shows the cursor and restarts a 50-update countdown. Example:
            // after the mouse stops, 50 updates count down to 0, the next one hides the cursor,
            // and it stays hidden until the mouse moves again.
            if (mouseState.Position != lastMouse)
            {
                lastMouse = mouseState.Position;
                game.IsMouseVisible = true;
                mouseHideWait = 50;
            }
            else if (mouseHideWait > 0)
            {
                --mouseHideWait;
            }
            else if (mouseHideWait == 0)
            {
                game.IsMouseVisible = false;
            }

            // Without focus, empty states make every read report nothing pressed. When focus
            // returns, keys that are already held count as new taps, because the previous frame's
            // key list was empty.
            if (hasFocus)
            {
                keyboardState = Keyboard.GetState();
                // Only the first controller is read.
                gamepadState = GamePad.GetState(0);
                heldKeys = keyboardState.GetPressedKeys();
            }
            else
            {
                gamepadState = new GamePadState();
                keyboardState = new KeyboardState();
                heldKeys = new Keys[0];
            }

            // add taps for an actions being used. (add to taps list)
            AddTaps();

            // update all taps
            foreach (ActionTap tap in actionTaps)
            {
                tap.Update();
            }
            // A new tap starts at 6 and is cut to 5 in the same Update, so Tap can see it on that
            // frame and the four after it; on the fifth update after, it reaches 0 and is removed.
            actionTaps.RemoveAll(a => a.Life <= 0);

            // vibrate
            UpdateVibrate();
        }

        // disable anything further from checking input this round.
        public static void DisableFurtherInput() { disableFurtherInput = true; }

        // literally just check if it's being used or not. aka held
        public static bool Held(Actions action)
        {
            // When input is disabled for this frame or the window is inactive, nothing counts as
            // held.
            if (disableFurtherInput) return false;
            if (!hasFocus) return false;

            // if holding the left thumbstick, consider this a button press
            if (action == Actions.Left) if (gamepadState.ThumbSticks.Left.X < -deadzone) return true;
            if (action == Actions.Right) if (gamepadState.ThumbSticks.Left.X > deadzone) return true;
            // XNA stick Y is positive upward, so Up tests above the deadzone and Down below its
            // negative.
            if (action == Actions.Up) if (gamepadState.ThumbSticks.Left.Y > deadzone) return true;
            if (action == Actions.Down) if (gamepadState.ThumbSticks.Left.Y < -deadzone) return true;

            // if using the keyboard for an action
            foreach (Keys key in keyDictionary[action])
                if (heldKeys.Contains(key)) return true;

            // if using the controller for an action
            if (buttonDictionary.ContainsKey(action))
                foreach (Buttons button in buttonDictionary[action])
                    if (gamepadState.IsButtonDown(button)) return true;

            return false;
        }

        static Keys[] heldKeys;
        static Keys[] lastHeldKeys;
        static List<ActionTap> actionTaps;

        // adds a tap for each input action for this frame.
        private static void AddTaps()
        {
            // Every action is checked once per frame, including debug ones.
            foreach (Actions action in Enum.GetValues(typeof(Actions)))
                AddTap(action);
        }

        // update the list of taps for actions
        private static void AddTap(Actions action)
        {
            // Both arrays are null only before the first completed Update, so the check skips that
            // frame.
            if (heldKeys == null) return;
            if (lastHeldKeys == null) return;

            // for each key...
            foreach (Keys key in keyDictionary[action])
                // if the key was just pressed down (wasn't pressed last frame but was this frame)...
                if (!lastHeldKeys.Contains(key))
                    if (heldKeys.Contains(key))
                    {
                        // add the tap.
                        actionTaps.Add(new ActionTap(action));
                        // A key press switches the reported mode to the current keyboard layout.
                        controlMode = keyboardMode == KeyboardModes.Arrows ? ControlModes.KeyArrows : ControlModes.KeyWASD;
                    }
            // for each button...
            if (buttonDictionary.ContainsKey(action))
                foreach (Buttons button in buttonDictionary[action])
                {
                    // if the button was just pressed dow (wasn't pressed last frame, but was this frame)...
                    if (gamepadState.IsButtonDown(button) && !oldGamepadState.IsButtonDown(button))
                    {
                        // add the tap.
                        actionTaps.Add(new ActionTap(action));
                        // A button press switches the reported mode to Gamepad.
                        controlMode = ControlModes.Gamepad;
                    }
                }

            // if holding the left thumbstick, count it like a button press
            if (action == Actions.Left) if (gamepadState.ThumbSticks.Left.X <= -deadzone)
                    if (oldGamepadState.ThumbSticks.Left.X > -deadzone) actionTaps.Add(new ActionTap(action));
            // A stick tap needs last frame's axis on the other side of the threshold, so holding
            // the stick adds one tap rather than one per frame.
            if (action == Actions.Right) if (gamepadState.ThumbSticks.Left.X >= deadzone)
                    if (oldGamepadState.ThumbSticks.Left.X < deadzone) actionTaps.Add(new ActionTap(action));
            if (action == Actions.Up) if (gamepadState.ThumbSticks.Left.Y >= deadzone)
                    if (oldGamepadState.ThumbSticks.Left.Y < deadzone) actionTaps.Add(new ActionTap(action));
            if (action == Actions.Down) if (gamepadState.ThumbSticks.Left.Y <= -deadzone)
                    if (oldGamepadState.ThumbSticks.Left.Y > -deadzone) actionTaps.Add(new ActionTap(action));
        }

        // overloads the tap method so you can say push the button or keep it for a future update
        public static bool Tap(Actions action) { return Tap(action, false); }
        /// <summary>
        /// Returns true if any live tap exists for the action. With andRemove, only the oldest such
        /// tap is removed, so a second tap from the same frame (for example a key and a button
        /// pressed together) still answers true. Without removal, the press stays visible for up to
        /// five frames.
        /// </summary>
        public static bool Tap(Actions action, bool andRemove)
        {
            if (actionTaps.Where(a => a.Action == action).Count() > 0)
            {
                if (andRemove) actionTaps.Remove(actionTaps.First(a => a.Action == action));
                return true;
            }
            return false;
        }

        // for the actionTaps
        class ActionTap
        {
            Actions action;
            int life;

            public Actions Action { get { return action; } }
            public int Life { get { return life; } }

            public ActionTap(Actions action)
            {
                this.action = action;
                // The number of Updates a tap survives, counting the decrement in the frame that
                // created it.
                life = 6;
            }

            public void Update() { --life; }
        }

        public enum Vibrates
        {
            Weak, Strong, Both
        }

        static Dictionary<Vibrates, float> vibrations;

        /// <summary>
        /// Converts milliseconds to seconds and keeps the larger of the remaining time and the new
        /// request, so a short request never cuts a longer rumble. Example: 500 ms becomes 0.5 s.
        /// </summary>
        public static void Vibrate(Vibrates vibrates, float durationMS)
        {
            float seconds = durationMS / 1000;

            vibrations[vibrates] = Math.Max(vibrations[vibrates], seconds);
        }

        public static void UpdateVibrate()
        {
            // If the controller lacks either motor, the method returns before the countdown, so
            // timers keep their values until a capable pad is present.
            if (!GamePad.GetCapabilities(0).HasLeftVibrationMotor ||
                !GamePad.GetCapabilities(0).HasRightVibrationMotor) return;

            // Each call subtracts a fixed 0.016 s, whatever time has really passed; for example,
            // 0.5 s lasts about 32 calls.
            if (vibrations[Vibrates.Weak] > 0) vibrations[Vibrates.Weak] -= 0.016f;
            if (vibrations[Vibrates.Strong] > 0) vibrations[Vibrates.Strong] -= 0.016f;
            if (vibrations[Vibrates.Both] > 0) vibrations[Vibrates.Both] -= 0.016f;

            // Doubling and clamping to 0..1 keeps a motor at full strength until 0.5 s remain,
            // then fades it linearly; 0.25 s gives 0.5. Negative leftovers clamp to 0.
            float weak = Math.Max(Math.Min(vibrations[Vibrates.Weak] * 2, 1), 0);
            float strong = Math.Max(Math.Min(vibrations[Vibrates.Strong] * 2, 1), 0);

            // Both raises each motor to at least its own doubled level, on top of the Weak and
            // Strong values.
            weak = Math.Max(weak, vibrations[Vibrates.Both] * 2);
            strong = Math.Max(strong, vibrations[Vibrates.Both] * 2);

            // Sets the rumble on the first controller, with the left motor from weak and the right
            // motor from strong.
            GamePad.SetVibration(0, weak, strong);
        }
    }
}

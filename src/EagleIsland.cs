/*
 * Game entry class. The constructor sizes the window and Initialize sets up the static subsystems.
 * Update first builds the starting map over several frames, then runs pause handling, the
 * speed-run timer and the world update. Draw renders the world, water mask and interface once the
 * start room is ready.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Eagle_Island
{
    public class EagleIsland : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;

        private bool firstMapReady;

        public EagleIsland()
        {
            graphics = new GraphicsDeviceManager(this);
            
            graphics.HardwareModeSwitch = false;
            // The back buffer is the 432×240 play area multiplied by Graphics.Scale, so a scale of
            // 3 gives 1296×720.
            graphics.PreferredBackBufferWidth = (int)(432 * Graphics.Scale);
            graphics.PreferredBackBufferHeight = (int)(240 * Graphics.Scale);
            graphics.SynchronizeWithVerticalRetrace = true;

            Content.RootDirectory = "Content";
        }
        
        protected override void Initialize()
        {
            Input.Init();

            GameState.Init(Content);
            Graphics.Init(Content, graphics);
            ParticleManager.Init();
            Map.Init();
            Island.Load();
            Audio.Init();

            Pause.Init();
            Interface.Init();
            
            base.Initialize();
        }
        
        protected override void LoadContent()
        {

        }
        
        protected override void UnloadContent()
        {

        }

        protected override void Update(GameTime gameTime)
        {
            Input.Update(this);
            
            Graphics.Update();
            Map.UpdateFade();
            Interface.Update();

            // The first frames build the starting map. firstMapReady is set only on a later frame,
            // once Map.Ready is true, so gameplay never runs before the map exists.
            if (firstMapReady)
            {
                if (Map.StartRoomReady && Map.CurrentRoom != null)
                {
                    // On the title screen, pause handling and GameState.UpdateEvenPaused are
                    // skipped.
                    if (Interface.Mode != Interface.Modes.Title)
                    {
                        Pause.Update(this);
                        GameState.UpdateEvenPaused();
                    }

                    if (Interface.InGameMode && !GameState.FrozenAction)
                    {
                        // The timer adds one per Update while playing outside the start room until
                        // the speed run is complete. It resets to zero whenever the map is not
                        // ready.
                        if (Map.Ready)
                        {
                            if (Map.CurrentRoom != Map.StartRoom && !Map.SpeedRunComplete)
                                GameState.Timer += 1;
                        }
                        else
                        {
                            GameState.Timer = 0;
                        }
                    }

                    if (!Pause.IsPaused && Interface.InGameMode && !GameState.FrozenAction)
                    {
                        // The world update repeats for as long as GameState.UpdateLoop returns
                        // true, so it can run zero or several times in a frame. Physics and
                        // interface shake then run once.
                        while (GameState.UpdateLoop())
                        {
                            Map.Update();
                            Scenery.StaticUpdate();
                            GameState.Update();
                            Camera.Update(GameState.JustStarted);
                        }

                        GameState.UpdatePhysics();
                        Camera.UpdateInterfaceShake();
                    }

                    if (Map.CurrentRoom != null)
                    {
                        Audio.Update(Map.CurrentRoom.GetWaterVolume());
                    }
                }
            }
            else if (!Map.Ready)
            {
                // Called on every frame until Map.Ready is true; the frame after that sets
                // firstMapReady.
                Map.NewMap("island", "IslandBoat");
            }
            else
            {
                firstMapReady = true;
            }

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // DrawingScreen is true only while this Draw call runs.
            Graphics.DrawingScreen = true;
            Graphics.GraphicsDevice.Clear(Color.Black);

            if (Map.StartRoomReady)
            {
                Graphics.StartWorldDraw();

                // On the title screen the map and game objects are not drawn, leaving only the
                // interface over the cleared black screen.
                if (Interface.Mode != Interface.Modes.Title)
                {
                    Map.Draw();
                    GameState.Draw();
                }

                Graphics.RenderWaterMask();
                Interface.Draw(gameTime);

                Graphics.RenderScreen();
            }

            base.Draw(gameTime);
            Graphics.DrawingScreen = false;
        }
    }
}

/*
 * Holds the world map's shared static state and drives its life cycle: rooms, themes, world
 * objects, warp pads, fade, and the render targets for the map views. Init must run once first,
 * because it builds the sprite batches, render targets and themes that Update and RenderMiniMap
 * use. NewMap(name, location) builds the fixed island on the calling thread. NewMap() fades out
 * and then starts GenerateMap on a background thread, which fills the same static lists and
 * publishes progress through ready, startRoomReady and generating. Each frame, Update renders one
 * room's map in turn and updates themes, pads and objects, and RenderMiniMap draws the rooms near
 * the camera into rtMiniMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    public static partial class Map
    {

        /// <summary>
        /// Generator for map generation, replaced by either Seed overload; randomSeed keeps the
        /// seed so it can be passed to the start room.
        /// </summary>
        static Random randomM;
        static int randomSeed;
        static bool speedRunComplete;
        static bool bossDefeated;

        //Miscellany
        static bool fadeOut;
        static bool modifyingWarpPads;

        //Themes
        static HashSet<Theme> themes;

        //Backdrops
        static HashSet<BackdropSprite> backdropSprites;

        //Sprites
        static Sprite mapGrid;
        static Sprite mapBorder;

        //Collections
        static List<Chest> chests;

        //Generation
        static int roomsReady;
        /// <summary>
        /// The generation thread writes these flags and the main thread reads them; generating also
        /// stops NewMap() from starting a second thread and limits Update to the first warp pad.
        /// </summary>
        static bool ready;
        static bool startRoomReady;
        static bool generating;

        //Formation
        static List<WorldObject> worldObjects;
        /// <summary>
        /// The order of this list is the order that Warp cycles through.
        /// </summary>
        static List<WarpPad> warpPads;

        //Animation
        static Vector2 idealMapPos;
        /// <summary>
        /// The minimap eases miniMapPos toward idealMiniMapPos by one seventh of the gap on each
        /// RenderMiniMap call.
        /// </summary>
        static Vector2 idealMiniMapPos;
        static Vector2 miniMapPos;
        static Sprite fadeSprite;

        static int lowestPrimaryBackgroundY;

        //Extremities
        static Room leftMost;
        static Room rightMost;
        static Room topMost;
        static Room bottomMost;

        /// <summary>
        /// Background thread running GenerateMap, created anew by each NewMap() that gets past the
        /// fade check.
        /// </summary>
        static Thread generateThread;

        /// <summary>
        /// Round-robin index into rooms for Update's one-room-per-call map rendering.
        /// </summary>
        static int loopRooms = 0;

        /// <summary>
        /// Advances .08 per Update and is wrapped back into the range 0 to pi.
        /// </summary>
        static float blink = 0f;
        /// <summary>
        /// Grows by .02 per Update and is not wrapped there.
        /// </summary>
        static float waterSway = 0f;

        /// <summary>
        /// Sizes are set in Init: 832x180, 56x27 and 256x128 pixels.
        /// </summary>
        static RenderTarget2D rtMap;
        static RenderTarget2D rtMiniMap;
        static RenderTarget2D rtPauseMap;

        static SpriteBatch sb;
        /// <summary>
        /// Separate batch used only by RenderMiniMap.
        /// </summary>
        static SpriteBatch sbRenderMiniMap;

        //Rooms
        static List<Room> rooms;
        static Room startRoom;
        /// <summary>
        /// ChangeRoom moves the old value into lastRoom before replacing it.
        /// </summary>
        static Room currentRoom;
        static Room lastRoom;


        #region Getters and Setters
        public static Vector2 MapScaler
        {
            get { return mapScaler; }
        }

        public static bool SpeedRunComplete
        {
            get { return speedRunComplete; }
            set { speedRunComplete = value; }
        }

        public static float Fade
        {
            get { return fade; }
        }

        /// <summary>
        /// Sounds play only when the value actually changes: false to true plays
        /// "interface_fadein", true to false plays "interface_fadeout", and setting the same value
        /// again is silent.
        /// </summary>
        public static bool FadeOut
        {
            get { return fadeOut; }
            set
            {
                if (!fadeOut && value)
                    Audio.Play("interface_fadein");
                else if (fadeOut && !value)
                    Audio.Play("interface_fadeout");
                fadeOut = value;
            }
        }

        public static Sprite MapBorder
        {
            get { return mapBorder; }
        }

        public static List<Chest> Chests
        {
            get { return chests; }
        }

        public static int RoomsReady
        {
            get { return roomsReady; }
        }

        public static bool StartRoomReady
        {
            get { return startRoomReady; }
        }

        public static bool Ready
        {
            get { return ready; }
        }

        public static List<WorldObject> WorldObjects
        {
            get { return worldObjects; }
        }

        public static Room LeftMost
        {
            get { return leftMost; }
        }

        public static Room RightMost
        {
            get { return rightMost; }
        }

        public static Room TopMost
        {
            get { return topMost; }
        }

        public static Room BottomMost
        {
            get { return bottomMost; }
        }

        public static float Blink
        {
            get { return blink; }
        }

        public static RenderTarget2D RtMiniMap
        {
            get { return rtMiniMap; }
        }

        public static RenderTarget2D RtPauseMap
        {
            get { return rtPauseMap; }
        }

        public static List<Room> Rooms
        {
            get { return rooms; }
        }

        public static Room StartRoom
        {
            get { return startRoom; }
        }

        /// <summary>
        /// Rooms are 27 by 15 tiles of 16 pixels, so 432 by 240 pixels, which is what PosToCoord
        /// divides by.
        /// </summary>
        public static int TilesWide
        {
            get { return 27; }
        }

        public static int TilesHigh
        {
            get { return 15; }
        }

        public static Room CurrentRoom
        {
            get { return currentRoom; }
        }

        public static Room LastRoom
        {
            get { return lastRoom; }
        }
        #endregion

        /// <summary>
        /// First throws InvalidOperationException if no theme has the name. Glade and Kickstarter
        /// share index 0, as do Canyon and SkyCanyon, but each name is unique.
        /// </summary>
        public static Theme GetTheme(Theme.ThemeName name)
        {
            return themes.First(t => t.Name == name);
        }

        /// <summary>
        /// Draws a fresh seed through CMath.Random and keeps it in randomSeed.
        /// </summary>
        private static void Seed()
        {
            randomSeed = CMath.Random(int.MaxValue);
            randomM = new Random(randomSeed);
        }

        /// <summary>
        /// A fixed seed gives the same sequence of draws every time; SpeedRun mode uses 2.
        /// </summary>
        private static void Seed(int seed)
        {
            randomM = new Random(seed);
            randomSeed = seed;
        }

        /// <summary>
        /// Random.Next(amount) returns 0 to amount-1, so ChanceInM(4) is true one time in four and
        /// ChanceInM(1) is always true. A negative amount makes Next throw.
        /// </summary>
        private static bool ChanceInM(int amount)
        {
            return randomM.Next(amount) == 0;
        }

        private static int RandomM(int max)
        {
            return randomM.Next(max);
        }

        /// <summary>
        /// The sprite batches and render targets are bound to Graphics.GraphicsDevice, so it must
        /// exist before this runs.
        /// </summary>
        public static void Init()
        {
            sb = new SpriteBatch(Graphics.GraphicsDevice);
            sbRenderMiniMap = new SpriteBatch(Graphics.GraphicsDevice);

            //Render Targets
            rtMap = new RenderTarget2D(Graphics.GraphicsDevice, 832, 180);
            rtMiniMap = new RenderTarget2D(Graphics.GraphicsDevice, 56, 27);
            rtPauseMap = new RenderTarget2D(Graphics.GraphicsDevice, 256, 128);

            // A 1x1 source rectangle, so the sprite is a single texel that can be stretched.
            fadeSprite = new Sprite(new Rectangle(1016, 8, 1, 1), false, Graphics.Layer.ForeScenery);

            #region Themes
            //Themes
            Theme.BridgeStyleTypes bst = Theme.BridgeStyleTypes.PostAbove;
            // These four blend factors are shared by every theme added below.
            Vector4 OpalineBlendFactor = new Vector4(1f, 1f, 1f, 1f);
            Vector4 DowelineBlendFactor = new Vector4(.3f, .3f, .8f, 1f);
            Vector4 ColumnlineBlendFactor = new Vector4(.8f, .8f, 1f, 1f);
            Vector4 MainPlatformEdgeBlendFactor = new Vector4(.2f, .2f, .5f, 1f);

            themes = new HashSet<Theme>();

            ////        Index     Theme           FootstepSound   Primary Tint        Background Tint       Back BG Paint                      Front BG Paint                     Bridge
            themes.Add(new Theme(0, Theme.ThemeName.Glade, Theme.FootstepSound.grass, new Color(170, 175, 150), new Color(110, 115, 90), Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(0, Theme.ThemeName.Kickstarter, Theme.FootstepSound.grass, new Color(170, 175, 150), new Color(110, 115, 90), Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(1, Theme.ThemeName.Peak, Theme.FootstepSound.snow, Color.LightBlue, Color.Black, Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(2, Theme.ThemeName.SeaSide, Theme.FootstepSound.rock, Color.SlateBlue, Color.Black, Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(3, Theme.ThemeName.Warren, Theme.FootstepSound.grass, Color.Pink, Color.Black, Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(4, Theme.ThemeName.Canyon, Theme.FootstepSound.sand, new Color(175, 150, 150), new Color(115, 90, 90), Theme.BackgroundType.Mines, Theme.BackgroundType.Normal, Theme.BridgeStyleTypes.SupportBelow, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(4, Theme.ThemeName.SkyCanyon, Theme.FootstepSound.sand, new Color(175, 150, 150), new Color(115, 90, 90), Theme.BackgroundType.Mines, Theme.BackgroundType.Normal, Theme.BridgeStyleTypes.SupportBelow, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(5, Theme.ThemeName.Swamp, Theme.FootstepSound.grass, Color.Turquoise, Color.Black, Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(6, Theme.ThemeName.Magma, Theme.FootstepSound.grass, Color.Brown, Color.Black, Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(7, Theme.ThemeName.Crypt, Theme.FootstepSound.grass, Color.Purple, Color.Black, Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            themes.Add(new Theme(8, Theme.ThemeName.Jungle, Theme.FootstepSound.rock, Color.Red, Color.Black, Theme.BackgroundType.Normal, Theme.BackgroundType.Normal, bst, OpalineBlendFactor, DowelineBlendFactor, ColumnlineBlendFactor, MainPlatformEdgeBlendFactor));
            #endregion

            //Collections
            chests = new List<Chest>();

            // Drawn behind the rooms by RenderMiniMap.
            mapGrid = new Sprite(new Rectangle(0, 112, 112, 63), false, Graphics.Layer.Interface, Graphics.Textures["interface"]); //Backdrop
            mapGrid.SetOriginTopLeft();

            mapBorder = new Sprite(new Rectangle(32, 176, 80, 48), false, Graphics.Layer.Interface, Graphics.Textures["interface"]);
            mapBorder.SetPos(new Vector2(360, -9));
            mapBorder.SetOriginTopLeft();
        }

        /// <summary>
        /// Replaces the lists with new empty ones rather than clearing them, so a list taken
        /// earlier through a getter such as Chests stops seeing changes. It does not touch
        /// startRoom, currentRoom or lastRoom. loopRooms goes back to 0 so Update never indexes
        /// past the new rooms list.
        /// </summary>
        public static void Reset()
        {
            worldObjects = new List<WorldObject>();
            rooms = new List<Room>();

            worldObjects = new List<WorldObject>();
            chests = new List<Chest>();
            warpPads = new List<WarpPad>();

            loopRooms = 0;
            modifyingWarpPads = false;
        }

        /// <summary>
        /// Moves fade by .015 per call and clamps it to the range 0 to 1, so a full fade takes
        /// about 67 calls. Fading back in waits for startRoomReady, which keeps the screen dark
        /// while a map is generated.
        /// </summary>
        public static void UpdateFade()
        {
            if (fadeOut)
            {
                if (fade < 1f)
                    fade += .015f;
                if (fade > 1f)
                    fade = 1f;
            }
            else if (startRoomReady)
            {
                if (fade > 0f)
                    fade -= .015f;
                if (fade < 0f)
                    fade = 0f;
            }
        }

        /// <summary>
        /// Only one room per call gets RenderMapIfNecessary, which spreads the cost: with 40 rooms,
        /// each is checked once every 40 calls. The wrap check comes before indexing because the
        /// list can shrink between calls.
        /// </summary>
        public static void Update()
        {
            if (rooms.Count > 0)
            {
                if (loopRooms >= rooms.Count)
                    loopRooms = 0;
                rooms[loopRooms].RenderMapIfNecessary();
                loopRooms++;
            }

            if (!Pause.IsPaused)
            {
                WarpPad.StaticUpdate();
                foreach (Theme t in themes)
                    t.Update();

                // While generating, only the first warp pad is updated.
                if (!generating)
                    foreach (WarpPad w in warpPads)
                        w.Update();
                else if (warpPads.Count > 0)
                    warpPads.First().Update();

                foreach (WorldObject wo in worldObjects)
                    wo.Update();

                // Removal happens after the loop, because removing inside a foreach would make it
                // throw InvalidOperationException.
                worldObjects.RemoveAll(w => w.ToRemove);

                // X is integer division, because the cast applies before the divide. Y is scaled
                // to 9 per room height and shifted by 3. For a camera center of (432, 240): X =
                // 432 / 27 = 16, and Y = 240 / 16 / 15 * 9 + 3 = 12.
                idealMapPos = new Vector2((int)Camera.DisplayPosCenter.X / 27, (int)Camera.DisplayPosCenter.Y / 16f / 15f * 9f + 3f);
            }

            // Subtracting pi rather than resetting to 0 keeps the phase continuous.
            blink += .08f;
            if (blink >= (float)Math.PI)
                blink -= (float)Math.PI;

            waterSway += .02f;
        }

        public static void AddWorldObject(WorldObject wo)
        {
            worldObjects.Add(wo);
        }

        /// <summary>
        /// Divides by the 16-pixel tile size and truncates toward zero. For example, (40, 33)
        /// becomes (2, 2), and -8 becomes 0 rather than -1.
        /// </summary>
        public static Vector2 PosToTilePos(Vector2 pos)
        {
            pos.X /= 16f;
            pos.Y /= 16f;
            pos.X = (int)pos.X;
            pos.Y = (int)pos.Y;

            return pos;
        }

        /// <summary>
        /// Divides by the room size in pixels (432 by 240) and rounds. Math.Round rounds halves to
        /// even, so X = 216 (0.5) gives 0 while X = 648 (1.5) gives 2.
        /// </summary>
        public static Vector2 PosToCoord(Vector2 pos)
        {
            pos.X /= (TilesWide * 16);
            pos.Y /= (TilesHigh * 16);
            pos.X = (int)Math.Round(pos.X);
            pos.Y = (int)Math.Round(pos.Y);

            return pos;
        }

        /// <summary>
        /// Builds the named map synchronously, but only once the fade has reached 1; until then
        /// each call returns at once. Only "island" adds rooms. For any other name the list stays
        /// empty and startRoom keeps whatever value it already had.
        /// </summary>
        public static void NewMap(string name, string location)
        {
            if (fade < 1f)
                return;

            GameState.AfterMap();

            ready = false;
            generating = true;

            Reset();

            GameState.BeforeMapGeneration();

            if (name == "island")
            {
                foreach (KeyValuePair<string, Island.RoomData> kvp in Island.Rooms)
                {
                    // Each island room gets an Eagle and the Ornis NPC at fixed offsets from the
                    // room position.
                    Room r = new Room(kvp.Value, false);

                    r.AddWorldObjectWithDelay(new Eagle(r.Pos + new Vector2(-48, -128), r));
                    r.AddWorldObjectWithDelay(new NPC(NPC.Names.Ornis, r.Pos + new Vector2(640, 170), r));

                    rooms.Add(r);

                    // The location picks the start room: "IslandForest" picks "Sea Cave" and
                    // "IslandBoat" picks "West Beach".
                    if (location == "IslandForest")
                    {
                        if (kvp.Key == "Sea Cave")
                            startRoom = r;
                    }
                    else if (location == "IslandBoat")
                    {
                        if (kvp.Key == "West Beach")
                            startRoom = r;
                    }
                }
            }

            GameState.CreateMan(startRoom);

            // Koji is placed 32 px above wherever CreateMan put Quinn, before Quinn is moved
            // below.
            GameState.CreateKoji(startRoom, GameState.Quinn.Pos + new Vector2(0f, -32f)); //Create Koji

            // IslandForest puts Quinn 14 px above the start room's first Door, and First throws if
            // the room has none. IslandBoat uses a fixed offset. Any other location leaves Quinn
            // where CreateMan placed him.
            if (location == "IslandForest")
                GameState.Quinn.Pos = startRoom.WorldObjects.First(wo => wo.GetType() == typeof(Door)).Pos + new Vector2(0f, -14f); //Place Quinn
            else if (location == "IslandBoat")
                GameState.Quinn.Pos = startRoom.Pos + new Vector2(600f, 178f); //Place Quinn

            currentRoom = startRoom;
            currentRoom.EnterRoom();

            // The camera is forced only after Quinn's final placement, so it starts on him.
            Camera.ForcePos(GameState.Quinn.Pos);
            Camera.ForceInRoom();

            startRoomReady = true;
            ready = true;
            generating = false;
            // Clearing FadeOut with startRoomReady already true lets UpdateFade bring the screen
            // back.
            FadeOut = false;
        }

        /// <summary>
        /// Meant to be called on repeated frames. The first call stops the song and starts the
        /// fade-out, and every call returns early until fade reaches 1. Only then is generation
        /// started.
        /// </summary>
        public static void NewMap()
        {
            //Fix for audio issues.
            if (!FadeOut)
                Audio.StopSong();
            FadeOut = true;

            if (fade < 1f)
                return;

            // Death calls this every frame until the new Quinn is made, so the room is only left
            // and the lists cleared when no generation thread is filling them.
            if (!generating)
            {
                Reset();

                GameState.AfterMap();

                currentRoom = null;
                lastRoom = null;
                startRoom = null;

                ready = false;
                startRoomReady = false;
                generating = true;

                // Raises the priority of the thread calling NewMap, not of the generation thread.
                Thread.CurrentThread.Priority = ThreadPriority.Highest;

                // GenerateMap takes an object, so this uses ParameterizedThreadStart, and Start()
                // passes null. As a background thread it does not keep the process alive.
                generateThread = new Thread(GenerateMap);
                generateThread.IsBackground = true;
                generateThread.Name = "Generate Map";
                generateThread.Start();
            }
        }

        /// <summary>
        /// Runs on the generation thread. It builds the section list for the demo mode, retries
        /// room generation until it succeeds, waits for every room to report ready, then runs the
        /// second round and marks the map ready.
        /// </summary>
        private static void GenerateMap(object stateInfo)
        {
            // Always false here; it is passed unchanged to both generation rounds.
            bool normalDifficulty = false;

            // Seeding comes before Room.ResetRoomSeeder; SpeedRun reseeds with 2 afterwards, so
            // its randomSeed is 2 when the start room is built.
            Seed();

            Map.Room.ResetRoomSeeder();

            GameState.AfterMap();

            warpPads = new List<WarpPad>();
            worldObjects = new List<WorldObject>();

            ready = false;
            roomsReady = 0;
            startRoomReady = false;

            // Sections are added in play order, and the start room is built from
            // sectionData.First().
            HashSet<Section> sectionData = new HashSet<Section>();

            if (GameState.DemoMode == GameState.DemoModes.Challenge)
            {
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.FirstSection, 3, Section.Difficulties.Easy));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 5, Section.Difficulties.Normal));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.BossKey, Section.SpecialTypes.Boss2));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 1, Section.Difficulties.Normal));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.NoEnemies, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.Easy, Section.Styles.Auto));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.Easy, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 8, Section.Difficulties.Normal));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.BossKey, Section.SpecialTypes.Boss3));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.Hard, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 5, Section.Difficulties.Hard, Section.Styles.Auto));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.Hard, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 10, Section.Difficulties.Hard));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 10, Section.Difficulties.Hard));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.BossKey, Section.SpecialTypes.Boss4));
                sectionData.Add(new Section(Theme.ThemeName.Kickstarter, Room.Exit.AccessType.Normal, Section.SpecialTypes.FinalRoom));
            }
            else if (GameState.DemoMode == GameState.DemoModes.SpeedRun)
            {
                // A fixed seed, so every SpeedRun draws the same random sequence.
                Seed(2);
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.FirstSection, 6, Section.Difficulties.Easy));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 12, Section.Difficulties.Normal));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.NoEnemies, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.NoEnemies, Section.Styles.Auto));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.Easy, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 15, Section.Difficulties.Hard));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.BossKey, Section.SpecialTypes.Boss));
                sectionData.Add(new Section(Theme.ThemeName.Kickstarter, Room.Exit.AccessType.Normal, Section.SpecialTypes.FinalRoom));
            }
            else
            {
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.FirstSection, 6, Section.Difficulties.Easy));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 12, Section.Difficulties.Normal));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.NoEnemies, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.NoEnemies, Section.Styles.Auto));
                sectionData.Add(new Section(Theme.ThemeName.Canyon, Room.Exit.AccessType.Normal, 1, Section.Difficulties.Easy, Section.Styles.Interior));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.Normal, 15, Section.Difficulties.Hard));
                sectionData.Add(new Section(Theme.ThemeName.Glade, Room.Exit.AccessType.BossKey, Section.SpecialTypes.Boss));
                sectionData.Add(new Section(Theme.ThemeName.Kickstarter, Room.Exit.AccessType.Normal, Section.SpecialTypes.FinalRoom));
            }

            // The start room takes randomSeed and the first section, and ForceHasCeiling is
            // applied before generation starts.
            startRoom = new Room(randomSeed, 500, 500, 1, 1, true, sectionData.First());
            startRoom.ForceHasCeiling();

            int genAttempt = 0;

            // Rooms and objects are cleared once, so a retry keeps the start room's door, which
            // only the first attempt places; GenerateRooms clears the rooms of a failed attempt.
            // Only the first attempt passes true to GenerateRooms. This loop never ends if
            // GenerateRooms never returns true.
            Reset();
            while (true)
            {
                if (GenerateRooms(genAttempt == 0, sectionData, normalDifficulty))
                    break;

                genAttempt++;
            }

            // Polls every 10 ms until roomsReady reaches the room count. The second round runs
            // only after that, and the wait never ends if the count is never reached.
            while (roomsReady < rooms.Count())
            {
                Thread.Sleep(10);
            }

            // Runs only after the wait above, so it sees a fully built room list.
            GenerateRoomsRound2(sectionData, normalDifficulty);

            GameState.AfterFullGenerated();

            // Set last, so the main thread sees ready only after the second round and
            // AfterFullGenerated are done.
            ready = true;
            generating = false;
        }

        /// <summary>
        /// Finds the index of from (0 if it is absent), then scans forward and wraps to the next
        /// activated pad. If none other is activated, the scan ends back at from. Example: pads A,
        /// B, C, from = B, with only A activated: C is skipped, the index wraps to 0, and A is
        /// chosen. An empty warpPads list throws on the first index.
        /// </summary>
        public static void Warp(WarpPad from)
        {
            int padIndex = 0;
            for (int i = 0; i < warpPads.Count; i++)
            {
                if (warpPads[i] == from)
                {
                    padIndex = i;
                    break;
                }
            }
            int next = padIndex + 1;
            while (true)
            {
                if (next == warpPads.Count)
                    next = 0;

                if (warpPads[next].Activated)
                {
                    padIndex = next;
                    break;
                }

                if (next == padIndex)
                    break;

                next++;
            }

            // Quinn lands 16 px right of the pad and 240 px above it, while the camera is forced
            // to 32 px above the pad.
            GameState.Quinn.Pos = new Vector2(warpPads[padIndex].Pos.X + 16, warpPads[padIndex].Pos.Y - 240);
            Camera.ForcePos(warpPads[padIndex].Pos + new Vector2(0f, -32f));
            Camera.ForceInRoom();
            ChangeRoom(warpPads[padIndex].Pos);
        }

        /// <summary>
        /// Returns false and changes nothing when no room is found at pos. Otherwise the old room
        /// gets LeaveRoom before the new room gets EnterRoom, and Quinn is moved into the new room.
        /// </summary>
        public static bool ChangeRoom(Vector2 pos)
        {
            Room r = GetRoomAtPos(pos);

            if (r != null)
            {
                lastRoom = currentRoom;
                currentRoom = r;

                lastRoom.LeaveRoom();
                currentRoom.EnterRoom();

                GameState.Quinn.Room = currentRoom;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaves rtMiniMap set as the device's render target when it returns.
        /// </summary>
        public static void RenderMiniMap()
        {
            // While generating, the position snaps straight to the target, so the minimap does not
            // ease in from a stale spot.
            if (generating)
            {
                idealMiniMapPos = (Camera.DisplayPosCenterNoShake / 16f * mapScaler);
                miniMapPos = idealMiniMapPos;
            }

            Graphics.GraphicsDevice.SetRenderTarget(rtMiniMap);

            idealMiniMapPos = (Camera.DisplayPosCenterNoShake / 16f) * mapScaler;
            // Moves one seventh of the remaining gap per call; a 14 px gap closes by 2 px.
            miniMapPos += (idealMiniMapPos - miniMapPos) / 7f;

            List<Room> visibleRooms;
            // Before the map is ready, only the start room is drawn.
            if (ready)
            {
                // Keeps rooms whose scaled center is within 48 of the minimap center, sorted
                // nearest first, so visibleRooms[0] is the nearest room and sets the grid
                // alignment.
                visibleRooms = rooms.Where(r => Vector2.Distance(r.CenterPos / 16f * mapScaler, miniMapPos) < 48).ToList();
                visibleRooms = visibleRooms.OrderBy(r => Vector2.Distance(r.CenterPos / 16f * mapScaler, miniMapPos)).ToList();
            }
            else
            {
                visibleRooms = new List<Room>();
                visibleRooms.Add(startRoom);
            }

            sbRenderMiniMap.Begin(SpriteSortMode.Deferred, null, null, null, null);

            Vector2 offset = Vector2.Zero;
            // The top-left of the 56x27 target in scaled map space: miniMapPos minus (28, 13),
            // using integer halves.
            offset.X = (int)miniMapPos.X - rtMiniMap.Width / 2;
            offset.Y = (int)miniMapPos.Y - rtMiniMap.Height / 2;

            if (visibleRooms.Count > 0)
            {
                // Converts the nearest room's scaled tile position into grid cells 16 wide and 9
                // high.
                Vector2 coord = (visibleRooms[0].TilePos * mapScaler);
                coord.X = (int)(coord.X / 16f);
                coord.Y = (int)(coord.Y / 9f);

                Vector2 gridPos = (visibleRooms[0].TilePos * mapScaler) - offset - new Vector2(32f, 18f);

                // On even cells the grid is pulled back one cell, so its pattern stays in step
                // with the nearest room's parity.
                if (coord.X % 2 == 0)
                    gridPos.X -= 16f;
                if (coord.Y % 2 == 0)
                    gridPos.Y -= 9f;

                mapGrid.SetPos(gridPos);
                mapGrid.Draw(sbRenderMiniMap);
            }

            // Rooms are drawn nearest first, after the grid.
            foreach (Room r in visibleRooms)
            {
                DrawRoomMap(r, offset, sbRenderMiniMap, true);
            }

            sbRenderMiniMap.End();
        }
    }
}

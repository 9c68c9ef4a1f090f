/*
 * Holds the map's per-theme settings, the grouping of rooms into sections, and the core state and
 * seeding of a room. A Theme carries look, sound and lighting values. It rolls enemy combinations
 * and liquid heights, mostly from a room's own seeded generator, and each Update fades its
 * interior and exterior ambience according to CurrentRoom and LastRoom. A Section ties a theme,
 * difficulty and special type to a list of rooms, and each Room points back to its Section; that
 * link is how Theme code reaches room.Section.Theme. Rooms take their random seed from a static
 * counter, so ResetRoomSeeder and the order in which rooms are built decide every room's random
 * sequence. BackdropSprite places a sprite with parallax measured from bottomMost and the camera.
 */
#define TRIMWALLTOP
#define COMPACT
#define ASCEND
#define WORLDNUMNET

using System;
using SelveNor;
using System.Linq;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace Eagle_Island
{
    public static partial class Map
    {
        static Vector2 mapScaler = new Vector2(0.5925926f, 0.6f);
        static float fade = 1; 
        /// <summary>
        /// After construction only the two ambience instances change, through SetAmbience; every
        /// other field is fixed by the constructor and exposed read-only.
        /// </summary>
        public class Theme
        {
            /// <summary>
            /// Update reads these only while ambienceInterior is non-null, but then uses
            /// ambienceExterior too, so both need to be set through SetAmbience before Update runs.
            /// </summary>
            Microsoft.Xna.Framework.Audio.SoundEffectInstance ambienceInterior;
            Microsoft.Xna.Framework.Audio.SoundEffectInstance ambienceExterior;

            ThemeName name;
            FootstepSound footStepSound;
            BackgroundType insideBackgroundType;
            BackgroundType outsideBackgroundType;
            BridgeStyleTypes bridgeStyle;
            Color color;
            Color edgeColor;

            //Ambient lighting guide:
            //x is the amount the surface is facing upwards
            //y is the amount the surface is facing outwards
            //z is degree of "swirl" of light
            //w is the amount of unlit Ambience - sun.

            Vector4 ambientHighlightExt;
            Vector4 ambientHighlightInt;
            Vector4 ambientShadowExt;
            Vector4 ambientShadowInt;

            int id;
            int baseY;

            public Vector4 AmbientHighlightExt
            {
                get { return ambientHighlightExt; }
            }

            public Vector4 AmbientShadowExt
            {
                get { return ambientShadowExt; }
            }

            public Vector4 AmbientHighlightInt
            {
                get { return ambientHighlightInt; }
            }

            public Vector4 AmbientShadowInt
            {
                get { return ambientShadowInt; }
            }

            public BackgroundType InsideBackgroundType
            {
                get { return insideBackgroundType; }
            }

            public BackgroundType OutsideBackgroundType
            {
                get { return outsideBackgroundType; }
            }

            public BridgeStyleTypes BridgeStyle
            {
                get { return bridgeStyle; }
            }

            public ThemeName Name
            {
                get { return name; }
            }

            public FootstepSound FootStepSound
            {
                get { return footStepSound; }
            }

            public Color Color
            {
                get { return color; }
            }

            public Color EdgeColor
            {
                get { return edgeColor; }
            }

            public int BaseY
            {
                get { return baseY; }
            }

            public int Id
            {
                get { return id; }
            }

            public Theme(int id, ThemeName name, FootstepSound footStepSound, Color color, Color edgeColor, BackgroundType inside, BackgroundType outside, BridgeStyleTypes bridgeStyle, Vector4 ambientHighlightExt, Vector4 ambientHighlightInt, Vector4 ambientShadowExt, Vector4 ambientShadowInt)
            {
                this.name = name;
                this.color = color;
                this.edgeColor = edgeColor;
                this.id = id;
                // baseY rises by 12 * 16 = 192 for each id, so id 0 gives 0, id 1 gives 192 and id
                // 3 gives 576.
                this.baseY = id * 12 * 16;
                this.footStepSound = footStepSound;
                this.ambientHighlightExt = ambientHighlightExt;
                this.ambientHighlightInt = ambientHighlightInt;
                this.ambientShadowExt = ambientShadowExt;
                this.ambientShadowInt = ambientShadowInt;
                this.insideBackgroundType = inside;
                this.outsideBackgroundType = outside;
                this.bridgeStyle = bridgeStyle;
            }

            /// <summary>
            /// Builds the enemy list for a room by theme. Glade gets one primary enemy plus up to
            /// two add-ons, so 1 to 3 entries. Canyon always gets exactly MoleTrio. SeaSide gets
            /// CeilingCrab only above 5 ceiling-tunnel tiles and otherwise an empty list. Every
            /// other theme returns an empty list. PositionTiles is read with the dictionary
            /// indexer, so each key read here must be present or KeyNotFoundException is thrown.
            /// </summary>
            public List<EnemyTypes.Names> GetEnemyCombination(Room room, Section.Difficulties difficulty)
            {
                Dictionary<TilePositionType, List<Room.Tile>> posTiles = room.PositionTiles;
                List<EnemyTypes.Names> combo = new List<EnemyTypes.Names>();
                switch (name)
                {
                    case ThemeName.Glade:
                        // The && chain short-circuits, so room.ChanceInR(2) draws from the room's
                        // seeded generator only after the difficulty and tile-count tests pass.
                        // Reordering the terms would shift every later roll for this room.
                        // Example: a Normal room with 12 big open tiles and a roll of 0 gets
                        // ForestFlyer.
                        if (difficulty == Section.Difficulties.Normal && posTiles[TilePositionType.BigOpenSpace].Count > 10 && room.ChanceInR(2))
                        {
                            combo.Add(EnemyTypes.Names.ForestFlyer);
                        }
                        else if (difficulty == Section.Difficulties.Hard && posTiles[TilePositionType.PlatformLong].Count >= 1 && CMath.ChanceIn(3))
                        {
                            // Reached only when the ForestFlyer test fails. Hard rooms need at
                            // least one long platform and must pass a 1-in-3 roll, which comes
                            // from CMath rather than from the room's ChanceInR.
                            combo.Add(EnemyTypes.Names.StompBear);
                        }
                        else
                        {
                            // The fallback takes its theme from the room's section rather than
                            // from this Theme's name. The two can differ, for example after
                            // OverrideTheme, so the add-on follows the section.
                            combo.Add(EnemyTypes.GetAddonEnemy(room.Section.Theme.Name, difficulty));
                        }

                        // Two independent 1-in-2 rolls each append one more add-on, so on average
                        // one extra is added. The same name can appear more than once in the list.
                        if (room.ChanceInR(2))
                        {
                            combo.Add(EnemyTypes.GetAddonEnemy(room.Section.Theme.Name, difficulty));
                        }

                        if (room.ChanceInR(2))
                        {
                            combo.Add(EnemyTypes.GetAddonEnemy(room.Section.Theme.Name, difficulty));
                        }
                        break;
                    case ThemeName.Canyon:
                        // A single entry, which matches CanThereBeMore returning false and
                        // GetEnemyQuantity returning 1 for MoleTrio.
                        combo.Add(EnemyTypes.Names.MoleTrio);
                        break;
                    case ThemeName.SeaSide:
                        if (posTiles[TilePositionType.CeilingTunnel].Count > 5)
                        {
                            combo.Add(EnemyTypes.Names.CeilingCrab);
                        }
                        break;
                }

                return combo;
            }

            /// <summary>
            /// Stores the instance in one of two slots chosen by the flag; a second call for the
            /// same slot replaces the earlier instance without stopping it.
            /// </summary>
            public void SetAmbience(bool interior, SoundEffectInstance ambience)
            {
                if (interior)
                {
                    ambienceInterior = ambience;
                }
                else
                {
                    ambienceExterior = ambience;
                }
            }

            public void StopAmbience()
            {

            }

            /// <summary>
            /// Returns a liquid height in rows and does not set liquidHeight itself. Random.Next(n)
            /// yields 0 to n-1, so SeaSide gives 0..3, Glade gives 0..3 one time in three and 0..19
            /// otherwise, and the default gives 1..3 or 1..50.
            /// </summary>
            public int AddRandomLiquidHeight(Room room)
            {
                switch (name)
                {
                    case ThemeName.Canyon:
                        if (room.HasCeiling)
                        {
                            // A ceilinged Canyon room rolls from CMath rather than the room
                            // generator, so this branch does not advance the room's seeded
                            // sequence.
                            return CMath.Random(30);
                        }
                        else
                        {
                            // A constant, not a roll, so open Canyon rooms take no value from any
                            // generator here.
                            return 10000;
                        }
                    case ThemeName.SeaSide:
                        return room.RandomR(4);
                    case ThemeName.Glade:
                        if (room.ChanceInR(3))
                        {
                            return room.RandomR(4);
                        }
                        else
                        {
                            return room.RandomR(20);
                        }
                    default:
                        // Example: a ChanceInR(3) roll of 0 followed by RandomR(3) returning 2
                        // gives 3. Any other first roll uses RandomR(50), so a draw of 49 gives
                        // 50.
                        if (room.ChanceInR(3))
                        {
                            return 1 + room.RandomR(3);
                        }
                        else
                        {
                            return 1 + room.RandomR(50);
                        }
                }
            }

            /// <summary>
            /// Fades this theme's two ambience tracks once per call. If CurrentRoom uses this
            /// theme, the track matching the room's ceiling state starts and rises while the other
            /// falls. Otherwise both fall and stop. The LastRoom block then runs on top of
            /// whichever branch ran.
            /// </summary>
            public void Update()
            {
                if (ambienceInterior != null)
                {
                    // Themes are compared by reference, so a match needs the very Theme object
                    // held by the current room's section.
                    if (CurrentRoom != null && this == CurrentRoom.Section.Theme)
                    {
                        if (currentRoom.HasCeiling)
                        {
                            //Indoor theme match
                            if (ambienceInterior.State != Microsoft.Xna.Framework.Audio.SoundState.Playing)
                            {
                                // Play is called only when the track is not already playing, so
                                // calling Update again does not restart it.
                                ambienceInterior.Play();
                            }

                            // Rises 0.005 per call. From 0 it takes 198 calls to pass 0.99, and
                            // since the rise stops once 0.99 is reached, the volume peaks at about
                            // 0.995 and stays under 1.
                            if (ambienceInterior.Volume < 0.99)
                            {
                                ambienceInterior.Volume += 0.005f;
                            }

                            // Falls 0.001 per call and stops once at or below 0.006, so it settles
                            // no lower than about 0.005. A matching room keeps the other track
                            // faintly audible instead of stopping it.
                            if (ambienceExterior.Volume > 0.006)
                            {
                                ambienceExterior.Volume -= 0.001f;
                            }
                        }
                        else
                        {
                            //Outdoor theme match

                            if (ambienceExterior.State != Microsoft.Xna.Framework.Audio.SoundState.Playing)
                            {
                                ambienceExterior.Play();
                            }

                            if (ambienceExterior.Volume < 0.99)
                            {
                                ambienceExterior.Volume += 0.005f;
                            }

                            if (ambienceInterior.Volume > 0.006)
                            {
                                ambienceInterior.Volume -= 0.001f;
                            }
                        }
                    }
                    else
                    {
                        //No theme match

                        if (ambienceInterior.Volume > 0.006)
                        {
                            ambienceInterior.Volume -= 0.001f;
                        }
                        else if (ambienceInterior.State == Microsoft.Xna.Framework.Audio.SoundState.Playing)
                        {
                            // Stop happens only after the volume has dropped to 0.006 or less. A
                            // later matching Update sees a non-playing state and calls Play again.
                            ambienceInterior.Stop();
                        }

                        if (ambienceExterior.Volume > 0.05)
                        {
                            ambienceExterior.Volume -= 0.001f;
                        }
                        else if (ambienceExterior.State == Microsoft.Xna.Framework.Audio.SoundState.Playing)
                        {
                            // The exterior track stops at 0.05, a higher floor than the interior's
                            // 0.006. From full volume that takes about 950 calls at 0.001 each.
                            ambienceExterior.Stop();
                        }
                    }

                    // Runs as well as the branches above. If the current and last rooms share this
                    // theme, the playing track gains 0.005 and loses 0.001 in the same call, a net
                    // 0.004, while the other track falls 0.002 per call.
                    if (LastRoom != null && this == LastRoom.Section.Theme)
                    {
                        if (ambienceInterior.Volume > 0.006)
                        {
                            ambienceInterior.Volume -= 0.001f;
                        }
                        else if (ambienceInterior.State == Microsoft.Xna.Framework.Audio.SoundState.Playing)
                        {
                            ambienceInterior.Stop();
                        }

                        if (ambienceExterior.Volume > 0.006)
                        {
                            ambienceExterior.Volume -= 0.001f;
                        }
                        else if (ambienceExterior.State == Microsoft.Xna.Framework.Audio.SoundState.Playing)
                        {
                            ambienceExterior.Stop();
                        }
                    }
                }
            }

            /// <summary>
            /// Static lookup tables that map enemy names to spawn counts, add-on choices and the
            /// tile position types where each enemy may be placed.
            /// </summary>
            public static class EnemyTypes
            {
                public enum Names
                {
                    None,
                    Mushroom,
                    Snapper,
                    StompBear,
                    ForestFlyer,
                    ForestJumper,
                    MoleTrio,
                    CeilingCrab
                }

                /// <summary>
                /// False only for MoleTrio; every other name, None included, returns true.
                /// </summary>
                public static bool CanThereBeMore(EnemyTypes.Names name)
                {
                    if (name == Names.MoleTrio)
                    {
                        return false;
                    }
                    return true;
                }

                /// <summary>
                /// The base amount is 1 for NoEnemies and Easy, 2 for Normal and 3 for Hard. It
                /// scales only Mushroom, Snapper, ForestFlyer and ForestJumper, so Snapper on Hard
                /// gives 3 while StompBear on Hard gives 1.
                /// </summary>
                public static int GetEnemyQuantity(Names name, Section.Difficulties difficulty)
                {
                    int amount = 1;
                    if (difficulty == Section.Difficulties.Normal)
                    {
                        amount = 2;
                    }
                    else if (difficulty == Section.Difficulties.Hard)
                    {
                        amount = 3;
                    }

                    switch (name)
                    {
                        case Names.Mushroom:
                            return amount;
                        case Names.Snapper:
                            return amount;
                        case Names.ForestFlyer:
                            return amount;
                        case Names.ForestJumper:
                            return amount;
                    }

                    return 1;
                }

                /// <summary>
                /// Only Glade has add-ons. Easy passes 2 to RandomM and other difficulties pass 3;
                /// results 0, 1 and 2 map to Mushroom, Snapper and ForestFlyer, and any other
                /// result or theme gives None.
                /// </summary>
                public static Names GetAddonEnemy(ThemeName theme, Section.Difficulties difficulty)
                {
                    switch (theme)
                    {
                        case ThemeName.Glade:
                            switch (RandomM((difficulty == Section.Difficulties.Easy) ? 2 : 3))
                            {
                                case 0:
                                    return Names.Mushroom;
                                case 1:
                                    return Names.Snapper;
                                case 2:
                                    return Names.ForestFlyer;
                            }
                            break;
                    }

                    return Names.None;
                }

                /// <summary>
                /// Builds a new list on every call, so a caller can change the returned list
                /// without affecting later calls. AddBoss reuses the Mushroom list to place bosses.
                /// </summary>
                public static List<TilePositionType> GetPositionTypes(Names name)
                {
                    switch (name)
                    {
                        case Names.Mushroom:
                            return new List<TilePositionType> { 
                            TilePositionType.PlatformPinnacle,
                            TilePositionType.PlatformWide,
                            TilePositionType.Platform,
                            TilePositionType.PlatformShallows
                        };
                        case Names.Snapper:
                            return new List<TilePositionType> { 
                            TilePositionType.PlatformEdge, 
                            TilePositionType.PlatformPinnacle, 
                            TilePositionType.Platform
                        };
                        case Names.StompBear:
                            return new List<TilePositionType> { 
                            TilePositionType.PlatformLong
                        };
                        case Names.ForestFlyer:
                            return new List<TilePositionType> { 
                            TilePositionType.BigOpenSpace
                        };
                        case Names.ForestJumper:
                            return new List<TilePositionType> { 
                            TilePositionType.LeftMedium
                        };
                        case Names.CeilingCrab:
                            return new List<TilePositionType> { 
                            TilePositionType.CeilingTunnel
                        };
                    }

                    // Names without a case, such as None and MoleTrio, fall back to plain
                    // platforms.
                    return new List<TilePositionType> { TilePositionType.Platform };
                }
            }

            public enum BackgroundType
            {
                Normal = 0,
                Mines
            }

            public enum BridgeStyleTypes
            {
                PostAbove,
                SupportBelow
            }

            /// <summary>
            /// Inherit is the first member, so it is the value of an unassigned FootstepSound
            /// field.
            /// </summary>
            public enum FootstepSound
            {
                Inherit,
                grass,
                snow,
                stone,
                wood,
                sand,
                rock
            }

            public enum ThemeName
            {
                Glade,
                Canyon,
                Kickstarter,
                SkyCanyon,
                SeaSide,
                Peak,
                Jungle,
                Magma,
                Crypt,
                Meadow,
                Swamp,
                Warren,
            }
        }

        /// <summary>
        /// Pairs a sprite with a backdrop layer, a base position and a parallax factor; Draw queues
        /// it only for its own layer.
        /// </summary>
        class BackdropSprite
        {
            Sprite sprite;
            byte backdropLayer;
            Vector2 originalPos;
            Vector2 paralax;
            Room room;

            public BackdropSprite(Sprite sprite, Vector2 originalPos, byte backdropLayer, Vector2 paralax, Room room)
            {
                this.sprite = sprite;
                this.originalPos = originalPos;
                this.backdropLayer = backdropLayer;
                this.paralax = paralax;
                this.room = room;
            }

            public void Update()
            {
                // The false flag is passed straight to Sprite.Update on every call.
                sprite.Update(false);
            }

            /// <summary>
            /// Draws nothing when the layer differs or when TopMost is null, so no sprite is queued
            /// before the map's extent is known.
            /// </summary>
            public void Draw(byte layer, Vector2 offset)
            {
                if (backdropLayer == layer)
                {
                    if (TopMost != null)
                    {
                        // The vertical parallax is divided by a third of the map's height in coord
                        // rows, measured between TopMost and BottomMost; a map on a single row
                        // counts as one row high.
                        float ratio = (Math.Max(BottomMost.CoordY - TopMost.CoordY, 1) / 3.0f);
                        // The parallax factor is applied to the offset between bottomMost and the
                        // camera, with the y factor divided by ratio. Example: paralax (0.5, 0.5),
                        // ratio 2 and an offset of (100, 80) add (50, 20) to offset + originalPos.
                        sprite.SetPos(
                            offset
                            +
                            this.originalPos
                            +
                            ((bottomMost.Pos - Camera.DisplayPos) * (paralax / new Vector2(1.0f, ratio)))
                            );
                        sprite.AddToQueue();
                    }
                }
            }
        }

        /// <summary>
        /// A run of rooms sharing one theme, access type, difficulty and special type. Rooms hold
        /// their Section, and Theme code reads the theme back through it.
        /// </summary>
        public class Section
        {
            public enum Difficulties
            {
                NoEnemies,
                Easy,
                Normal,
                Hard
            }

            public enum SpecialTypes
            {
                Normal,
                Boss,
                Boss2,
                Boss3,
                Boss4,
                FinalRoom
            }

            public enum Styles
            {
                Auto,
                Interior
            }

            SpecialTypes specialType;
            Difficulties difficulty;
            Styles style;
            Map.Room.Exit.AccessType access;
            Room firstRoom;

            Map.Theme theme;
            List<Room> rooms;
            /// <summary>
            /// The intended room count set at construction, kept separately from rooms.Count, which
            /// changes as rooms are added or Reset runs.
            /// </summary>
            int roomCount;

            public Styles Style
            {
                get { return style; }
            }

            public Difficulties Difficulty
            {
                get { return difficulty; }
            }

            public SpecialTypes SpecialType
            {
                get { return specialType; }
            }

            public Room FirstRoom
            {
                get { return firstRoom; }
            }

            public List<Room> Rooms
            {
                get { return rooms; }
            }

            public Map.Theme Theme
            {
                get { return theme; }
            }

            /// <summary>
            /// Exposes the int field widened to float.
            /// </summary>
            public float RoomCount
            {
                get { return roomCount; }
            }

            public Map.Room.Exit.AccessType Access
            {
                get { return access; }
            }

            /// <summary>
            /// The plain constructor: Normal special type and Auto style, with the room count
            /// supplied by the caller.
            /// </summary>
            public Section(Map.Theme.ThemeName theme, Map.Room.Exit.AccessType access, int rooms, Difficulties difficulty)
            {
                // Resolves the ThemeName to a Theme object through Map.GetTheme; Theme.Update
                // compares themes by reference, so the object returned here is what room matching
                // uses.
                this.theme = Map.GetTheme(theme);
                this.roomCount = rooms;
                this.access = access;
                this.rooms = new List<Room>();
                this.specialType = Section.SpecialTypes.Normal;
                this.difficulty = difficulty;
                this.style = Section.Styles.Auto;
            }

            public Section(Map.Theme.ThemeName theme, Map.Room.Exit.AccessType access, int rooms, Difficulties difficulty, Styles style)
            {
                this.theme = Map.GetTheme(theme);
                this.roomCount = rooms;
                this.access = access;
                this.rooms = new List<Room>();
                this.specialType = Section.SpecialTypes.Normal;
                this.difficulty = difficulty;
                this.style = style;
            }

            /// <summary>
            /// Special sections get one room and Normal difficulty. Passing Normal here sets no
            /// count, so roomCount stays at its default of 0.
            /// </summary>
            public Section(Map.Theme.ThemeName theme, Map.Room.Exit.AccessType access, SpecialTypes special)
            {
                this.theme = Map.GetTheme(theme);
                switch(special) 
                {
                    case SpecialTypes.Boss:
                        roomCount = 1;
                        break;
                    case SpecialTypes.Boss2:
                        roomCount = 1;
                        break;
                    case SpecialTypes.Boss3:
                        roomCount = 1;
                        break;
                    case SpecialTypes.Boss4:
                        roomCount = 1;
                        break;
                    case SpecialTypes.FinalRoom:
                        roomCount = 1;
                        break;
                }
                this.access = access;
                this.rooms = new List<Room>();
                this.specialType = special;
                this.difficulty = Difficulties.Normal;
                this.style = Styles.Auto;
            }

            /// <summary>
            /// Replaces the list rather than clearing it. A list obtained earlier through Rooms
            /// keeps its old contents and no longer receives new rooms.
            /// </summary>
            public void Reset()
            {
                this.firstRoom = null;
                this.rooms = new List<Room>();
            }

            public void SetFirstRoom(Room room)
            {
                this.firstRoom = room;
            }
        }

        public partial class Room
        {
            /// <summary>
            /// Each thread gets its own Random, built lazily with seed + roomId on first use in
            /// that thread, so every thread sees the same sequence for a given room.
            /// </summary>
            System.Threading.ThreadLocal<Random> randomR;

            public System.Threading.ThreadLocal<Random> TLR
            {
                get { return randomR; }
            }

            Boss boss;
            float musicVolume;
            int distanceFromSectionStart;
            bool lockIn;
            Physics physics;
            AccessFrom accessFrom;
            float audioVolume;
            uint countFrames;

            bool mapRendered;

            public int DistanceFromSectionStart
            {
                get { return distanceFromSectionStart; }
            }

            public bool HasTiles
            {
                get { return tiles != null; }
            }

            public Physics Physics
            {
                get { return physics; }
            }

            public float AudioVolume
            {
                get { return audioVolume; }
            }

            bool carved;

            Map.Section section;

            Map.Theme themeOverride;

            public Map.Section Section
            {
                get { return section; }
            }

            /// <summary>
            /// Shared across all rooms; Seed takes the next value as the room's id. The value
            /// depends on how many rooms were built since the last ResetRoomSeeder.
            /// </summary>
            static int roomCount = 0;
            int generationAttempts;

            float lerpOutsideForLighting;

            public float LerpOutsideForLighting
            {
                get { return lerpOutsideForLighting; }
            }

            int roomId;
            int coordX;
            int coordY;
            int posX;
            int posY;
            int tilePosX;
            int tilePosY;
            int width;
            int height;
            int floorHeight;
            int ceilingHeight;
            int liquidHeight;

            /// <summary>Space above ceiling</summary>
            int posYBottomSpace;
            /// <summary>Sky space below floor</summary>
            int posYTopSpace;

            Sprite backdrop;
            Sprite backdrop2;
            Sprite backdrop3;
            Sprite backdrop4;
            Sprite blackBlocker;

            protected Dictionary<Coord, Tile> tiles = null;
            List<Tile> surfaceWaterTiles;
            Dictionary<TilePositionType, List<Tile>> positionTiles;
            Vector2 centerPos;
            Tile edgeTileTop;
            Tile edgeTileBottom;
            Tile edgeTileLeft;
            Tile edgeTileRight;
            List<Exit> exits;
            HashSet<Room> neighbouringRooms;
            List<Particle> particles;
            List<Chest> chests;
            List<Scenery> scenery;
            List<PickUp> pickUps;
            WarpPad warpPad;
            List<WorldObject> worldObjects;
            Dictionary<WorldObject, bool> worldObjectsToAdd;

            public List<Tile> SurfaceWaterTiles
            {
                get { return surfaceWaterTiles; }
            }

            public HashSet<Room> NeighbouringRooms
            {
                get { return neighbouringRooms; }
            }

            public List<Particle> Particles
            {
                get { return particles; }
            }

            public List<Chest> Chests
            {
                get { return chests; }
            }

            public List<PickUp> PickUps
            {
                get { return pickUps; }
            }

            public List<Scenery> Scenery
            {
                get { return scenery; }
            }

            public WarpPad WarpPad
            {
                get { return warpPad; }
            }

            Events roomEvent;

            /// <summary>Y position of the bottom tiles</summary>
            int posYBottom;
            int posXRight;

            float darkness;

            RenderTarget2D rtRoomMap;

            public Events RoomEvent
            {
                get { return roomEvent; }
            }

            bool startRoom, discovered;

            public float Darkness
            {
                get { return darkness; }
            }

            /// <summary>
            /// Scans worldObjects on every read and counts entries whose Enemy flag is true.
            /// </summary>
            public int CountEnemies
            {
                get { return this.worldObjects.Where(wo => wo.Enemy).Count(); }
            }

            public RenderTarget2D RtRoomMap
            {
                get { return this.rtRoomMap; }
            }

            RenderTarget2D rtRoomMapFill;

            public RenderTarget2D RtRoomMapFill
            {
                get { return this.rtRoomMapFill; }
            }

            /// <summary>
            /// Height counts 20 times as much as width, and each exit adds 5. Example: width 2,
            /// height 1 and 2 exits give 20 + 2 + 10 = 32.
            /// </summary>
            public int Complexity
            {
                get
                {
                    return (this.height * 20) + this.width + this.exits.Count * 5;
                }
            }

            public List<WorldObject> WorldObjects
            {
                get { return worldObjects; }
            }

            bool hasCeiling, forceHasCeiling;

            bool lockInBegun, lockInEnded;

            public int GenerationAttempts
            {
                get { return this.generationAttempts; }
                set { this.generationAttempts = value; }
            }

            public bool HasCeiling
            {
                get { return this.hasCeiling; }
            }

            public int LiquidPosY
            {
                // Example: liquidHeight 3 and PosY 480 give 48 + 480 + 16 = 544.
                get { return ((liquidHeight * 16) + PosY + 16); }
            }

            public int CurrentRoomLiquidPosY
            {
                // Uses CurrentRoom rather than this room and omits the extra 16 that LiquidPosY
                // adds, so the two results differ even for the same room.
                get { return ((CurrentRoom.LiquidHeight * 16) + CurrentRoom.PosY); }
            }

            public int LiquidHeight
            {
                get { return this.liquidHeight; }
            }

            public Dictionary<Coord, Tile> Tiles
            {
                get { return this.tiles; }
            }

            public Dictionary<TilePositionType, List<Tile>> PositionTiles
            {
                get { return this.positionTiles; }
            }

            public int FloorHeight
            {
                get { return floorHeight; }
            }

            public int CeilingHeight
            {
                get { return ceilingHeight; }
            }

            public bool Discovered
            {
                get { return discovered; }
            }

            public bool StartRoom
            {
                get { return this.startRoom; }
            }

            public List<Exit> Exits
            {
                get { return exits; }
            }

            Vector2 backgroundOffset;

            public Vector2 CoordVec
            {
                get { return new Vector2(coordX, coordY); }
            }

            public int RoomId
            {
                get { return this.roomId; }
            }

            public Vector2 Pos
            {
                get { return new Vector2(posX, posY); }
            }

            public Vector2 CenterPos
            {
                get { return centerPos; }
            }

            public int PosX
            {
                get { return posX; }
            }

            public int PosXRight
            {
                get { return posXRight; }
            }

            public int PosY
            {
                get { return posY; }
            }

            public int PosYBottom
            {
                get { return posYBottom; }
            }

            public int PosYBottomSpace
            {
                get { return posYBottomSpace; }
            }

            public int PosYTopSpace
            {
                get { return posYTopSpace; }
            }

            public Vector2 TilePos
            {
                get { return new Vector2(tilePosX, tilePosY); }
            }

            public int TilePosX
            {
                get { return this.tilePosX; }
            }

            public int TilePosY
            {
                get { return this.tilePosY; }
            }

            public int TilePosYBottom
            {
                // Adds the room's height in coords times TilesHigh to the top tile row.
                // TilePosXRight does the same with width and TilesWide.
                get { return this.tilePosY + (this.height * TilesHigh); }
            }

            public int TilePosXRight
            {
                get { return this.tilePosX + (this.width * TilesWide); }
            }

            public int CoordX
            {
                get { return coordX; }
            }

            public int CoordY
            {
                get { return coordY; }
            }

            public int Width
            {
                get { return width; }
            }

            public int Height
            {
                get { return height; }
            }

            /// <summary>
            /// Restarts room ids at 0, so rooms built again in the same order with the same seed
            /// get the same ids and therefore the same random sequences.
            /// </summary>
            public static void ResetRoomSeeder()
            {
                Room.roomCount = 0;
            }

            /// <summary>
            /// Takes the current counter as roomId before incrementing it. Example: after a reset,
            /// the third room seeded with 100 gets roomId 2 and Random(102).
            /// </summary>
            void Seed(int seed)
            {
                this.roomId = roomCount;
                roomCount++;

                randomR = new System.Threading.ThreadLocal<Random>(() =>
                {
                    return new Random(seed + roomId);
                });
            }

            public bool ChanceInR(int amount)
            {
                // Next(amount) returns 0 to amount-1, so this is a 1-in-amount chance. An amount
                // of 1 or 0 always returns true, and a negative amount throws.
                return (randomR.Value.Next(amount) == 0);
            }

            public int RandomR(int max)
            {
                // Negative bounds are clamped to 0, and Next(0) returns 0, so any max of 0 or
                // below gives 0 instead of throwing.
                if (max < 0) max = 0;
                return randomR.Value.Next(max);
            }

            /// <summary>
            /// Builds a room from stored room data instead of a roll. Seed(1) makes its generator
            /// depend only on the room's id.
            /// </summary>
            public Room(Island.RoomData roomData, bool startRoom)
            {
                Seed(1);
                // Each such room gets its own new Section using the data's theme. The Normal
                // special type there leaves that section's RoomCount at 0.
                Section section = new Section(roomData.Theme.Name, Map.Room.Exit.AccessType.Normal, Map.Section.SpecialTypes.Normal);
                Init((int)roomData.Pos.X, (int)roomData.Pos.Y, roomData.Width, roomData.Height, section);
                // Outside rooms get no ceiling, which in turn chooses between the interior and
                // exterior ambience in Theme.Update.
                this.SetHasCeiling(!roomData.Outside);
                liquidHeight = roomData.WaterHeight;
                CarveFromString(roomData.ObstacleData);
                this.startRoom = startRoom;
                ConfigureTiles(null);

                //Add objects
                foreach (string[] objectString in roomData.ObjectData)
                {
                    string name = objectString[0];

                    // Only rows named "door" create objects; rows with any other name are skipped.
                    switch (name)
                    {
                        case "door":
                            // Columns 1 and 2 are tile offsets multiplied by 16 from the room's
                            // Pos. Example: ["door","3","5"] places the door at Pos + (48, 80).
                            // Convert.ToInt16 throws on text that is not a number or is out of
                            // Int16 range.
                            worldObjects.Add(
                                new Door(
                                    this.Pos + new Vector2(System.Convert.ToInt16(objectString[1]) * 16, System.Convert.ToInt16(objectString[2]) * 16), 
                                    this,
                                    Door.Destination.Forest
                                )
                            );
                            break;
                    }
                }
            }

            /// <summary>
            /// The isStart flag can only set startRoom to true; false leaves the field at its
            /// default.
            /// </summary>
            public Room(int seed, int x, int y, int width, int height, bool isStart, Map.Section section)
            {
                Seed(seed);

                Init(x, y, width, height, section);
                
                if (isStart)
                {
                    this.startRoom = true;
                }
            }

            /// <summary>
            /// Stores the override and then rebuilds the backdrops at once, so the new theme shows
            /// without waiting for a later step.
            /// </summary>
            public void OverrideTheme(Theme theme)
            {
                this.themeOverride = theme;

                CreateBackdrops();
            }

            /// <summary>
            /// Lowers this room's distance to one more than a neighbour's when that is smaller. It
            /// stops at the first exit that improves the distance and returns whether anything
            /// changed, so one call may not reach the minimum over all exits. Example: a distance
            /// of 5 with a neighbour at 2 becomes 3.
            /// </summary>
            public bool SetDistanceFromSectionStart()
            {
                //Derive distance from neighbouring rooms
                foreach (Exit e in exits)
                {
                    if (e.ToRoom != null)
                    {
                        if (e.ToRoom.DistanceFromSectionStart + 1 < this.distanceFromSectionStart)
                        {
                            this.distanceFromSectionStart = e.ToRoom.distanceFromSectionStart + 1;
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Builds a room attached to an existing exit, with the size given by the caller. The
            /// room is shifted so that its new exit lines up with fromExit.
            /// </summary>
            public Room(int seed, int x, int y, int width, int height, Exit fromExit, Section section, bool doorMustBeOnBottom)
            {
                Seed(seed);

                // Continuing the same section adds one to the source room's distance. Crossing
                // into another section restarts the count at 0 and marks the room with the Warp
                // event.
                if (section == fromExit.Room.section)
                {
                    this.distanceFromSectionStart = (fromExit.Room.distanceFromSectionStart + 1);
                }
                else
                {
                    SetEvent(Room.Events.Warp);
                    this.distanceFromSectionStart = 0;
                }

                if (!fromExit.OnRight)
                {
                    // When fromExit is not on the right, the room is moved left so its last column
                    // sits at x. Example: width 3 and x 10 give x 8, so the room spans columns 8
                    // to 10.
                    x -= width - 1;
                }

                int doorY;

                if (doorMustBeOnBottom)
                {
                    // Forcing the door onto the bottom row uses no random value, so RandomR is not
                    // advanced in that case.
                    doorY = height - 1;
                }
                else
                {
                    doorY = RandomR(height);
                }

                // Moves the room up by the door row so the door lands at the given y. Example:
                // height 3, doorY 2 and y 7 give y 5, with the door at row 7.
                y -= doorY;

                Init(x, y, width, height, section);

                // The exit goes in column 0 when the room extends right from fromExit and in the
                // last column otherwise. The flag passed is the reverse of fromExit.OnRight.
                AddExit(fromExit.OnRight ? 0 : width - 1, doorY, !fromExit.OnRight, fromExit);
            }

            /// <summary>
            /// Builds a room attached to an existing exit and rolls its size. Special sections stay
            /// 1x1.
            /// </summary>
            public Room(int seed, int x, int y, Exit fromExit, Section section)
            {
                Seed(seed);

                if (section == fromExit.Room.section)
                {
                    this.distanceFromSectionStart = (fromExit.Room.distanceFromSectionStart + 1);
                }
                else
                {
                    SetEvent(Room.Events.Warp);
                    this.distanceFromSectionStart = 0;
                }

                int width = 1;
                int height = 1;
                this.chests = new List<Chest>();

                // The size roll comes from RandomM rather than RandomR, but the width and door-row
                // rolls below still advance the room's own sequence. Results below 6 give width 1
                // or 2 at height 1, results 6 to 15 give 1x2, and the rest give 2x2.
                int random = RandomM(20);
                //New room size
                if (section.SpecialType == Section.SpecialTypes.Normal)
                {
                    if (random < 6)
                    {
                        width += RandomR(2);
                    }
                    else if (random < 16)
                    {
                        height = 2;
                    }
                    else
                    {
                        height = 2;
                        width = 2;
                    }
                }

                if (!fromExit.OnRight)
                {
                    x -= width - 1;
                }

                int doorY = 0;

                //Door must fit
                if (y == fromExit.Room.CoordY && height == 2 && fromExit.Room.height == 2)
                {
                    // The door goes on row 1 only when y equals the source room's coord row and
                    // both rooms are two high. Example: a source at coord row 4 with y 4 puts the
                    // new room on rows 3 and 4, with its door on row 4.
                    doorY = 1;
                }
                else
                {
                    doorY = RandomR(height);
                }

                y -= doorY;

                Init(x, y, width, height, section);

                // Same exit placement as the sized constructor: column 0 when extending right, the
                // last column otherwise.
                AddExit(fromExit.OnRight ? 0 : width - 1, doorY, !fromExit.OnRight, fromExit);

            }

            /// <summary>
            /// Only stores the flag.
            /// </summary>
            public void SetLockin(bool lockIn)
            {
                this.lockIn = lockIn;
            }

            public void SetEvent(Events roomEvent)
            {
                this.roomEvent = roomEvent;
            }

            /// <summary>
            /// Adds SkullMan bosses by level: one for level 2, two for level 3, three for level 4
            /// and one for any other level. The constructor flag is true only for the single
            /// level-2 boss and the last level-4 boss. Each boss asks FindSuitableLocation
            /// separately, using the Mushroom position types.
            /// </summary>
            public void AddBoss(int level)
            {
                Vector2 bossPos;

                switch (level)
                {
                    case 2:
                        bossPos = WorldObject.FindSuitableLocation(this, Map.Theme.EnemyTypes.GetPositionTypes(Map.Theme.EnemyTypes.Names.Mushroom));
                        // Each boss is placed 16 pixels above the location that was found.
                        worldObjects.Add(new SkullMan(bossPos + new Vector2(0, -16), this, true));
                        break;
                    case 3:
                        bossPos = WorldObject.FindSuitableLocation(this, Map.Theme.EnemyTypes.GetPositionTypes(Map.Theme.EnemyTypes.Names.Mushroom));
                        worldObjects.Add(new SkullMan(bossPos + new Vector2(0, -16), this, false));
                        bossPos = WorldObject.FindSuitableLocation(this, Map.Theme.EnemyTypes.GetPositionTypes(Map.Theme.EnemyTypes.Names.Mushroom));
                        worldObjects.Add(new SkullMan(bossPos + new Vector2(0, -16), this, false));
                        break;
                    case 4:
                        bossPos = WorldObject.FindSuitableLocation(this, Map.Theme.EnemyTypes.GetPositionTypes(Map.Theme.EnemyTypes.Names.Mushroom));
                        worldObjects.Add(new SkullMan(bossPos + new Vector2(0, -16), this, false));
                        bossPos = WorldObject.FindSuitableLocation(this, Map.Theme.EnemyTypes.GetPositionTypes(Map.Theme.EnemyTypes.Names.Mushroom));
                        worldObjects.Add(new SkullMan(bossPos + new Vector2(0, -16), this, false));
                        bossPos = WorldObject.FindSuitableLocation(this, Map.Theme.EnemyTypes.GetPositionTypes(Map.Theme.EnemyTypes.Names.Mushroom));
                        worldObjects.Add(new SkullMan(bossPos + new Vector2(0, -16), this, true));
                        break;
                    default:
                        bossPos = WorldObject.FindSuitableLocation(this, Map.Theme.EnemyTypes.GetPositionTypes(Map.Theme.EnemyTypes.Names.Mushroom));
                        worldObjects.Add(new SkullMan(bossPos + new Vector2(0, -16), this, false));
                        break;
                }
            }
        }
    }
}

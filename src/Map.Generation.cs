/*
 * Builds and draws the procedural world of rooms. GenerateRooms places the start room and calls
 * AddRooms, which uses AddNewRoom for each section to grow rooms off existing exits. It then sets
 * ceilings and the map limits and starts one background thread per room to carve it.
 * GenerateRoomsRound2 fills the rooms with warp pads, secrets, lock-ins, chests, enemies, bosses,
 * breakable walls and signs. All of these share the static rooms list, startRoom, currentRoom,
 * worldObjects and randomM. Draw and DrawRoomMap render the play view and the map overlay, and the
 * coordinate helpers turn pixel positions into room lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using System.Threading;
using static Eagle_Island.Physics;

namespace Eagle_Island
{
    public static partial class Map
    {
        /// <summary>
        /// Draws one room on the map overlay: its fill, a blinking highlight for the current room,
        /// its outline, markers for unexplored exits and, with the Compass perk, markers for
        /// unopened chests and warp pads. Nothing is drawn until the room has an RtRoomMap texture.
        /// </summary>
        public static void DrawRoomMap(Room room, Vector2 offset, SpriteBatch spriteBatch, bool forMiniMap)
        {
            if (room.RtRoomMap != null)
            {
                if (room.Discovered)
                {
                    spriteBatch.Draw(room.RtRoomMapFill, room.TilePos * mapScaler - offset, room.Section.Theme.Color);
                }

                // On the minimap the current-room blink is left out while the game is paused. On
                // the full map it is always drawn.
                if (!forMiniMap || !Pause.IsPaused)
                {
                    if (CurrentRoom == room)
                    {
                        // |cos(frames/10)| rounds to 0 or 1, so the overlay is either transparent
                        // or fully white. It is on while |cos| is at least 0.5, which is about two
                        // thirds of each cycle of roughly 31 frames.
                        spriteBatch.Draw(room.RtRoomMapFill, room.TilePos * mapScaler - offset, Color.Lerp(Color.Transparent, Color.White, (float)Math.Round(Math.Abs(Math.Cos(GameState.CountFramesAndPaused / 10f)))));
                    }
                }

                // The outline shows for discovered rooms, for every room once the Map perk is
                // owned, and for first-section rooms. Without the perk it uses the edge colour
                // only once the room has been discovered.
                if (room.Discovered || GameState.Quinn.HasPerk(Perk.Names.Map) || room.Section.Access == Room.Exit.AccessType.FirstSection)
                {
                    spriteBatch.Draw(room.RtRoomMap, room.TilePos * mapScaler - offset, room.Discovered ? room.Section.Theme.EdgeColor : room.Section.Theme.Color);

                    // Exit markers are drawn only without the Map perk, because with it every room
                    // outline is already visible.
                    if (!GameState.Quinn.HasPerk(Perk.Names.Map))
                    {
                        foreach (Room.Exit exit in room.Exits)
                        {
                            if (!exit.ToRoom.Discovered && exit.ToRoom.Section.Access != Room.Exit.AccessType.FirstSection)
                            {
                                // One room coordinate spans 16 map pixels across and 9 down. A
                                // right-side marker sits at Width*16-4 and a left-side one at -13,
                                // both at the exit's row times 9.
                                spriteBatch.Draw(Graphics.Textures["interface"], room.TilePos * MapScaler + new Vector2(exit.OnRight ? room.Width * 16 - 4 : -13, exit.Coord.Y * 9) - offset, new Rectangle(96, 0, 16, 9), room.Section.Theme.Color);
                            }
                        }
                    }
                }

                if (GameState.Quinn.HasPerk(Perk.Names.Compass))
                {
                    foreach (Chest chest in room.Chests.Where(c => !c.IsOpen))
                    {
                        Vector2 pos = CMath.RoundVector(chest.Pos);
                        // Snaps the position to the top-left tile of the 432x240-pixel screen that
                        // contains it. For example, X 1000 gives 1000/432 = 2.31, which truncates
                        // to 2, then 2*432/16 = 54.
                        pos.X = (int)(pos.X / 432f) * 432 / 16;
                        pos.Y = (int)(pos.Y / 240f) * 240 / 16;
                        spriteBatch.Draw(Graphics.Textures["interface"], pos * mapScaler - offset, new Rectangle(0, 176, 16, 9), Color.White);
                    }

                    if (room.RoomEvent == Room.Events.Warp && room.WarpPad != null)
                    {
                        Vector2 pos = CMath.RoundVector(room.WarpPad.Pos);
                        pos.X = (int)(pos.X / 432f) * 432 / 16;
                        pos.Y = (int)(pos.Y / 240f) * 240 / 16;
                        // The source row moves down 9 pixels when the pad is activated, choosing
                        // the second marker sprite.
                        spriteBatch.Draw(Graphics.Textures["interface"], pos * mapScaler - offset, new Rectangle(16, 176 + (room.WarpPad.Activated ? 9 : 0), 16, 9), Color.White);
                    }
                }
            }
        }

        public static void Draw()
        {
            // Rooms are drawn in insertion order: the last room if it differs from the current
            // one, then the neighbours by ascending CoordY, then the current room if it is not
            // already present.
            HashSet<Room> toDraw = new HashSet<Room>();

            if (ready)
            {
                if (lastRoom != null && lastRoom != currentRoom)
                {
                    toDraw.Add(LastRoom);
                }

                foreach (Room r in currentRoom.NeighbouringRooms.OrderBy(r => r.CoordY).ToList())
                {
                    if (!toDraw.Contains(r))
                    {
                        toDraw.Add(r);
                    }
                }
            }

            if (!toDraw.Contains(currentRoom))
            {
                toDraw.Add(currentRoom);
            }

            // Backdrops go first, the last room's before the current one's, so every room's tiles
            // and all world objects are drawn over both.
            if (lastRoom != null)
            {
                lastRoom.DrawBackdrop();
            }

            currentRoom.DrawBackdrop();

            foreach (Room r in toDraw)
            {
                // The flag is true only for the current and last rooms.
                r.Draw(r == currentRoom || r == lastRoom);
            }

            foreach(WorldObject o in worldObjects)
            {
                o.Draw();
            }
        }

        /// <summary>
        /// Resets the map and lays out every room, then starts carving them on background threads.
        /// It returns as soon as all threads have been started, without waiting for carving to
        /// finish. On a first attempt the start room is carved and the player, the door and Koji
        /// are placed. Otherwise the existing start room is kept with only its first exit, and a
        /// neighbour is rebuilt against that exit. Returns false only when AddRooms cannot place a
        /// room.
        /// </summary>
        static bool GenerateRooms(bool firstAttempt, HashSet<Section> sections, bool canGoUnderwater)
        {
            int totalComplexity = 0;

            currentRoom = startRoom;
            Camera.ForceInRoom();
            GameState.BeforeMapGeneration();

            rooms.Clear();

            if (firstAttempt)
            {
                rooms.Add(startRoom);

                // Attaches the first room of the first section directly to the start room, with
                // nothing to avoid.
                AddNewRoom(sections.First(), true, Room.Exit.AccessType.Normal, new List<Room>());

                bool wait = true;
                // Re-carves the start room until FindAGoodTilePos finds a spot. warpPads is
                // cleared on each try so earlier attempts leave nothing behind. The door goes 16
                // pixels below the tile found.
                while (wait)
                {
                    startRoom.Carve(canGoUnderwater);
                    warpPads.Clear();
                    Room.Tile tileToHuddleIn = startRoom.FindAGoodTilePos(Room.FromHor.Random, Room.FromVert.Random, Room.WidthTest.Four, true, 4);
                    if (tileToHuddleIn != null)
                    {
                        worldObjects.Add(new Door(tileToHuddleIn.Pos + new Vector2(0, 16), startRoom, Door.Destination.IslandForest));
                        wait = false;
                    }
                }

                startRoom.ConfigureTiles(null);
                startRoom.AddLotsOfScenery();
                startRoom.SetNeighbouringRooms();

                GameState.CreateMan(startRoom);

                currentRoom.EnterRoom();

                // Quinn takes the position of worldObjects[0], and Koji is placed 32 pixels above
                // Quinn.
                GameState.Quinn.Pos = worldObjects[0].Pos;

                GameState.CreateKoji(startRoom, GameState.Quinn.Pos + new Vector2(0, -32));
            }
            else
            {
                rooms.Add(startRoom);
                // Keeps only the first exit of the start room. The one new room is built one
                // coordinate to the side that exit faces, on the same row.
                startRoom.Exits.RemoveAll(e => e != startRoom.Exits.First());
                if (startRoom.Exits[0].OnRight)
                {
                    rooms.Add(new Room(randomSeed, startRoom.CoordX + 1, startRoom.CoordY, startRoom.GetExit(0, 0, true), sections.First()));
                }
                else
                {
                    rooms.Add(new Room(randomSeed, startRoom.CoordX - 1, startRoom.CoordY, startRoom.GetExit(0, 0, false), sections.First()));
                }
            }

            if (!AddRooms(sections))
            {
                return false;
            }

            FadeOut = false;

            foreach (Room r in rooms)
            {
                r.SetNeighbouringRooms();
            }

            // Boss rooms always get a ceiling. Any other room gets one when a room lies within
            // four coordinate rows above any of its columns; for CoordY 10 that means rows 9, 8, 7
            // and 6. The break leaves only the inner row loop.
            foreach (Room r in rooms.Where(r => !r.StartRoom))
            {
                totalComplexity += r.Complexity * r.Complexity;

                r.SetHasCeiling(r.RoomEvent == Room.Events.Boss);

                for (int x = r.CoordX; x < r.CoordX + r.Width; x++)
                {
                    for (int y = r.CoordY - 1; y > r.CoordY - 5; y--)
                    {
                        if (GetRoomAtCoordinate(x, y) != null)
                        {
                            r.SetHasCeiling(true);
                            break;
                        }
                    }
                }
            }

            // Must run after rooms is filled, because the limits start from rooms[0].
            ConfigureLimits();

            GameState.AfterStartGenerated();

            int carvedComplexity = 0;

            // Orders rooms from highest to lowest complexity. List<T>.Reverse() returns void, so
            // the explicit type argument selects the LINQ Reverse, which returns a sequence.
            List<Room> roomsToCarve = rooms.Where(r => !r.StartRoom).OrderBy(r => r.Complexity).ToList().Reverse<Room>().ToList();
            int carvedRooms = 0;

            HashSet<Thread> threadsToCarveWith = new HashSet<Thread>();
            foreach (Room room in roomsToCarve)
            {
                // Since C# 5 each foreach iteration has its own room variable, so each lambda
                // carves the room it was created for.
                threadsToCarveWith.Add(new Thread(() =>
                {
                    room.Carve(canGoUnderwater);
                }));
            }

            startRoomReady = true;

            Thread.Sleep(1000);

            foreach (Room room in roomsToCarve)
            {
                List<string> strings = new List<string>();
                foreach (Room.Exit e in room.Exits)
                {
                    strings.Add((e.OnRight ? "R" : "L") + ":" + e.Y + ":" + e.BaseHeight);
                }
                carvedComplexity += room.Complexity * room.Complexity;
                // The set gives no fixed order, so the thread taken may carve any room not yet
                // started. The loop only guarantees one thread is started per room.
                Thread threadToCarveWith = threadsToCarveWith.First();
                threadsToCarveWith.Remove(threadToCarveWith);
                threadToCarveWith.IsBackground = true;
                threadToCarveWith.Name = "Carve Room";
                threadToCarveWith.Start();
                carvedRooms++;
                // Waits 50 ms between starts, then blocks while more than 100 started rooms are
                // still ahead of roomsReady, which caps how far carving can run ahead.
                Thread.Sleep(50);
                while (carvedRooms - roomsReady > 100)
                {
                    Thread.Sleep(5);
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the rooms after layout and carving. In order it adds warp pads, secrets, lock-ins
        /// and key chests, then tiles, scenery and enemies, then breakable walls, bosses, perk and
        /// coin chests, and signs. Rooms with an event set by an earlier pass drop out of the later
        /// passes that require Events.None.
        /// </summary>
        static void GenerateRoomsRound2(HashSet<Section> sections, bool canGoUnderwater)
        {
            foreach (Room r in rooms.Where(r => !r.StartRoom && r.RoomEvent == Room.Events.Warp))
            {
                if (r.Section.Theme.Name != Map.Theme.ThemeName.Canyon && r.Section.Theme.Name != Map.Theme.ThemeName.Kickstarter)
                {
                    // Warp rooms outside the two excluded themes are re-carved until AddWarpPad
                    // succeeds.
                    while (!r.AddWarpPad())
                    {
                        r.Carve(canGoUnderwater);
                    }
                }
            }

            // Secret rooms are eventless, have a ceiling, are 2 wide and 1 high, and have exactly
            // one exit.
            foreach (Room r in rooms.Where(r => r.RoomEvent == Room.Events.None && r.HasCeiling && r.Width == 2 && r.Height == 1 && r.Exits.Count == 1))
            {
                r.SetEvent(Room.Events.Secret);
                r.AddSecret();
            }

            int lockinsMade = 0;
            List<Room> lockinCandidates = rooms.Where(r => r.RoomEvent == Room.Events.None && r.Width == 1 && r.Height <= 2 && r.HasCeiling).ToList();
            CMath.Shuffle<Room>(lockinCandidates, randomM);
            foreach (Room r in lockinCandidates)
            {
                r.SetLockin(true);
                lockinsMade++;
                // The limit is checked after each lock-in, so at least one is made whenever a
                // candidate exists. With 45 rooms the limit is 4; with 5 rooms it is 0, yet one
                // lock-in is still made.
                if (lockinsMade >= rooms.Count / 10)
                {
                    break;
                }
            }

            foreach (Room r in rooms)
            {
                if (r.RoomEvent == Room.Events.KeyChest)
                {
                    r.AddChest(Chest.Contents.Key);
                }
            }

            foreach (Room r in rooms.Where(r => !r.StartRoom))
            {
                r.ConfigureTiles(null);
                r.AddBuildings();
                r.AddLotsOfScenery();
                r.AddSomethingSpecial();
                // Boss and final rooms get no ordinary enemies.
                if (r.RoomEvent != Room.Events.Boss && r.RoomEvent != Room.Events.FinalRoom)
                {
                    r.AddEnemies();
                }
            }

            foreach (Room r in rooms.Where(r => !r.StartRoom && r.RoomEvent == Room.Events.None))
            {
                List<Room.Tile> tiles = r.Tiles.Values.ToList();
                bool roomOnLeft = r.Exits.Where(e => !e.OnRight).Count() > 0;
                bool roomOnRight = r.Exits.Where(e => e.OnRight).Count() > 0;
                // Only rooms whose exits are all on one side qualify. Left-only rooms always
                // qualify. Right-only rooms qualify when wider than one coordinate or when
                // ChanceInR... when CMath.ChanceIn(3) passes.
                if (roomOnLeft && !roomOnRight || (roomOnRight && !roomOnLeft && (r.Width > 1 || CMath.ChanceIn(3))))
                {
                    // Tiles are tried from the one farthest from the first exit inward, and only
                    // the first match per room becomes breakable.
                    foreach (Room.Tile t in tiles.OrderBy(t => Vector2.Distance(t.Pos, r.Exits[0].Pos)).Reverse())
                    {
                        // The tile must sit more than one tile inside both horizontal edges, must
                        // not be water, and needs all four neighbours used in the checks that
                        // follow.
                        if (t.TilePos.X > r.TilePos.X + 1 && t.TilePos.X < r.TilePosXRight - 1 && !t.Water && t.rightTile != null && t.leftTile != null && t.up2Tile != null && t.down2Tile != null)
                        {
                            // Matches a wall face three tiles tall, made of this tile and the
                            // tiles above and below facing the same way, with solid tiles two
                            // above and two below.
                            if ((t.LeftWall && t.up2Tile.PrimarySolid && t.down2Tile.PrimarySolid && t.downTile.LeftWall && t.upTile.LeftWall) || (t.RightWall && t.up2Tile.PrimarySolid && t.down2Tile.PrimarySolid && t.downTile.RightWall && t.upTile.RightWall))
                            {
                                Room.Tile tileToLookFor = t.RightWall ? t.leftTile : t.rightTile;
                                int count = 0;
                                // Counts the open tiles beside the wall on its open side, moving
                                // down until a solid tile or water. For example, two empty tiles
                                // and then a solid one give a count of 2. The wall becomes
                                // breakable only when fewer than 6 are found.
                                while (!tileToLookFor.Solid)
                                {
                                    count++;
                                    tileToLookFor = tileToLookFor.downTile;
                                    if (tileToLookFor.Water)
                                    {
                                        break;
                                    }
                                }
                                if (count < 6)
                                {
                                    t.MakeDestroyable();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            foreach (Section s in sections)
            {
                if (s.SpecialType == Section.SpecialTypes.Boss)
                {
                    // The boss or final setup goes on the section's last room, which AddRooms
                    // built as the second room of boss sections.
                    s.Rooms.Last().AddBoss(1);
                }
                if (s.SpecialType == Section.SpecialTypes.Boss2)
                {
                    s.Rooms.Last().AddBoss(2);
                }
                if (s.SpecialType == Section.SpecialTypes.Boss3)
                {
                    s.Rooms.Last().AddBoss(3);
                }
                if (s.SpecialType == Section.SpecialTypes.Boss4)
                {
                    s.Rooms.Last().AddBoss(4);
                }
                if (s.SpecialType == Section.SpecialTypes.FinalRoom)
                {
                    s.Rooms.Last().MakeFinalRoom();
                }
            }

            foreach (Section s in sections)
            {
                List<Room> possibleChestRooms = s.Rooms.ToList().Where(r => r.RoomEvent == Room.Events.None).ToList();
                // Perk chests go first to eventless rooms with the fewest exits, up to a third of
                // the section's rooms; 10 rooms allow 3. With fewer than 3 rooms the limit is 0,
                // so only the first candidate is tried.
                possibleChestRooms = possibleChestRooms.OrderBy(r => r.Exits.Count).ToList();
                int count = 0;
                for (int i = 0; i < possibleChestRooms.Count; i++)
                {
                    if (possibleChestRooms[i].AddChest(Chest.Contents.Perk))
                    {
                        count++;
                    }
                    if (count >= s.Rooms.Count / 3)
                    {
                        break;
                    }
                }

                List<Room> candidates = s.Rooms.ToList().Where(r => r.RoomEvent == Room.Events.None).ToList();
                if (candidates.Count > 0)
                {
                    CMath.Shuffle<Room>(candidates, randomM);
                    // One random eventless room per section gets a coin chest, and it holds super
                    // coins when ChanceInM(4) passes.
                    candidates.First().AddChest(ChanceInM(4) ? Chest.Contents.SuperCoins : Chest.Contents.Coins);
                }
            }

            // Signs go on every second eventless room except the start room, at indices 0 to 10,
            // each only if the list is long enough.
            List<Room> roomsToAddSignsTo = rooms.ToList().Where(r => r != startRoom && r.RoomEvent == Room.Events.None).ToList();
            if (roomsToAddSignsTo.Count > 0)
            {
                roomsToAddSignsTo[0].AddSign("Keep attack held down to launch Koji in different directions.");
            }
            if (roomsToAddSignsTo.Count > 2)
            {
                roomsToAddSignsTo[2].AddSign("Defeat enemies in quick succession to earn gems.");
            }
            if (roomsToAddSignsTo.Count > 4)
            {
                roomsToAddSignsTo[4].AddSign("Use gems to launch elemental attacks.");
            }
            if (roomsToAddSignsTo.Count > 6)
            {
                roomsToAddSignsTo[6].AddSign("Eagle Island will have 9 uniquely themed areas.");
            }
            if (roomsToAddSignsTo.Count > 8)
            {
                roomsToAddSignsTo[8].AddSign("Don't forget to back Eagle Island! melsarix.example/kickstarter");
            }
            if (roomsToAddSignsTo.Count > 10)
            {
                roomsToAddSignsTo[10].AddSign("Eagle Island will have a strong 3 act plot.");
            }
        }

        /// <summary>
        /// Adds every section's rooms in set order. toAvoid starts as the start room, and later
        /// holds every room except the last main section's. A section's first room can therefore
        /// only attach to the last main section. After that room is placed, the main section's
        /// rooms are added back to toAvoid, so the rest of the section grows only from its own
        /// rooms. Returns false when AddNewRoom fails.
        /// </summary>
        static bool AddRooms(HashSet<Section> sections)
        {
            List<Room> roomsToAddExitsTo = new List<Room>();
            roomsToAddExitsTo.Add(startRoom);
            List<Room> roomsToReduce = new List<Room>();
            // Single throws unless exactly one section has FirstSection access.
            Section lastMainSection = sections.Single(s => s.Access == Room.Exit.AccessType.FirstSection);

            foreach (Section section in sections)
            {
                section.Reset();

                switch (section.Access)
                {
                    case Room.Exit.AccessType.Key:
                        {
                            // A Key section needs an eventless dead-end room in the last main
                            // section to hold the key chest. First throws if there is none. That
                            // room is avoided so the new section cannot attach to it.
                            List<Room> candidates = rooms.Where(r => r.Section == lastMainSection && r.RoomEvent == Room.Events.None && r.Exits.Count == 1).ToList();
                            CMath.Shuffle<Room>(candidates, randomM);
                            Room newKeyRoom = candidates.First();
                            newKeyRoom.SetEvent(Room.Events.KeyChest);
                            roomsToAddExitsTo.Add(newKeyRoom);
                        }
                        break;
                }

                for (int i = 0; i < section.RoomCount; i++)
                {
                    // Only a section's first room uses the section's access type; all later rooms
                    // are Normal.
                    if (!AddNewRoom(section, false, i == 0 ? section.Access : Room.Exit.AccessType.Normal, roomsToAddExitsTo))
                    {
                        return false;
                    }

                    switch (section.SpecialType)
                    {
                        case Section.SpecialTypes.Boss:
                        case Section.SpecialTypes.Boss2:
                        case Section.SpecialTypes.Boss3:
                        case Section.SpecialTypes.Boss4:
                            // In boss sections room 0 becomes the boss room and room 1 the final
                            // room.
                            switch (i)
                            {
                                case 0:
                                    rooms.Last().SetEvent(Room.Events.Boss);
                                    break;
                                case 1:
                                    rooms.Last().MakeFinalRoom();
                                    break;
                            }
                            break;
                    }

                    if (i == 0)
                    {
                        section.SetFirstRoom(rooms.Last());
                        foreach (Room r in roomsToReduce)
                        {
                            roomsToAddExitsTo.Add(r);
                        }
                    }
                }

                bool changed = true;

                // Repeats SetDistanceFromSectionStart over the section until no room changes,
                // since one room's distance can depend on rooms visited after it.
                while (changed)
                {
                    changed = false;

                    foreach (Room r in section.Rooms)
                    {
                        if (r.SetDistanceFromSectionStart())
                        {
                            changed = true;
                        }
                    }
                }

                // Subsections do not become the main section, so the next section still branches
                // from the earlier main section.
                if (section.Access != Room.Exit.AccessType.SubSection)
                {
                    lastMainSection = section;
                }

                roomsToAddExitsTo = rooms.ToList();
                roomsToReduce = roomsToAddExitsTo.Where(r => r.Section == lastMainSection).OrderBy(r => Vector2.Distance(r.Pos, StartRoom.Pos)).ToList();
                foreach (Room r in roomsToReduce)
                {
                    roomsToAddExitsTo.Remove(r);
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the rooms with the leftmost, rightmost, top and bottom tile edges. On ties the
        /// earlier room in rooms is kept.
        /// </summary>
        static void ConfigureLimits()
        {
            leftMost = rooms[0];
            rightMost = rooms[0];
            topMost = rooms[0];
            bottomMost = rooms[0];

            foreach (Room r in rooms)
            {
                if (r.TilePosX < leftMost.TilePosX)
                {
                    leftMost = r;
                }
                if (r.TilePosXRight > rightMost.TilePosXRight)
                {
                    rightMost = r;
                }
                if (r.TilePosY < topMost.TilePosY)
                {
                    topMost = r;
                }
                if (r.TilePosYBottom > bottomMost.TilePosYBottom)
                {
                    bottomMost = r;
                }
            }
        }

        /// <summary>
        /// Tries to add one room to the section by opening an exit on an existing room and building
        /// a new room beyond it. Returns false when no candidate room gives a fit.
        /// </summary>
        static bool AddNewRoom(Section section, bool toStartRoom, Room.Exit.AccessType access, List<Room> toAvoid)
        {
            List<Room> randomOfAllRooms;
            if (section.FirstRoom == null)
            {
                // Before the section has a first room, rooms farthest from their section start are
                // tried first.
                randomOfAllRooms = rooms.OrderBy(r => r.DistanceFromSectionStart).ToList().Reverse<Room>().ToList();
            }
            else
            {
                // This is the shared rooms list, so the shuffle reorders rooms itself. The new
                // room is appended afterwards, so rooms.Last() still returns it for the caller.
                randomOfAllRooms = rooms;
                CMath.Shuffle<Room>(randomOfAllRooms, randomM);
                // OrderBy is stable, so rooms of equal height keep their shuffled order, tallest
                // first. The list is then reordered by nearest distance when ChanceInM(3) passes;
                // otherwise it is reshuffled when a second ChanceInM(3) passes.
                randomOfAllRooms = randomOfAllRooms.OrderBy(r => r.Height).ToList().Reverse<Room>().ToList();
                if (ChanceInM(3))
                {
                    randomOfAllRooms = randomOfAllRooms.OrderBy(r => r.DistanceFromSectionStart).ToList();
                }
                else if (ChanceInM(3))
                {
                    CMath.Shuffle<Room>(randomOfAllRooms, randomM);
                }
            }

            for (int neighbourMultiplier = 0; neighbourMultiplier < 1; neighbourMultiplier++)
            {
                for (int go = 0; go < randomOfAllRooms.Count; go++)
                {
                    // With toStartRoom every iteration retries the start room, up to as many times
                    // as there are rooms.
                    Room r = toStartRoom ? startRoom : randomOfAllRooms[go];
                    // Rooms at CoordX or CoordY of 1 or less are never built from.
                    if ((!r.StartRoom || toStartRoom) && r.CoordX > 1 && r.CoordY > 1)
                    {
                        if (!toAvoid.Contains(r) && r.CanAddExit())
                        {
                            Room.Exit e = r.AddExit(toAvoid, access, true);
                            if (e != null)
                            {
                                Vector2 coordOfNewRoom = r.CoordVec;
                                // The new room's coordinate is the room's coordinate plus the
                                // exit's offset, one step outward. For example, room (5,3) with a
                                // right exit at X 1, Y 0 gives (7,3).
                                coordOfNewRoom += new Vector2(e.X + (e.OnRight ? 1 : -1), e.Y);
                                // The first three rooms of a section are not checked for nearness
                                // to other sections.
                                if (section.Rooms.Count < 3 + neighbourMultiplier || !NearOtherSection(coordOfNewRoom + new Vector2(0.5f), section))
                                {
                                    Room.Exit otherE = r.AddExit(toAvoid, access, false);
                                    Room newRoom;
                                    // A new room is rebuilt until it overlaps no room and, once
                                    // the section has three rooms, its centre is not near another
                                    // section. For non-Normal access, either the new room or the
                                    // source room, at random, is forced to have a ceiling.
                                    do
                                    {
                                        newRoom = new Room(randomSeed, (int)coordOfNewRoom.X, (int)coordOfNewRoom.Y, otherE, section);
                                        if (access != Room.Exit.AccessType.Normal)
                                        {
                                            if (newRoom.ChanceInR(2))
                                            {
                                                newRoom.ForceHasCeiling();
                                            }
                                            else
                                            {
                                                r.ForceHasCeiling();
                                            }
                                        }
                                    } while (newRoom.Intersects() || (section.Rooms.Count >= 3 + neighbourMultiplier && NearOtherSection(newRoom.CoordVec + new Vector2(newRoom.Width / 2f, newRoom.Height / 2f), section)));
                                    rooms.Add(newRoom);
                                    section.Rooms.Add(newRoom);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any room of another section has its centre within 2 coordinate units of coord.
        /// For example, centres (5.5,3.5) and (7.5,3.5) are exactly 2 apart, which counts as near.
        /// </summary>
        static bool NearOtherSection(Vector2 coord, Section section)
        {
            foreach (Room r in rooms)
            {
                if (r.Section != section)
                {
                    if (Vector2.Distance(r.CoordVec + new Vector2(r.Width / 2f, r.Height / 2f), coord) <= 2)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static Vector2 GetCoordFromPos(Vector2 pos)
        {
            // Divides pixels by 16 for tiles and then by the room's tile count for room
            // coordinates. Math.Floor keeps negative positions in the lower cell.
            return new Vector2((int)Math.Floor(pos.X / 16 / TilesWide), (int)Math.Floor(pos.Y / 16 / TilesHigh));
        }

        public static Vector2 GetTilePosFromPos(Vector2 pos)
        {
            // For example, X 1000 gives tile 62, and X -8 gives -1 rather than the 0 that
            // truncation would give.
            return new Vector2((int)Math.Floor(pos.X / 16), (int)Math.Floor(pos.Y / 16));
        }

        public static Room GetRoomAtPos(Vector2 pos)
        {
            return GetRoomAtCoordinate((int)Math.Floor(pos.X / 16 / TilesWide), (int)Math.Floor(pos.Y / 16 / TilesHigh));
        }

        public static Room GetRoomAtCoordinate(Vector2 coord)
        {
            return GetRoomAtCoordinate((int)coord.X, (int)coord.Y);
        }

        /// <summary>
        /// Scans rooms in list order and returns the first room whose coordinate rectangle contains
        /// the 1x1 cell, or null if none does. Because AddNewRoom shuffles rooms, the list order
        /// can change.
        /// </summary>
        public static Room GetRoomAtCoordinate(int x, int y)
        {
            Rectangle rThis = new Rectangle(x, y, 1, 1);

            for (int i = 0; i < rooms.Count; i++)
            {
                Room r = rooms[i];

                Rectangle rOther = new Rectangle(r.CoordX, r.CoordY, r.Width, r.Height);

                if (rThis.Intersects(rOther))
                {
                    return r;
                }
            }

            return null;
        }

        public static bool IsCoordinateRoom(int x, int y)
        {
            Rectangle rThis = new Rectangle(x, y, 1, 1);

            foreach (Room r in rooms)
            {
                Rectangle rOther = new Rectangle(r.CoordX, r.CoordY, r.Width, r.Height);

                if (rThis.Intersects(rOther))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsCoordinateRoomNearby(int x, int y)
        {
            // Gives the same result as IsCoordinateRoom, looking only at that exact coordinate.
            return IsCoordinateRoom(x, y);
        }

        /// <summary>
        /// Returns the room itself if it has no event. Otherwise it walks through random exits to
        /// neighbouring rooms until it reaches one without an event.
        /// </summary>
        public static Room GetAnEventlessRoomNearby(Room room)
        {
            Room newRoom = room;
            while (newRoom.RoomEvent != Room.Events.None)
            {
                Room.Exit e = newRoom.Exits[RandomM(newRoom.Exits.Count)];
                // The neighbour lies one coordinate beyond the exit's cell, on the side the exit
                // faces.
                Vector2 newCoord = newRoom.CoordVec + e.Coord + new Vector2(e.OnRight ? 1 : -1, 0);
                newRoom = GetRoomAtCoordinate((int)newCoord.X, (int)newCoord.Y);
            }
            return newRoom;
        }
    }
}

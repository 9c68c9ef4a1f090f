/*
 * Shapes the solid and background tiles of one map room, then checks and repairs the result until
 * a validator accepts it or the attempt is given up. Carve is the entry point: it resets the room,
 * cuts the ceiling and exits, picks a layout routine by room size, reopens the exits, adds an edge
 * barrier, and then alternates pillar removal, filling of unreachable space and Validate rounds.
 * The layout routines build terrain from shared primitives (floor, corner slopes, hills, floaters
 * and stepped ledges), and each of these ends in row or column fills that follow tile neighbour
 * links until they reach a missing tile. All randomness comes from the room's RandomR and
 * ChanceInR, and all edits land on the room's tiles, so the Terraformer itself holds only the room
 * and an optional bridge. CarveBackground is a separate pass that marks background tiles according
 * to the section theme.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using SelveNor;
using Microsoft.Xna.Framework;
using static Eagle_Island.Map;

namespace Eagle_Island
{

	public class Terraformer
	{

		/// <summary>
		/// The room being shaped; every helper reads and edits this room's tiles, so one
		/// Terraformer works on exactly one room.
		/// </summary>
		private Map.Room room;

		/// <summary>
		/// Set only by Bridge(); Carve calls its AddSupports only after the room has passed
		/// validation, and it stays null when no bridge was added.
		/// </summary>
		private Bridge bridge;
		public Bridge GetBridge
		{
			get { return bridge; }
		}

		public Terraformer(Map.Room room)
		{
			this.room = room;
			bridge = null;
        }

		/// <summary>
		/// Returns true only when round two of validation reports Pass. On every failure path it
		/// calls room.SaveMap(validate) and returns false, with the room's tiles left as far as
		/// carving got. Exits are cleared both before and after the layout step, so no floor,
		/// slope, hill or floater fill can leave a doorway blocked.
		/// </summary>
		public bool Carve()
		{
			bool hasBridge = room.ChanceInR(8);
			bool canGoUnderwater = false;
			hasBridge = false;
			// A room more than one coordinate high never gets a bridge.
			if (room.Height > 1)
				hasBridge = false;

			room.ResetTiles(room.RoomEvent == Map.Room.Events.Boss);
			room.ResetWorldObjects();

			// The start room, boss rooms and the final room are also kept bridge-free.
			if (room == Map.StartRoom || room.RoomEvent == Map.Room.Events.Boss || room.RoomEvent == Map.Room.Events.FinalRoom)
				hasBridge = false;

			// The ceiling is laid before exits are cleared, so ClearExits can cut the doorways
			// through the ceiling fill.
			CreateCeiling();
			ClearExits();

			// These heights are set after CreateCeiling has already run, so only later steps that
			// read FloorHeight or CeilingHeight (floor, slopes, hills) see the value 1.
			if (room.RoomEvent == Map.Room.Events.Boss)
			{
				room.SetFloorHeight(1);
				room.SetCeilingHeight(1);
			}

			// Exactly one layout routine runs, chosen by size. After more than 50 generation
			// attempts, the one-wide layout gets a flag that makes every slope column drop or rise
			// by at least one tile.
			if (room.Height == 1 && room.Width == 1) OneByOne_1(hasBridge, room.RoomEvent == Map.Room.Events.Boss);
			else if (room.Height == 1) OneHigh_1(hasBridge);
			else if (room.Width == 1) OneWide_1(hasBridge, room.GenerationAttempts > 50);
			else Large_1(hasBridge, room.GenerationAttempts > 50);
			
			// Reopens the doorways that the layout fills may have covered.
			ClearExits();

			if (!room.StartRoom)
				CreateEdgeBarrier();

			Validate validate = new Validate(this);

			Validate.ValidateResult validateResult = Validate.ValidateResult.Retry;
			int attempts = 0;
			// A Fail from round one stops at once. Any other result lets carving go on to the
			// second phase.
			Validate.ValidateResult firstResult = validate.ValidateRoom_Round1(room, canGoUnderwater);
			if (firstResult == Validate.ValidateResult.Fail)
			{
				room.SaveMap(validate);
				return false;
			}

			// Every open tile not flagged AccessibleSpaceClear becomes solid. This runs only after
			// round one has not failed.
			SolidifyInnaccessible();

			// The second phase only adds a bridge; large rooms and boss rooms have no second
			// phase.
			if (room.RoomEvent != Map.Room.Events.Boss)
			{
				if (room.Height == 1 && room.Width == 1) OneByOne_2(hasBridge);
				else if (room.Height == 1) OneHigh_2(hasBridge);
				else if (room.Width == 1) OneWide_2(hasBridge);
			}

			// Each pass removes pillars, repeats round one (a Fail aborts), and then runs round
			// two. The attempts check comes before round two and attempts is incremented after it,
			// so round two runs at most 11 times (attempts 0 to 10). The loop gives up on its 12th
			// pass, when attempts is 11.
			while (validateResult == Validate.ValidateResult.Retry)
			{
				DestroyPillars(false);
				Validate.ValidateResult pillarValidate = validate.ValidateRoom_Round1(room, canGoUnderwater);
				if (pillarValidate == Validate.ValidateResult.Fail)
				{
					room.SaveMap(validate);
					return false;
				}
				// Skipped when a bridge exists, so tiles that pillar removal opened up stay open.
				if (!hasBridge)
					SolidifyInnaccessible();


				if (attempts > 10) {
					room.SaveMap(validate);
					return false; }
				
				validateResult = validate.ValidateRoom_Round2(room);
				attempts++;
			}

			// The loop ends only on a result other than Retry, so anything except Pass here is a
			// failure.
			bool retval = validateResult == Validate.ValidateResult.Pass;

			if (!retval)
			{
				room.SaveMap(validate);
				return false;
			}

			// In an open-topped room, every column whose tile one row below the top is solid is
			// filled from the top row upward for as long as tiles exist. Terrain that reaches row
			// one then continues through the top edge.
			if (!room.HasCeiling)
			{
				for (int x = room.TilePosX; x < room.TilePosX + room.Width * Map.TilesWide; x++)
				{
					if (room.GetTile(new Vector2(x, room.TilePosY + 1)).Solid)
						FillUp(new Vector2(x, room.TilePosY), Room.Tile.CreationMethod.Curious1);
				}
			}

			// Supports are added only once the terrain has passed, so they are placed against the
			// final tiles.
			if (bridge != null)
				bridge.AddSupports();

			return retval;
		}


		/// <summary>
		/// The ceiling decides between the theme's inside and outside background type. Normal and
		/// Mines both generate the primary background for every tile; Mines then also marks the
		/// space above low platforms.
		/// </summary>
		public void CarveBackground()
		{
			Theme.BackgroundType type;

			if (room.HasCeiling) type = room.Section.Theme.InsideBackgroundType;
			else type = room.Section.Theme.OutsideBackgroundType;

			if (type == Theme.BackgroundType.Normal || type == Theme.BackgroundType.Mines)
			{
				foreach (KeyValuePair<Coord, Room.Tile> tile in room.Tiles)
				{
					tile.Value.GeneratePrimaryBackground();
				}
			}

			if (type == Theme.BackgroundType.Mines)
			{
				foreach (KeyValuePair<Coord, Room.Tile> tile in room.Tiles)
				{
					// For a platform or slope tile with PassageHeight of 7 or less, the tile and
					// the tiles above it are marked as background, PassageHeight + 3 tiles in all.
					// For example, PassageHeight 5 marks the tile and the 7 tiles above it.
					if (tile.Value.PrimaryPlatformOrSlope)
						if (tile.Value.PassageHeight <= 7)
						{
							Room.Tile loopTile = tile.Value;
							for (int i = 0; i < tile.Value.PassageHeight + 3; i++)
							{
								loopTile.PrimaryBackground = true;
								loopTile = loopTile.upTile;
							}
						}
				}
			}
		}


		/// <summary>
		/// Order of work: a floor unless a bridge is planned, slopes from the lowest exit on each
		/// side, then slopes hanging from the highest exits. Boss rooms get exactly one ceiling
		/// hill and one floor hill, both small and kept away from doors, and return before any
		/// floaters are placed.
		/// </summary>
		private void OneByOne_1(bool bridge, bool boss)
		{
			if (!bridge) CreateFloor();
			SlopeFromLowestExit(false, bridge, boss);
			SlopeFromLowestExit(true, bridge, boss);
			SlopeFromHighestExit(false, boss);
			SlopeFromHighestExit(true, boss);

			if (boss)
			{
				Hill(true, false, false);
				Hill(false, false, false);
				return;
			}

			if (!bridge)
			{
				// A random number of floor or ceiling hills, where ceiling hills are possible only
				// in a roofed room. Each hill is made large on a ChanceInR(4) roll.
				int HILLS = room.RandomR(4);
				for (int i = 0; i < HILLS; i++) Hill(room.HasCeiling ? room.ChanceInR(2) : false, room.ChanceInR(4), true);
			}

			int FLOATERS = room.RandomR(4);
			for (int i = 0; i < FLOATERS; i++) Floater();
		}
		private void OneByOne_2(bool bridge)
		{
			if (bridge) Bridge();
		}
		/// <summary>
		/// Hill and floater counts scale with room.Width. There are at least two floor hills and,
		/// with a ceiling, at least one ceiling hill. The floater count is a RandomR(4) roll
		/// multiplied by Width, so a room 3 wide gets a multiple of 3 floaters.
		/// </summary>
		private void OneHigh_1(bool bridge)
		{
			if (!bridge) CreateFloor();
			SlopeFromLowestExit(false, bridge, false);
			SlopeFromLowestExit(true, bridge, false);
			SlopeFromHighestExit(false, false);
			SlopeFromHighestExit(true, false);

			int HILLS = room.RandomR(room.Width * 2) + 2;
			for (int i = 0; i < HILLS; i++) Hill(false, room.ChanceInR(2), true);

			if (room.HasCeiling)
			{
				HILLS = room.RandomR(room.Width * 2) + 1;
				for (int i = 0; i < HILLS; i++) Hill(true, room.ChanceInR(2), true);
			}

			int FLOATERS = room.RandomR(4) * room.Width;
			for (int i = 0; i < FLOATERS; i++) Floater();
		}
		private void OneHigh_2(bool bridge)
		{
			if (bridge) Bridge();
		}
		/// <summary>
		/// tooManyTries is passed on as the slopes' promptly flag. It also forces any ceiling hill
		/// to be small. StepUpSlopes then adds ledges below exits that are not on the bottom
		/// coordinate row.
		/// </summary>
		private void OneWide_1(bool bridge, bool tooManyTries)
		{
			if (!bridge) CreateFloor();
			SlopeFromLowestExit(false, bridge, tooManyTries);
			SlopeFromLowestExit(true, bridge, tooManyTries);
			SlopeFromHighestExit(false, tooManyTries);
			SlopeFromHighestExit(true, tooManyTries);

			if (!bridge)
			{
				if (room.ChanceInR(2)) Hill(false, room.ChanceInR(1000), true);
				if (room.HasCeiling)
					if (room.ChanceInR(3))
						Hill(true, !tooManyTries && room.ChanceInR(2), true);
			}

			StepUpSlopes();

			int FLOATERS = room.RandomR(3);
			for (int i = 0; i < FLOATERS; i++) Floater();
		}
		private void OneWide_2(bool bridge)
		{
			if (bridge) Bridge();
		}
		/// <summary>
		/// Unlike the smaller layouts, the floor is always laid here, even when a bridge is
		/// planned. Ceiling slopes need a roof, and floaters are added only when the room has more
		/// than one exit.
		/// </summary>
		private void Large_1(bool hasBridge, bool promptly)
		{
			CreateFloor();
			SlopeFromLowestExit(false, hasBridge, false);
			SlopeFromLowestExit(true, hasBridge, false);

			if (room.HasCeiling)
			{
				SlopeFromHighestExit(false, false);
				SlopeFromHighestExit(true, false);
			}

			if (room.ChanceInR(3))
			{
				int HILLS = room.RandomR(room.Width * 3) + 1;
				for (int i = 0; i < HILLS; i++) Hill(false, room.ChanceInR(2), true);
			}

			if (room.HasCeiling)
			{
				if (room.ChanceInR(2))
				{
					int HILLS = room.RandomR(room.Width * 3) + 1;
					for (int i = 0; i < HILLS; i++) Hill(true, room.ChanceInR(2), true);
				}
			}

			StepUpSlopes();

			if (room.Exits.Count > 1)
			{
				int FLOATERS = room.RandomR(4);
				for (int i = 0; i < FLOATERS; i++) Floater();
			}
		}


		// --------------------------------------------
		// CREATE: FLOOR  -----------------------------
		// --------------------------------------------

		private void CreateFloor()
		{
			// Each column from TilePosX up to, but not including, TilePosXRight is filled from
			// FloorHeight rows above TilePosYBottom down to the last tile below.
			for (int x = room.TilePosX; x < room.TilePosXRight; x++)
			{
				FillDown(new Vector2(x, room.TilePosYBottom - room.FloorHeight), false, Room.Tile.CreationMethod.Floor);
			}
		}
		/// <summary>
		/// Fills two columns at each side (offsets -1 and 0 on the left, Width*TilesWide and
		/// Width*TilesWide-1 on the right), starting 16 rows above the room and going down as
		/// EdgeBarrier.
		/// </summary>
		private void CreateWalls()
		{
			FillDown(room.TilePos + new Vector2(-1, -16), true, Room.Tile.CreationMethod.EdgeBarrier);
			FillDown(room.TilePos + new Vector2(0, -16), true, Room.Tile.CreationMethod.EdgeBarrier);
			FillDown(room.TilePos + new Vector2(room.Width * Map.TilesWide, -16), true, Room.Tile.CreationMethod.EdgeBarrier);
			FillDown(room.TilePos + new Vector2(room.Width * Map.TilesWide - 1, -16), true, Room.Tile.CreationMethod.EdgeBarrier);
		}

		// --------------------------------------------
		// CREATE: CEILING ----------------------------
		// --------------------------------------------

		private void CreateCeiling()
		{
			// With a roof, each column is filled upward from CeilingHeight rows below the room's
			// top.
			if (room.HasCeiling)
			{
				for (int x = room.TilePosX; x < room.TilePosXRight; x++)
				{
					FillUp(new Vector2(x, room.TilePosY + room.CeilingHeight), Room.Tile.CreationMethod.Ceiling);
				}
			}
			else
			{
				// No roof: Clear passageway for stepping up beyond edge of room.

				Room.Exit rightEdgeLowest = null;
				// Scanning y from 0 upward keeps the first exit found on each side, which is the
				// one with the smallest Y.
				Room.Exit leftEdgeLowest = null;

				for (int y = 0; y < room.Height; y++)
				{
					if (leftEdgeLowest == null)
					{
						if (room.HasExit(0, y, false))
							leftEdgeLowest = room.GetExit(0, y, false);
					}
					if (rightEdgeLowest == null)
					{
						if (room.HasExit(room.Width - 1, y, true))
							rightEdgeLowest = room.GetExit(room.Width - 1, y, true);
					}
				}

				if (leftEdgeLowest != null)
				{
					// The clearing is done only when the neighbouring room behind that exit is
					// also open-topped.
					Map.Room leftRoom = Map.GetRoomAtCoordinate(room.CoordX - 1, room.CoordY + leftEdgeLowest.Y);

					if (!leftRoom.HasCeiling)
					{
						// The loop starts at the top of the exit's opening and clears upward to
						// row -1, outside the room's top. For example, with exit Y = 1 it starts
						// at 2*TilesHigh - BaseHeight - PassageHeight. The column outside the room
						// is cleared only while tileY is greater than Y*TilesHigh, that is, below
						// the top of the exit's coordinate row.
						for (int tileY = (leftEdgeLowest.Y + 1) * Map.TilesHigh - leftEdgeLowest.BaseHeight - leftEdgeLowest.PassageHeight; tileY > -2; tileY--)
						{
							room.GetTile(room.TilePos + new Vector2(0, tileY)).UnsetPrimarySolid();
							if (tileY > leftEdgeLowest.Y * Map.TilesHigh)
								room.GetTile(room.TilePos + new Vector2(-1, tileY)).UnsetPrimarySolid();
						}
					}
				}

				if (rightEdgeLowest != null)
				{
					Map.Room rightRoom = Map.GetRoomAtCoordinate(room.CoordX + room.Width, room.CoordY + rightEdgeLowest.Y);

					if (!rightRoom.HasCeiling)
					{
						for (int tileY = (rightEdgeLowest.Y + 1) * Map.TilesHigh - rightEdgeLowest.BaseHeight - rightEdgeLowest.PassageHeight; tileY > -2; tileY--)
						{
							room.GetTile(room.TilePos + new Vector2(room.Width * Map.TilesWide - 1, tileY)).UnsetPrimarySolid();
							if (tileY > rightEdgeLowest.Y * Map.TilesHigh)
								room.GetTile(room.TilePos + new Vector2(room.Width * Map.TilesWide, tileY)).UnsetPrimarySolid();
						}
					}
				}
			}
		}

		// --------------------------------------------
		// CLEAN UP: DESTROY PILLARS ------------------
		// --------------------------------------------

		public void DestroyPillars(bool background)
		{
			// Full passes over all tiles repeat until a pass sets nothing. The foreground mode
			// removes any solid tile that has open tiles on both left and right, or on both top
			// and bottom, which erodes one-tile-thick walls and posts. The background mode does
			// the opposite: it marks the right or lower neighbour of a background tile that has
			// non-background tiles on both sides, widening one-tile strips to two.
			bool anythingDone = true;
			while (anythingDone)
			{
				anythingDone = false;
				foreach (Room.Tile tile in room.Tiles.Values)
				{
					if (!background)
					{
						// Foreground Pass 1: Kill tiles with solid l/r or u/d.
						if (tile.PrimarySolid)
						{
							if (tile.leftTile != null && !tile.leftTile.PrimarySolid && tile.rightTile != null && !tile.rightTile.PrimarySolid)
							{
								tile.UnsetPrimarySolid();
								anythingDone = true;
							}
							if (tile.upTile != null && !tile.upTile.PrimarySolid && tile.downTile != null && !tile.downTile.PrimarySolid)
							{
								tile.UnsetPrimarySolid();
								anythingDone = true;
							}
						}
					}

					// Foreground Pass 2: Kill diagonal segments
					if (!background)
						if (!tile.PrimarySolid)
						{
							// Pass two works on open tiles: if both horizontal neighbours are
							// solid, the right one is removed. If the tile above is open, a solid
							// tile diagonal to the left or right one row up is removed when it
							// touches the opposite side neighbour only at a corner. These removals
							// do not set anythingDone, so on their own they do not cause another
							// pass.
							if (tile.leftTile != null && tile.rightTile != null)
								if (tile.leftTile.PrimarySolid && tile.rightTile.PrimarySolid)
									tile.rightTile.UnsetPrimarySolid();

							if (tile.upTile != null && !tile.upTile.PrimarySolid)
							{
								if (tile.leftTile != null && tile.upTile.rightTile != null)
									if (tile.leftTile.PrimarySolid && tile.upTile.rightTile.PrimarySolid)
										tile.upTile.rightTile.UnsetPrimarySolid();

								if (tile.rightTile != null && tile.upTile.leftTile != null)
									if (tile.rightTile.PrimarySolid && tile.upTile.leftTile.PrimarySolid)
										tile.upTile.leftTile.UnsetPrimarySolid();
							}
						}

					// Background
					if (background && tile.PrimaryBackground)
					{
						// Each change turns a non-background tile into background, and nothing
						// here clears the flag, so the loop ends after a finite number of passes.
						if (tile.leftTile != null && !tile.leftTile.PrimaryBackground
							&& tile.rightTile != null && !tile.rightTile.PrimaryBackground)
						{
							tile.rightTile.PrimaryBackground = true;
							anythingDone = true;
						}

						if (tile.upTile != null && !tile.upTile.PrimaryBackground
							&& tile.downTile != null && !tile.downTile.PrimaryBackground)
						{
							tile.downTile.PrimaryBackground = true;
							anythingDone = true;
						}
					}
				}
			}
		}

		// --------------------------------------------
		// CLEAN UP: CLEAR EXITS ----------------------
		// --------------------------------------------

		public void ClearExits()
		{
			// The exit's bottom row is TilePosY + (Y+1)*TilesHigh - BaseHeight, and PassageHeight
			// rows are cleared upward from it. For example, with Y 0, BaseHeight 3 and
			// PassageHeight 4, the rows TilesHigh-3 up to TilesHigh-6 below the room top are
			// cleared.
			foreach (Room.Exit exit in room.Exits)
			{
				int exitYPos = room.TilePosY + (exit.Y + 1) * Map.TilesHigh - exit.BaseHeight;
				int exitXPos = room.TilePosX + exit.X * Map.TilesWide;
				// A right exit clears 5 columns, from the room's right boundary column inward, and
				// skips missing tiles. A left exit clears 6 columns, from one column outside the
				// left edge to 4 columns inside.
				if (exit.OnRight)
				{
					exitXPos += Map.TilesWide;
					for (int y = exitYPos; y > exitYPos - exit.PassageHeight; y--)
					{
						for (int x = exitXPos; x > exitXPos - 5; x--)
						{
							if (room.GetTile(x, y) != null)
							{
								room.GetTile(x, y).UnsetPrimarySolid();
							}
						}
					}
				}
				else
				{
					for (int y = exitYPos; y > exitYPos - exit.PassageHeight; y--)
					{
						for (int x = exitXPos - 1; x < exitXPos + 5; x++)
						{
							room.GetTile(x, y).UnsetPrimarySolid();
						}
					}
				}
			}
		}

		// --------------------------------------------
		// ENSURE: EDGE BARRIER -----------------------
		// --------------------------------------------

		private void CreateEdgeBarrier()
		{
			// Runs only when every exit is on the same side. On the opposite side it builds a
			// stepped wall column by column, walking inward from that edge.
			const int MAX_ATTEMPT = 10;
			int attempt = 0;

			if (room.Exits.Count(e => e.OnRight) == 0 || room.Exits.Count(e => !e.OnRight) == 0)
			{
				// The first 1 to 3 columns (WAIT) reach from 16 rows above the room down to the
				// bottom. After the last of them, the top drops by 12 + RandomR(5). Later columns
				// drop by random amounts, so the wall steps downward as it moves inward.
				int WAIT = 1 + room.RandomR(3);
				int curYPos = room.TilePosY - 16;
				int curXPos = room.Exits.First().OnRight ? room.TilePosX : room.TilePosXRight;

				while (curYPos < room.TilePosYBottom)
				{
					FillDown(new Vector2(curXPos, curYPos), true, Map.Room.Tile.CreationMethod.EdgeBarrier);

					if (WAIT > 0)
					{
						WAIT--;
						if (WAIT == 0)
							curYPos += 12 + room.RandomR(5);
					}
					else if (room.ChanceInR(4))
						curYPos += room.RandomR(12);
					else
					{
						if (!room.ChanceInR(3))
							curYPos += room.RandomR(8);
					}

					if (room.Exits.First().OnRight)
						curXPos++;
					else
						curXPos--;

					attempt++;

					// Stops after 10 columns, on reaching the other edge, or when the top passes
					// the room's bottom.
					if (curXPos == room.TilePosX - 1 || curXPos == room.TilePosXRight || attempt == MAX_ATTEMPT)
						break;
				}
			}
		}

		// --------------------------------------------
		// CREATE: STEPS FOR EXITS --------------------
		// --------------------------------------------

		private void ExitSteps()
		{
			// Rows are visited from y = 0. Rows that come after the first row with an exit are
			// treated as having an exit above them. Rows with an edge exit get ledges under each
			// exit, and rows without one get a ledge from a random edge. Where an exit lies above,
			// a central step is added with gaps on the sides that have exits, or on the side
			// opposite the random ledge.
			bool exitFound = false;
			bool exitAbove = false;
			for (int y = 0; y < room.Height; y++)
			{
				Room.Exit exitLeft = room.GetExit(0, y, false);
				Room.Exit exitRight = room.GetExit(room.Width - 1, y, true);

				if (exitFound)
					exitAbove = true;

				bool anyExit = false;

				if (exitLeft != null)
				{
					ExitStep(exitLeft, exitAbove);
					anyExit = true;
					exitFound = true;
				}
				if (exitRight != null)
				{
					ExitStep(exitRight, exitAbove);
					anyExit = true;
					exitFound = true;
				}
				if (!anyExit)
				{
					MissingExitStep(y);
					bool direction = MissingExitStep(y);

					if (exitAbove)
						CentralStep(y, !direction, direction);
				}
				else if (exitAbove)
					CentralStep(y, exitLeft != null, exitRight != null);
			}
		}
		/// <summary>
		/// Positions here are relative to the room and are offset by TilePos when filling. Row
		/// fills start one row below the exit floor, width columns in from the edge, and run toward
		/// and past that edge. Width shrinks each row by RandomR(2 + RandomR(4)) until it reaches 0
		/// or the room bottom is reached.
		/// </summary>
		private void ExitStep(Room.Exit exit, bool addAboveStep)
		{
			int exitPosY = (exit.Y + 1) * Map.TilesHigh - exit.BaseHeight + 1;
			int exitPosX = exit.X * Map.TilesWide;
			int width = 4 + room.RandomR(10);
			int stepUpWidth = width - 1;
			if (exit.OnRight) exitPosX += Map.TilesWide;

			for (int tileYPos = exitPosY; tileYPos < room.Height * Map.TilesHigh; tileYPos++)
			{
				if (exit.OnRight)
					FillRight(room.TilePos + new Vector2(exitPosX - width, tileYPos), Room.Tile.CreationMethod.ExitStep);
				else
					FillLeft(room.TilePos + new Vector2(exitPosX + width, tileYPos), Room.Tile.CreationMethod.ExitStep);

				width -= room.RandomR(2 + room.RandomR(4));
				if (width <= 0) break;
			}

			if (addAboveStep)
			{
				// The optional upper step covers at most 5 rows, starting one row above the
				// opening and going up.
				for (int tileYPos = exitPosY - exit.PassageHeight - 1; tileYPos > exitPosY - exit.PassageHeight - 6; tileYPos--)
				{
					if (exit.OnRight)
						FillRight(room.TilePos + new Vector2(exitPosX - stepUpWidth, tileYPos), Room.Tile.CreationMethod.ExitStep);
					else
						FillLeft(room.TilePos + new Vector2(exitPosX + stepUpWidth, tileYPos), Room.Tile.CreationMethod.ExitStep);

					stepUpWidth -= room.RandomR(2);
					if (stepUpWidth <= 0) break;
				}
			}
		}
		/// <summary>
		/// Starts 4 rows above the bottom of the coordinate row and covers 8 rows. After the first
		/// two rows, the start column moves toward the filled edge on coin flips, so the ledge
		/// tapers downward. Returns true when the ledge was filled toward the right edge.
		/// </summary>
		private bool MissingExitStep(int coordYInRoom)
		{
			int Ypos = (coordYInRoom + 1) * Map.TilesHigh - 4;
			bool fromRight = room.ChanceInR(2);
			int leftEdge = fromRight ? room.Width * Map.TilesWide - room.RandomR(10) : room.RandomR(10);

			for (int i = Ypos; i < Ypos + 8; i++)
			{
				if (fromRight)
				{
					FillRight(new Vector2(leftEdge, i), Room.Tile.CreationMethod.MissingExitStep);
					if (i > Ypos + 1)
						if (room.ChanceInR(2))
							leftEdge++;
				}
				else
				{
					FillLeft(new Vector2(leftEdge, i), Room.Tile.CreationMethod.MissingExitStep);
					if (i > Ypos + 1)
						if (room.ChanceInR(2))
							leftEdge--;
				}
			}

			return fromRight;
		}
		/// <summary>
		/// When both sides have gaps, a ChanceInR(3) roll closes one of them at random. The band
		/// starts RandomR(7) rows into the coordinate row and is 3 to 5 rows tall, plus 5 rows when
		/// only one gap remains.
		/// </summary>
		private void CentralStep(int coordYInRoom, bool gapOnLeft, bool gapOnRight)
		{
			if (gapOnLeft && gapOnRight && room.ChanceInR(3))
			{
				if (room.ChanceInR(2)) gapOnLeft = false;
				else gapOnRight = false;
			}

			if (gapOnLeft || gapOnRight)
			{
				int Ypos = coordYInRoom * Map.TilesHigh + room.RandomR(7);
				int widthL = 5 + room.RandomR(6);
				int widthR = 5 + room.RandomR(6);
				int height = 3 + room.RandomR(3);

				if (!gapOnLeft || !gapOnRight)
					height += 5;

				// Each row is filled between the open gap widths. For example, with only a left
				// gap and widthL 7, columns 7 through the room's right edge are filled. After the
				// first two rows, each open gap widens by RandomR(4), so the solid narrows as it
				// goes down.
				for (int Yoffset = Ypos; Yoffset < Ypos + height; Yoffset++)
				{
					int Xpos = gapOnLeft ? widthL : 0;
					while (Xpos < room.Width * Map.TilesWide - (gapOnRight ? widthR : 0))
					{
						Room.Tile tile = room.GetTile(room.TilePosX + Xpos, room.TilePosY + Yoffset);
						if (tile != null) tile.SetPrimarySolid(Room.Tile.CreationMethod.CentralStep);
						Xpos++;
					}

					if (Yoffset > Ypos + 1)
					{
						if (gapOnLeft)
							if (widthL > 0)
								widthL += room.RandomR(4);

						if (gapOnRight)
							if (widthR > 0)
								widthR += room.RandomR(4);
					}
				}
			}

		}


		// --------------------------------------------
		// CREATE: SLOPES -----------------------------
		// --------------------------------------------

		private void SlopeFromLowestExit(bool onRight, bool bridge, bool promptly)
		{
			// The exit scan starts at row index room.Height and goes down, so the exit with the
			// largest Y is used. The slope then starts one row below that exit's floor. Without an
			// exit, the start height is random, and an open-topped room gets no slope at all.
			int startHeight = 10 + room.RandomR(room.Height * Map.TilesHigh);
			bool hasExit = false;
			int exitY = 0;
			for (int i = room.Height; i >= 0; i--)
			{
				if (room.HasExit(onRight ? room.Width - 1 : 0, i, onRight))
				{
					Room.Exit exit = room.GetExit(onRight ? room.Width - 1 : 0, i, onRight);
					startHeight = Map.TilesHigh * (exit.Y + 1) - exit.BaseHeight + 1;
					exitY = i;
					hasExit = true;
					break;
				}
			}

			if (!room.HasCeiling && !hasExit) return;

			int floorAmount = SlopeFromLowestExit_RandomAmount(exitY);

			int prematureFloor = bridge ? room.TilePosYBottom + 8 : room.TilePosYBottom;

			Vector2 currentTile = room.TilePos + new Vector2(onRight ? room.Width * Map.TilesWide : 0, startHeight);
			// Walks inward one column at a time for the room width minus 3, filling each column
			// downward. After the first two columns it may drop, but only while it is above
			// prematureFloor, which lies 8 rows lower when a bridge is planned. With promptly set,
			// every such column drops by at least one tile.
			for (int x = 0; x < room.Width * Map.TilesWide - 3; x++)
			{
				currentTile.X += onRight ? -1 : 1;

				if (x > 1)
					if ((room.ChanceInR(floorAmount / 2)) || promptly)
						if (currentTile.Y < prematureFloor)
						{
							if (room.ChanceInR(2) && !promptly) currentTile.Y += 1;
							else if (promptly) currentTile.Y += Math.Max(1, (room.RandomR(floorAmount + 16)));
							else currentTile.Y += room.RandomR(floorAmount);
						}

				FillDown(currentTile, false, Room.Tile.CreationMethod.CornerSlopeDown);

				if (room.ChanceInR(5))
					floorAmount = SlopeFromLowestExit_RandomAmount(exitY);
			}
		}
		/// <summary>
		/// On a ChanceInR(4) roll, returns 2 + (3 - RandomR(2)). Otherwise returns RandomR(20).
		/// </summary>
		private int SlopeFromLowestExit_RandomAmount(int doorY)
		{
			if (room.ChanceInR(4))
				return 2 + (3 - room.RandomR(2));
			else
				return room.RandomR(20);
		}
		/// <summary>
		/// The exit scan covers rows 0 to 4 from the top down, so the exit with the smallest Y is
		/// used, and the slope starts at the top of its opening. The method returns early unless
		/// this room or the room behind that exit has a ceiling. Each column is filled upward while
		/// the start point rises, and the walk stops once it has climbed above the ceiling line of
		/// a roofed room.
		/// </summary>
		private void SlopeFromHighestExit(bool onRight, bool promptly)
		{
			int startHeight = 2 + room.RandomR(room.Height * Map.TilesHigh - 6);
			bool hasExit = false;
			bool linkToCeiling = false;
			int exitY = 0;
			for (int i = 0; i < 5; i++)
			{
				if (room.HasExit(onRight ? room.Width - 1 : 0, i, onRight))
				{
					Room.Exit exit = room.GetExit(onRight ? room.Width - 1 : 0, i, onRight);
					startHeight = Map.TilesHigh * (exit.Y + 1) - exit.BaseHeight - exit.PassageHeight;
					exitY = i;
					hasExit = true;

					linkToCeiling = exit.ToRoom.HasCeiling;

					break;
				}
			}

			if (!linkToCeiling && !room.HasCeiling) return;

			int floorAmount = SlopeFromHighestExit_RandomAmount(exitY);

			Vector2 currentTile = room.TilePos + new Vector2(onRight ? room.Width * Map.TilesWide : 0, startHeight);
			for (int x = 0; x < room.Width * Map.TilesWide; x++)
			{
				currentTile.X += onRight ? -1 : 1;

				if (x > 1)
				{
					if (room.HasCeiling && currentTile.Y < room.TilePosY + room.CeilingHeight) break;

					if (!room.HasCeiling || currentTile.Y > room.TilePosY + room.CeilingHeight)
					{
						if (promptly)
							currentTile.Y -= Math.Max(1, (room.RandomR(floorAmount + 2)));
						else currentTile.Y -= room.RandomR(floorAmount);
					}
				}

				FillUp(currentTile, Map.Room.Tile.CreationMethod.CornerSlopeUp);

				if (room.ChanceInR(4))
					floorAmount = SlopeFromHighestExit_RandomAmount(exitY);
			}
		}
		/// <summary>
		/// The rise is 2 + RandomR(6), plus up to 19 more in an open-topped room, plus
		/// RandomR(3)*doorY. For example, with doorY 2 and a roll of 1, 2 is added, so exits lower
		/// in the room climb in bigger steps.
		/// </summary>
		private int SlopeFromHighestExit_RandomAmount(int doorY)
		{
			int retval = 2 + room.RandomR(6);
			if (!room.HasCeiling) retval += room.RandomR(20);
			retval += room.RandomR(3) * doorY;
			return retval;
		}


		// --------------------------------------------
		// CREATE: HILLS ------------------------------
		// --------------------------------------------

		private void Hill(bool ceiling, bool large, bool canBeNearDoor)
		{
			int slope = 2;
			if (large)
				slope += room.RandomR(6);

			int subSlope = room.ChanceInR(3) ? 2 + room.RandomR(4) : 1;

			int width = (large ? 12 : 8) + room.RandomR(8);
			if (room.Width > 1) width += room.RandomR(20);
			int left;

			// Hills that may sit near doors can start from column 1. Otherwise they keep a margin
			// of about 5 columns at each edge.
			if (canBeNearDoor)
				left = 1 + room.RandomR(room.Width * Map.TilesWide - 2 - width);
			else
				left = 5 + room.RandomR(room.Width * Map.TilesWide - 10 - width);

			int Yoffset = 0;
			for (int i = 0; i < width; i++)
			{
				int Xpos = room.TilePosX + left + i;

				// Y movement
				if (i < width * 0.25f)
				{
					if (room.ChanceInR(subSlope))
						Yoffset -= room.RandomR(slope);
				}
				else if (i > width * 0.75f && Yoffset < 0)
				{
					if (room.ChanceInR(subSlope))
						Yoffset += room.RandomR(slope);
				}
				else if (i < width * 0.45f)
				{
					Yoffset -= room.RandomR((int)Math.Ceiling(slope / 2f));
				}
				else if (i > width * 0.55f)
				{
					Yoffset += room.RandomR((int)Math.Ceiling(slope / 2f));
				}

				if (ceiling)
				{
					Vector2 tilePos = new Vector2(Xpos, room.TilePosY + room.CeilingHeight - Yoffset);
					tilePos = RiseOutOfWay(tilePos);
					FillUp(tilePos, Map.Room.Tile.CreationMethod.HillCeiling);
				}
				else
				{
					// The floor hill's top is never placed above TilePosY + 2.
					Vector2 tilePos = new Vector2(Xpos, Math.Max(room.TilePosY + 2, room.TilePosYBottom - room.FloorHeight + Yoffset));
					FillDown(tilePos, false, Map.Room.Tile.CreationMethod.Hill);
				}
			}
		}

		// --------------------------------------------
		// CREATE: OBSTACLE COURSE --------------------
		// --------------------------------------------

		private void Bridge()
		{
			// The bridge is placed at Vector2.Zero as scenery and kept in the field so that Carve
			// can add its supports later.
			bridge = new Bridge(Vector2.Zero, room);
            room.AddScenery(bridge);
			
		}

		// --------------------------------------------
		// CREATE: STEPPED SLOPES ---------------------
		// --------------------------------------------

		private void StepUpSlopes()
		{
			// Exits on the bottom coordinate row get no ledge. The ledge starts one row below the
			// exit floor, at the right boundary or at column 1. Its height is TilesHigh, or twice
			// that when the exit is at least two rows above the bottom.
			foreach (Room.Exit exit in room.Exits)
			{
				if (exit.Y == room.Height - 1)
					continue;

				Vector2 top = new Vector2(exit.OnRight ? room.Width * Map.TilesWide : 1, (exit.Y) * Map.TilesHigh + Map.TilesHigh - exit.BaseHeight + 1);
				int dist = Map.TilesHigh;
				int mod = 1;
				if (exit.Y < room.Height - 2) mod = 2;
				dist *= mod;

				//dont go too high, basically

				for (int sub = 1; sub < room.Height; sub++)
				{
					// If another exit on the same side lies lower, the height is cut to reach only
					// the top of that exit's opening. For example, with BaseHeight 2 and the lower
					// exit one row down with BaseHeight 3 and PassageHeight 5, dist is TilesHigh -
					// 6.
					if (room.HasExit(exit.X, exit.Y + sub, exit.OnRight))
					{
						Room.Exit antiExit = room.GetExit(exit.X, exit.Y + sub, exit.OnRight);
						dist = exit.BaseHeight + (Map.TilesHigh * sub - antiExit.BaseHeight - antiExit.PassageHeight);
						break;
					}
				}



				int widthOffset = 0;
				// The ledge widens by one tile on most rows, with an occasional larger jump, until
				// the row passes a threshold of 50% to 79% of dist that is rerolled every row.
				// More than two rows past the threshold it narrows by up to 5 per row. The width
				// stays clamped between 0 and baseWidth.
				int baseWidth = 4 + room.RandomR((Map.TilesWide * room.Width) / 2 - 4);
				int minTotalWidth = baseWidth/4;
				for (int step = 0; step < dist; step++)
				{
					float threshold = dist * (0.5f + room.RandomR(30) / 100f);
					if ((step < threshold - 1) && (widthOffset < baseWidth))
					{
						if (!room.ChanceInR(3))
						{
							widthOffset += 1;

							if (room.ChanceInR(3))
								widthOffset += room.RandomR(minTotalWidth);
						}
					}
					else if (step > threshold + 2)
					{
						widthOffset -= room.RandomR(6);
					}

					if (widthOffset < 0) widthOffset = 0;
					if (widthOffset > baseWidth) widthOffset = baseWidth;

					if (exit.OnRight)
						FillRight(room.TilePos + top + new Vector2(-widthOffset, step), Map.Room.Tile.CreationMethod.StepUpSlopes);
					else
						FillLeft(room.TilePos + top + new Vector2(widthOffset, step), Map.Room.Tile.CreationMethod.StepUpSlopes);
				}
			}
		}



		// --------------------------------------------
		// COMMON: FILLING ============================
		// --------------------------------------------
		// ------------ HELP --------------------------

		private Vector2 RiseOutOfWay(Vector2 pos)
		{
			// The given tile and the two below it are checked, and each one that is solid or
			// missing moves the result up by one, so the result ends 0 to 3 rows higher.
			const int SCAN_DEPTH = 3;
			Vector2 retval = pos;
			for (int y = 0; y < SCAN_DEPTH; y++)
			{
				if (room.IsTileSolidOrNull(new Coord(pos.X, pos.Y + y)))
					retval.Y -= 1;
			}
			return retval;
		}
		/// <summary>
		/// Marks tiles solid from the start tile downward until downTile is null; nothing is done
		/// if the start tile does not exist.
		/// </summary>
		void FillDown(Vector2 tilePos, bool canBeOffTheTop, Map.Room.Tile.CreationMethod creationMethod)
		{
			Map.Room.Tile tile = room.GetTile(tilePos);

			while (tile != null)
			{
				tile.SetPrimarySolid(creationMethod);
				tile = tile.downTile;
			}
		}
		/// <summary>
		/// A start below the room's bottom row is first clamped to that row, so the fill always
		/// begins inside the room's vertical range.
		/// </summary>
		void FillUp(Vector2 tilePos, Room.Tile.CreationMethod creationMethod)
		{
			if (tilePos.Y > room.TilePosYBottom)
				tilePos.Y = room.TilePosYBottom;

			Map.Room.Tile tile = room.GetTile(tilePos);

			while (tile != null)
			{
				tile.SetPrimarySolid(creationMethod);
				tile = tile.upTile;
			}
		}
		/// <summary>
		/// The start is clamped to at most one row below the bottom, and tiles are cleared upward
		/// until upTile is null.
		/// </summary>
		void ClearUp(Vector2 tilePos)
		{
			if (tilePos.Y > room.TilePosYBottom + 1)
				tilePos.Y = room.TilePosYBottom + 1;

			Map.Room.Tile tile = room.GetTile(tilePos);

			while (tile != null)
			{
				tile.UnsetPrimarySolid();
				tile = tile.upTile;
			}
		}
		/// <summary>
		/// Any start below 16 rows above the room's top is moved up to that row, so the clearing
		/// runs from there downward through the whole column.
		/// </summary>
		void ClearDown(Vector2 tilePos)
		{
			if (tilePos.Y > room.TilePosY - 16)
				tilePos.Y = room.TilePosY - 16;

			Map.Room.Tile tile = room.GetTile(tilePos);

			while (tile != null)
			{
				tile.UnsetPrimarySolid();
				tile = tile.downTile;
			}
		}
		void FillLeft(Vector2 tilePos, Map.Room.Tile.CreationMethod creationMethod)
		{
			Map.Room.Tile tile = room.GetTile(tilePos);

			while (tile != null)
			{
				tile.SetPrimarySolid(creationMethod);
				tile = tile.leftTile;
			}
		}
		void FillRight(Vector2 tilePos, Map.Room.Tile.CreationMethod creationMethod)
		{
			Map.Room.Tile tile = room.GetTile(tilePos);

			while (tile != null)
			{
				tile.SetPrimarySolid(creationMethod);
				tile = tile.rightTile;
			}
		}


		// --------------------------------------------
		// COMMON: SOLIDIFY INACCESSIBLE ---------------
		// --------------------------------------------

		private void SolidifyInnaccessible()
		{
			// Open tiles that are not flagged AccessibleSpaceClear become solid, tagged
			// SolidifyInaccessible.
			foreach (var tile in room.Tiles.Values)
			{
				if (!tile.PrimarySolid && !tile.AccessibleSpaceClear)
					tile.SetPrimarySolid(Map.Room.Tile.CreationMethod.SolidifyInaccessible);
			}
		}

		/// <summary>
		/// Builds a block that hangs down from tilePos, height rows tall, spanning columns
		/// -minHalfWidth to +maxHalfWidth around it. After the second row, each side shrinks by one
		/// on a ChanceInR(height / 2) roll, and once both half widths reach negative totals the row
		/// loop stops filling. Tiles whose X is within 3 of 0 or of Width*TilesWide are left
		/// untouched.
		/// </summary>
		public void Floater(Vector2 tilePos, bool notTooBig)
		{
			int minHalfWidth, maxHalfWidth, height;
			if (notTooBig)
			{
				minHalfWidth = 1 + room.RandomR(3);
				maxHalfWidth = 1 + room.RandomR(3);
				height = 3 + room.RandomR(3);
			}
			else
			{
				minHalfWidth = 3 + room.RandomR(5);
				maxHalfWidth = 3 + room.RandomR(5);
				height = 4 + room.RandomR(7);
			}

			for (int i = 0; i < height; i++)
			{
				for (int k = -minHalfWidth; k <= maxHalfWidth; k++)
				{
					Map.Room.Tile tile = room.GetTile(tilePos + new Vector2(k, i));
					if (tile != null)
						if (tile.X > 3 && tile.X < room.Width * Map.TilesWide - 3)
							tile.SetPrimarySolid(Map.Room.Tile.CreationMethod.StepFloater);
				}

				if (i > 1)
				{
					if (room.ChanceInR(height / 2))
						minHalfWidth -= 1;
				}
				if (i > 1)
				{
					if (room.ChanceInR(height / 2))
						maxHalfWidth -= 1;
				}
			}
		}
		private void Floater()
		{
			// Counts the floater tiles that were already solid; fewer than 3 triggers the
			// background trail below.
			int alreadySolid = 0;

			int rows = 4 + room.RandomR(5);
			// rows is both the row count (4 to 8) and the base for width, which is at least 5.
			int width = room.RandomR(rows) + (rows / 3);
			if (width < 5)
				width = 5;

			Vector2 startPos;
			// Open-topped rooms start floaters at least 3 rows down and 3 columns in from each
			// edge. Roofed rooms draw the start row from three quarters of the room height.
			int addY = room.HasCeiling ? 0 : 3;
			if (room.HasCeiling)
				startPos = new Vector2(room.RandomR(room.Width * Map.TilesWide), addY + room.RandomR(Map.TilesHigh * room.Height) * 0.75f);
			else
				startPos = new Vector2(3 + room.RandomR(room.Width * Map.TilesWide - 6), addY + room.RandomR(Map.TilesHigh * room.Height));

			startPos += room.TilePos;

			// The fill is limited to size columns centred here. For example, with start X 10 and
			// width 7, centerX is 13, and size 3 fills columns 12 to 14.
			int centerX = (int)startPos.X + width / 2;

			int size = width - room.RandomR(width);
			if (size < 3) size = 3;

			int slope = 0;
			bool widthShrinking = false;

			// The size grows by RandomR(3) per row until it reaches width. After that, each row
			// either shrinks it or shifts the shape sideways through slope, and the floater ends
			// early once the size drops to 2 or less. Only tiles more than one column inside the
			// room edges are set.
			for (int i = 0; i < rows; i++)
			{
				for (int k = (int)startPos.X; k < (int)startPos.X + width; k++)
				{
					if (k >= centerX - size / 2 && k <= centerX + size / 2)
					{
						Room.Tile tile = room.GetTile(new Vector2(k + slope, (int)startPos.Y + i));
						if (tile != null)
							if (tile.TilePos.X < room.TilePosXRight - 1 && tile.TilePos.X > room.TilePosX + 1)
							{
								if (tile.PrimarySolid)
									alreadySolid++;

								tile.SetPrimarySolid(Map.Room.Tile.CreationMethod.Floater);
							}
					}
				}

				if (!widthShrinking)
				{
					size += room.RandomR(3);
					if (size >= width)
					{
						size = width;
						widthShrinking = true;
					}
				}
				else
				{
					if (room.ChanceInR(2))
						size -= room.RandomR(3);
					else if (room.ChanceInR(2))
						slope += (-1 + room.RandomR(3));

					if (size <= 2)
						return;
				}
			}

			// The trail of background tiles is roughly two thirds of width plus a random extra
			// column on each side, with a centre that wanders by up to 2 columns per row. It stays
			// more than 2 columns from the edges.
			if (alreadySolid < 3)
			{
				int curCenter = centerX;
				bool up = true;

				// With up true, cur increases toward TilePosYBottom. A floater in the upper third
				// of a roofed room instead runs the trail the other way, toward TilePosY.
				if (room.HasCeiling && startPos.Y < room.TilePosY + room.Height * Map.TilesHigh / 3)
					up = false;

				int cur = (int)startPos.Y + 1;

				while (up ? cur < room.TilePosYBottom : cur > room.TilePosY)
				{
					int offsetL = room.RandomR(2);
					int offsetR = room.RandomR(2);

					for (int k = -width / 3 - offsetL; k < width / 3 + offsetR; k++)
					{
						if (curCenter + k > room.TilePosX + 2 && curCenter + k < room.TilePosXRight - 2)
						{
							Map.Room.Tile tile = room.GetTile(curCenter + k, cur);
							if (tile != null) tile.PrimaryBackground = true;
						}
					}

					if (room.ChanceInR(3) && curCenter > room.TilePosX + 3)
						curCenter -= room.RandomR(3);

					if (room.ChanceInR(3) && curCenter < (room.TilePosXRight - 2))
						curCenter += room.RandomR(3);

					cur += up ? 1 : -1;
				}
			}
		}
	}
}

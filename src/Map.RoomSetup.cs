/*
 * Sets up a map room and runs its per-visit logic. Init computes the room's tile and pixel bounds
 * from its grid coordinate and size, then calls CreateBackdrops, which builds the parallax
 * backdrop sprites and the room's Physics. SetPositionTypeTiles sorts interior tiles into
 * placement categories and shuffles each list with the room's randomR. EnterRoom and LeaveRoom
 * share countFrames to tell scenery how long the player was away, and EnterRoom also resets
 * lighting, companions and music. RenderMapIfNecessary draws the room's mini-map cells into two
 * render targets once the room is carved. The remaining helpers answer position queries and spawn
 * pick-ups.
 */
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using SelveNor;
using System.Collections.Generic;
using System.Linq;

namespace Eagle_Island {
	public static partial class Map {

		public partial class Room {

			/// <summary>
			/// First throws if no loaded theme has the Kickstarter name.
			/// </summary>
			public void MakeFinalRoom() {
				OverrideTheme(themes.First(t => t.Name == Map.Theme.ThemeName.Kickstarter));
				SetEvent(Events.FinalRoom);
			}

			/// <summary>
			/// The frame count stored here is compared in EnterRoom: an absence longer than 1000
			/// frames passes true to each scenery's EnterRoom.
			/// </summary>
			public void LeaveRoom() {
				countFrames = GameState.CountFrames;
				foreach (Scenery scenery in scenery) {
					scenery.LeaveRoom();
				}
			}
	
			/// <summary>
			/// Every TilePositionType gets a list, even an empty one, so lookups by any category
			/// never miss. A tile may land in several categories at once, e.g. a platform that is
			/// both Wide and Pinnacle-free Long.
			/// </summary>
			private void SetPositionTypeTiles() {
				positionTiles = new Dictionary<TilePositionType, List<Tile>>();
				foreach (TilePositionType pos in Enum.GetValues(typeof(TilePositionType))) {
					positionTiles[pos] = new List<Tile>();
				}
				foreach (Tile t in tiles.Values) {
					// Only tiles strictly inside the room are classified: the first column, the
					// last two columns, the top row and the bottom row are skipped.
					if (t.TilePos.X > TilePosX && t.TilePos.X < TilePosXRight - 1 && t.TilePos.Y > tilePosY && t.TilePos.Y < TilePosYBottom) {
						if (t.Solid) {
							if (t.Platform) {
								if (t.Water) {
									// A water platform counts as shallows only at the surface,
									// where the tile above is not water.
									if (!t.upTile.Water) {
										positionTiles[TilePositionType.PlatformShallows].Add(t);
									}
								} else {
									positionTiles[TilePositionType.Platform].Add(t);
									if (t.leftTile.Platform && t.rightTile.Platform) {
										positionTiles[TilePositionType.PlatformWide].Add(t);
									}
									// PlatformLong needs seven platform tiles in a row centred on
									// this one.
									if (IsLongPlatform(t)) {
										positionTiles[TilePositionType.PlatformLong].Add(t);
									}
									if (t.leftTile.SpaceOrSlope && t.rightTile.SpaceOrSlope) {
										positionTiles[TilePositionType.PlatformPinnacle].Add(t);
									}
									// The XOR is true when exactly one of the two tiles diagonally
									// below is open. Example: downleft solid and downright empty
									// gives false ^ true, so the tile is an edge; both open or
									// both solid gives false.
									if (!t.downleftTile.Solid ^ !t.downrightTile.Solid) {
										positionTiles[TilePositionType.PlatformEdge].Add(t);
									}
								}
							}
							// A reachable ceiling takes precedence, so a tile is never both
							// CeilingTunnel and CeilingHigh.
							if (t.ReachableCeiling) {
								positionTiles[TilePositionType.CeilingTunnel].Add(t);
							} else if (t.Ceiling) {
								positionTiles[TilePositionType.CeilingHigh].Add(t);
							}
							// For a left wall at least two tiles tall, the loop walks right to
							// measure the gap to the facing wall, counting from 1 at the first
							// tile to the right.
							if (t.LeftWall && t.upTile.LeftWall && !t.Water) {
								Tile rightTile = t.rightTile;
								int dist = 1;
								while (rightTile != null) {
									// The facing wall must be a non-slope solid tile whose tile
									// two above is also non-slope solid, inside the horizontal
									// range of the room that owns that tile, so the scan can run
									// into a neighbouring room.
									if (rightTile.SolidButNotSlope && rightTile.up2Tile.SolidButNotSlope && rightTile.TilePos.X > rightTile.Room.tilePosX && rightTile.TilePos.X < rightTile.Room.TilePosXRight) {
										// Gap classes: 1 to 5 tiles is narrow, 6 to 14 medium, 15
										// or more wide. Example: a qualifying wall 8 tiles to the
										// right gives dist 8, so LeftMedium.
										if (dist < 6) {
											positionTiles[TilePositionType.LeftNarrow].Add(t);
										} else if (dist < 15) {
											positionTiles[TilePositionType.LeftMedium].Add(t);
										} else {
											positionTiles[TilePositionType.LeftWide].Add(t);
										}
										break;
									} else if (rightTile.Solid || rightTile.rightTile == null) {
										break;
									}
									rightTile = rightTile.rightTile;
									dist++;
								}
							}
						} else {
							// Open tiles are split into water and air, and both need the clearance
							// test in TileSurroundedBySpace.
							if (t.Water) {
								if (TileSurroundedBySpace(t)) {
									positionTiles[TilePositionType.BigOpenWater].Add(t);
								}
							} else if (TileSurroundedBySpace(t)) {
								positionTiles[TilePositionType.BigOpenSpace].Add(t);
							}
						}
					}
				}
				// Shuffling with randomR fixes list order to the room's random stream instead of
				// the order in which the tile dictionary is enumerated.
				foreach (TilePositionType pos in Enum.GetValues(typeof(TilePositionType))) {
					CMath.ThreadLocalShuffle(positionTiles[pos], randomR);
				}
			}

			/// <summary>
			/// True only when the 7x7 window centred on t lies strictly inside the room, holds no
			/// solid tile within 5 tiles of t and solid ground lies below. The farthest window
			/// corner is about 4.24 tiles away, so every cell in the window passes the distance
			/// test.
			/// </summary>
			private bool TileSurroundedBySpace(Tile t) {
				int x = (int)t.TilePos.X - 3, y = (int)t.TilePos.Y - 3;
				if (x > TilePosX && x + 7 < TilePosXRight && y > TilePosY && y + 7 < TilePosYBottom) {
					for (int i = x; i < x + 7; i++) {
						for (int j = y; j < y + 7; j++) {
							if (Vector2.Distance(new Vector2(i, j), t.TilePos) < 5 && GetTile(i, j).Solid) {
								return false;
							}
						}
					}
					// Solid ground must appear in t's own column within 10 tiles downward,
					// stopping at the room's bottom row. Example: t at row 10 checks rows 10 to
					// 19.
					for (int j = (int)t.TilePos.Y; j < TilePosYBottom && j < t.TilePos.Y + 10; j++) {
						if (GetTile(t.TilePos.X, j).Solid) {
							return true;
						}
					}
				}
				return false;
			}

			/// <summary>
			/// The null checks cover the outer tiles of the chain; the platform test then needs all
			/// seven tiles from left2Tile.leftTile to right2Tile.rightTile to be platforms.
			/// </summary>
			private bool IsLongPlatform(Tile t) {
				return t.left2Tile != null && t.left2Tile.leftTile != null && t.right2Tile != null && t.right2Tile.rightTile != null &&
				(t.left2Tile.leftTile.Platform && t.left2Tile.Platform && t.leftTile.Platform && t.Platform && t.rightTile.Platform && t.right2Tile.Platform && t.right2Tile.rightTile.Platform);
			}

			/// <summary>
			/// Climbs out of solid tiles 16 pixels at a time, then drops until it lands in a
			/// non-slope solid tile, then moves up one pixel at a time until the point is no longer
			/// solid. The result is the first open pixel just above the ground surface under or
			/// over pos.
			/// </summary>
			public Vector2 GetSurfacePos(Vector2 pos) {
				Tile tile = GetTileFromPos(pos);
				while (tile.Solid) {
					tile = tile.upTile;
					pos.Y -= 16;
				}
				while (!tile.Solid || (tile.Solid && tile.Slope != Tile.SlopeType.None)) {
					tile = tile.downTile;
					pos.Y += 16;
				}
				while (IsPosSolid(pos)) {
					pos.Y--;
				}
				return pos;
			}

			/// <summary>
			/// Scans open tiles for the nearest centre to pos within the room's bounds, allowing up
			/// to 16 tiles above the top. The first match closer than 16 ends the scan, so the
			/// result is any near-enough tile, not always the nearest.
			/// </summary>
			public Tile ClosestClearTile(Vector2 pos) {
				Tile closestTile = null;
				float closestDist = 100000.0f;
				foreach (Tile tile in tiles.Values) {
					if (!tile.Solid) {
						float dist = Vector2.Distance(tile.CentrePos, pos);
						if (dist < closestDist && tile.TilePos.X > tilePosX && tile.TilePos.X < TilePosXRight && tile.TilePos.Y > tilePosY - 16 && tile.TilePos.Y < TilePosYBottom) {
							closestTile = tile;
							closestDist = dist;
							if (closestDist < 16) {
								break;
							}
						}
					}
				}
				// With no in-bounds open tile, the first open tile anywhere in the dictionary is
				// used; First throws if the room has none.
				if (closestTile == null) {
					closestTile = tiles.Values.Where(t => !t.Solid).First();
				}
				return closestTile;
			}

			/// <summary>
			/// Discover and ConfigureLimits run before exits open and scenery wakes, so both see
			/// the room as entered.
			/// </summary>
			public void EnterRoom() {
				Discover();
				ConfigureLimits();
				foreach (Exit exit in exits) {
					exit.InstantOpen();
				}
				foreach (Scenery scenery in scenery) {
					scenery.EnterRoom(GameState.CountFrames - countFrames > 1000);
				}
				// Surface water tiles are water tiles with open air above and water to the left;
				// GetWaterVolume sums their splash motion.
				surfaceWaterTiles = tiles.Values.Where(t => t.Water && t.upTile != null && !t.upTile.Water && t.leftTile != null && t.leftTile.Water).ToList();
				
				// Lighting blend: 1 with no ceiling, 0.5 when any exit leads to a room without a
				// ceiling, else 0. The start room always ends at 0.25, overriding both.
				lerpOutsideForLighting = 0;
				if (!HasCeiling) {
					lerpOutsideForLighting = 1;
				} else {
					foreach (Exit exit in exits) {
						if (!exit.ToRoom.HasCeiling) {
							lerpOutsideForLighting = 0.5f;
							break;
						}
					}
				}
				if (startRoom) {
					lerpOutsideForLighting = 0.25f;
				}

				// Each companion is placed 32 pixels behind Quinn and above him (Chickie 32,
				// Chickie2 16), told to head the way Quinn faces and to track a point 32 pixels
				// ahead of and above him.
				GameState.Chickie.Pos = GameState.Quinn.Pos + new Vector2(GameState.Quinn.FacingRight ? -32 : 32, -32);
				GameState.Chickie.SetVelocity(new Vector2(GameState.Quinn.FacingRight ? 1 : -1, 0));
				GameState.Chickie.SetTrackingOffset(new Vector2(GameState.Quinn.FacingRight ? 32 : -32, -32));
				GameState.Chickie.PathfindIdealPos(GameState.Quinn.Pos + new Vector2(GameState.Quinn.FacingRight ? 32 : -32, -32));
				// The heading is then reset by side: left of currentRoom's X position means move
				// right, otherwise left.
				if (GameState.Chickie.Pos.X < currentRoom.Pos.X) {
					GameState.Chickie.SetVelocity(new Vector2(1, 0));
				} else {
					GameState.Chickie.SetVelocity(new Vector2(-1, 0));
				}
				GameState.Chickie.FindTrackingPos();
				if (GameState.Chickie2 != null) {
					GameState.Chickie2.Pos = GameState.Quinn.Pos + new Vector2(GameState.Quinn.FacingRight ? -32 : 32, -16);
					GameState.Chickie2.SetVelocity(new Vector2(GameState.Quinn.FacingRight ? 1 : -1, 0));
					GameState.Chickie2.SetTrackingOffset(new Vector2(GameState.Quinn.FacingRight ? 32 : -32, -32));
					GameState.Chickie2.PathfindIdealPos(GameState.Quinn.Pos + new Vector2(GameState.Quinn.FacingRight ? 32 : -32, -32));
					if (GameState.Chickie2.Pos.X < currentRoom.Pos.X) {
						GameState.Chickie2.SetVelocity(new Vector2(1, 0));
					} else {
						GameState.Chickie2.SetVelocity(new Vector2(-1, 0));
					}
					GameState.Chickie2.FindTrackingPos();
				}

				// Boss rooms stop music and reset bossDefeated before activating the boss. A
				// Kickstarter section plays the big chest sound only once, guarded by
				// speedRunComplete. Other rooms start the theme's song, named by the lowercased
				// theme name, only when nothing plays and this is not the start room.
				if (roomEvent == Events.Boss) {
					Audio.StopSong();
					bossDefeated = false;				
					if (boss != null) {
						boss.Activate();
					}
				} else if (section.Theme.Name == Theme.ThemeName.Kickstarter) {
					if (!speedRunComplete) {
						Audio.Play("chest_big");
						speedRunComplete = true;
					}
				} else if (!startRoom && !Audio.MusicPlaying) {
					Audio.PlaySong(section.Theme.Name.ToString().ToLower());
				}
			}

			/// <summary>
			/// width and height count grid cells, each TilesWide by TilesHigh tiles. Example: x = 2
			/// gives tilePosX = 2 * TilesWide and posX = tilePosX * Tile.Size; width 1 makes
			/// posXRight exactly one cell further right.
			/// </summary>
			private void Init(int x, int y, int width, int height, Section section) {
				this.section = section;
				worldObjects = new List<WorldObject>();
				worldObjectsToAdd = new Dictionary<WorldObject, bool>();
				particles = new List<Particle>();
				surfaceWaterTiles = new List<Tile>();
				backdropSprites = new HashSet<BackdropSprite>();
				neighbouringRooms = new HashSet<Room>();

				coordX = x;
				coordY = y;

				// Interior sections force a ceiling before CreateBackdrops runs, since the SeaSide
				// branch reads HasCeiling.
				if (section.Style == Section.Styles.Interior) {
					ForceHasCeiling();
				}

				tilePosX = x * TilesWide;
				tilePosY = y * TilesHigh;
				posX = tilePosX * Tile.Size;
				posY = tilePosY * Tile.Size;
				this.width = width;
				this.height = height;
				exits = new List<Exit>();
				chests = new List<Chest>();
				scenery = new List<Scenery>();
				pickUps = new List<PickUp>();
				ceilingHeight = (2 + RandomR(2));
				posYBottom = posY + height * TilesHigh * Tile.Size;
				posXRight = posX + width * TilesWide * Tile.Size;
				// CreateBackdrops runs last because it reads width, section and the random stream
				// after ceilingHeight has drawn from it.
				CreateBackdrops();
			}

			/// <summary>
			/// The theme override wins over the section theme. Without a matching case, bX and bY
			/// stay 0 on the backdrops sheet, and flipping stays allowed.
			/// </summary>
			private void CreateBackdrops() {
				Texture2D backdropSheet;
				int bX = 0;
				int bY = 0;
				bool allowFlip = true;
				bool centreBackdrop = false;
				backdrop = null;
				backdrop2 = null;
				backdrop3 = null;
				backdrop4 = null;

				// SkyCanyon and Kickstarter use one centred layer and no flipping; Canyon shifts
				// 1008 pixels across the same sheet; SeaSide uses the backdrops2 sheet at its
				// origin.
				switch (themeOverride == null ? section.Theme.Name : themeOverride.Name) {
					case Theme.ThemeName.SkyCanyon:
						backdropSheet = Graphics.Textures["backdrops"];
						bX = 0;
						bY = 1104;
						centreBackdrop = true;
						allowFlip = false;
						break;
					case Theme.ThemeName.Kickstarter:
						backdropSheet = Graphics.Textures["backdrops"];
						bX = 0;
						bY = 1344;
						centreBackdrop = true;
						allowFlip = false;
						break;
					case Theme.ThemeName.Canyon:
						backdropSheet = Graphics.Textures["backdrops"];
						bX = 1008;
						break;
					case Theme.ThemeName.SeaSide:
						backdropSheet = Graphics.Textures["backdrops2"];
						if (!HasCeiling) {
							for (int i = 0; i < 432; i += 64) {
								Sprite s = new Sprite(new Rectangle(0, 1120, 64, 2), true, Graphics.Layer.Backdrop, Graphics.Textures["backdrops2"]);
								s.SetOriginTopLeft();
								s.AddAnimation("normal", new Rectangle(0, 1120, 64, 2), 2, 0.05f);
								s.SetAnimation("normal");
							}
							for (int i = 0; i < 432; i += 32) {
								Sprite s = new Sprite(new Rectangle(0, 1123, 32, 2), true, Graphics.Layer.Backdrop, Graphics.Textures["backdrops2"]);
								s.SetOriginTopLeft();
								s.AddAnimation("normal", new Rectangle(0, 1123, 32, 2), 6, 0.1f);
								s.SetAnimation("normal");
							}
							for (int i = 0; i < 432; i += 16) {
								Sprite s = new Sprite(new Rectangle(0, 1126, 16, 2), true, Graphics.Layer.Backdrop, Graphics.Textures["backdrops2"]);
								s.SetOriginTopLeft();
								s.AddAnimation("normal", new Rectangle(0, 1126, 16, 2), 16, 0.07f);
								s.SetAnimation("normal");
							}
							for (int i = 0; i < 432; i += 32) {
								Sprite s = new Sprite(new Rectangle(0, 1129, 32, 3), true, Graphics.Layer.Backdrop, Graphics.Textures["backdrops2"]);
								s.SetOriginTopLeft();
								s.AddAnimation("normal", new Rectangle(0, 1129, 32, 3), 32, 0.1f);
								s.SetAnimation("normal");
							}
							for (int i = 0; i < 432; i += 32) {
								Sprite s = new Sprite(new Rectangle(0, 1133, 32, 4), true, Graphics.Layer.Backdrop, Graphics.Textures["backdrops2"]);
								s.SetOriginTopLeft();
								s.AddAnimation("normal", new Rectangle(0, 1133, 32, 4), 32, 0.15f);
								s.SetAnimation("normal");
							}
							for (int i = 0; i < 432; i += 32) {
								Sprite s = new Sprite(new Rectangle(0, 1133, 32, 4), true, Graphics.Layer.Backdrop, Graphics.Textures["backdrops2"]);
								s.SetOriginTopLeft();
								s.AddAnimation("normal", new Rectangle(0, 1133, 32, 4), 32, 0.22f);
								s.SetAnimation("normal");
							}
							for (int i = 0; i < 432; i += 32) {
								Sprite s = new Sprite(new Rectangle(0, 1133, 32, 4), true, Graphics.Layer.Backdrop, Graphics.Textures["backdrops2"]);
								s.SetOriginTopLeft();
								s.AddAnimation("normal", new Rectangle(0, 1133, 32, 4), 32, 0.32f);
								s.SetAnimation("normal");
							}
						}
						break;
					default:
						backdropSheet = Graphics.Textures["backdrops"];
						break;
				}

				// Physics is built here, so every room that runs Init gets a new Physics bound to
				// itself.
				physics = new Physics(this);
				if (centreBackdrop) {
					backdrop4 = new Sprite(new Rectangle(bX, bY, 432, 240), true, Graphics.Layer.Backdrop, backdropSheet);
				} else {
					// Non-centred themes use four layers stacked down the sheet at bY, bY+320,
					// bY+600 and bY+864. In one-cell-wide rooms the top three are cropped to 432
					// pixels, shifted in by 36, 18 and 11.
					backdrop = new Sprite(new Rectangle(width == 1 ? bX + 36 : bX, bY, width == 1 ? 432 : 504, 320), true, Graphics.Layer.Backdrop, backdropSheet);
					backdrop2 = new Sprite(new Rectangle(width == 1 ? bX + 18 : bX, bY + 320, width == 1 ? 432 : 468, 280), true, Graphics.Layer.Backdrop, backdropSheet);
					backdrop3 = new Sprite(new Rectangle(width == 1 ? bX + 11 : bX, bY + 600, width == 1 ? 432 : 454, 264), true, Graphics.Layer.Backdrop, backdropSheet);
					backdrop4 = new Sprite(new Rectangle(bX, bY + 864, 432, 240), true, Graphics.Layer.Backdrop, backdropSheet);
				}

				// Each layer flips with its own ChanceInR(2) roll. Centred themes set allowFlip
				// false, so the null backdrop to backdrop3 are never touched there.
				if (allowFlip) {
					if (ChanceInR(2)) {
						backdrop.SetSpriteEffect(SpriteEffects.FlipHorizontally);
					}
					if (ChanceInR(2)) {
						backdrop2.SetSpriteEffect(SpriteEffects.FlipHorizontally);
					}
					if (ChanceInR(2)) {
						backdrop3.SetSpriteEffect(SpriteEffects.FlipHorizontally);
					}
					if (ChanceInR(2)) {
						backdrop4.SetSpriteEffect(SpriteEffects.FlipHorizontally);
					}
				}
				backdrop4.SetOriginTopLeft();
				if (!centreBackdrop) {
					// The three upper layers get origins 2.5, 1.25 and 0.75 tiles down; backdrop4
					// uses its top-left corner.
					backdrop.SetOrigin(new Vector2(0, Tile.Size * 2.5f));
					backdrop2.SetOrigin(new Vector2(0, Tile.Size * 1.25f));
					backdrop3.SetOrigin(new Vector2(0, Tile.Size * 0.75f));
				}

				// The blocker is a single texel from the tiles sheet at (8, 8), tinted white.
				blackBlocker = new Sprite(new Rectangle(8, 8, 1, 1), true, Graphics.Layer.Tiles, Graphics.Textures["tiles"], precision: true);
				blackBlocker.SetColor(Color.White);
			}

			/// <summary>
			/// Each exit's neighbour is the room coordinate plus the exit's coordinate, one cell
			/// further out on the exit's side. Example: room (3, 5), right exit at (1, 0) looks up
			/// (5, 5). Missing rooms are skipped, and the set keeps one entry per room.
			/// </summary>
			public void SetNeighbouringRooms() {
				neighbouringRooms.Clear();
				foreach (Exit exit in exits) {
					Vector2 neighbouringCoord = CoordVec + exit.Coord;
					neighbouringCoord.X += exit.OnRight ? 1 : -1;
					Room neighbour = Map.GetRoomAtCoordinate((int)neighbouringCoord.X, (int)neighbouringCoord.Y);
					if (neighbour != null) {
						neighbouringRooms.Add(neighbour);
					}
				}
			}

			/// <summary>
			/// Marks one cell-wide block of TilesHigh rows as secret: the left cell when the first
			/// exit is on the right, else the second cell. Indexing exits[0] throws when the room
			/// has no exits.
			/// </summary>
			public void AddSecret() {
				int k = exits[0].OnRight ? 0 : TilesWide;
				for (;exits[0].OnRight ? k < TilesWide : k < TilesWide * 2;k++) {
					for (int j = 0; j < TilesHigh; j++) {
						GetTile(TilePosX + k, tilePosY + j).Secret = true;
					}
				}
				// Clearing mapRendered lets RenderMapIfNecessary run again.
				mapRendered = false;
			}

			/// <summary>
			/// Dictionary.Add throws if the same object is queued twice before the queue is
			/// drained.
			/// </summary>
			public void AddWorldObjectWithDelay(WorldObject worldObject) {
				worldObjectsToAdd.Add(worldObject, false);
			}

			public void AddWorldObjectWithDelay(WorldObject worldObject, bool randomZ) {
				worldObjectsToAdd.Add(worldObject, randomZ);
			}

			/// <summary>
			/// Each surface tile adds 0.001 plus 0.8 times its splash speed. Example: ten still
			/// tiles give 0.01; one tile at velocity -2 adds 1.601.
			/// </summary>
			public float GetWaterVolume() {
				float volume = 0;
				foreach (Tile t in surfaceWaterTiles) {
					volume += 0.001f + 0.8f * Math.Abs(t.MidSplashVelocity);
				}
				return volume;
			}

			/// <summary>
			/// Runs only for a carved room whose map is not yet marked rendered. Drawing happens
			/// when the targets were just created or the device lost their contents, and then
			/// returns true.
			/// </summary>
			public bool RenderMapIfNecessary() {
				if (carved && !mapRendered) {
					bool newTarget = false;
					if (rtRoomMap == null) {
						rtRoomMap = new RenderTarget2D(Graphics.GraphicsDevice, width * Tile.Size, height * 9, false, SurfaceFormat.Color, DepthFormat.None);
						rtRoomMapFill = new RenderTarget2D(Graphics.GraphicsDevice, width * Tile.Size, height * 9, false, SurfaceFormat.Color, DepthFormat.None);
						newTarget = true;
					}
					if (newTarget || rtRoomMap.IsContentLost || rtRoomMapFill.IsContentLost) {
						// Pass 0 draws the outline into rtRoomMap from sheet column 0, pass 1 the
						// fill into rtRoomMapFill from column 48.
						for (int r = 0; r < 2; r++) {
							Graphics.GraphicsDevice.SetRenderTarget(r == 0 ? rtRoomMap : rtRoomMapFill);
							Graphics.GraphicsDevice.Clear(Color.Transparent);
							sb.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
							int mapX = r == 0 ? 0 : 48;
							for (int i = 0; i < width; i++) {
								for (int j = 0; j < height; j++) {
									int drawLeft = 1;
									bool drawRight = true;
									bool drawRightShadow = true;
									bool drawLeftShadow = true;
									int mapY = 0;
									int shadowRect = 0;
									// mapY picks the sheet row by room shape: 10/20/30 for top,
									// middle and bottom of a vertical strip, 40/50/60 across a
									// horizontal strip, 70 to 100 for the corners of larger rooms.
									// Single-cell rooms and inner cells use row 0.
									if (width == 1 && height > 1) {
										if (j == 0) {
											mapY = 10;
										} else if (j == height - 1) {
											mapY = 30;
										} else {
											mapY = 20;
										}
									} else if (height == 1 && width > 1) {
										if (i == 0) {
											mapY = 40;
										} else if (i == width - 1) {
											mapY = 60;
										} else {
											mapY = 50;
										}
									} else if (width > 1 && height > 1) {
										if (i == 0 && j == 0) {
											mapY = 70;
										} else if (i == width - 1 && j == 0) {
											mapY = 80;
										} else if (i == 0 && j == height - 1) {
											mapY = 90;
										} else if (i == width - 1 && j == height - 1) {
											mapY = 100;
										}
									}
									// Each cell covers 16x9 pixels: two 8x4 top pieces, then two
									// 8x5 shadow pieces starting 4 pixels down.
									Vector2 leftDestPos = new Vector2(i * 16, j * 9);
									Vector2 rightDestPos = new Vector2(8, 0) + new Vector2(i * 16, j * 9);
									Vector2 leftDestPosShadow = new Vector2(0, 4) + new Vector2(i * 16, j * 9);
									Vector2 rightDestPosShadow = new Vector2(8, 4) + new Vector2(i * 16, j * 9);
									Rectangle sourceRectLeft = new Rectangle(mapX + shadowRect, mapY, 8, 4);
									Rectangle sourceRectRight = new Rectangle(mapX + 8 + shadowRect, mapY, 8, 4);
									Rectangle sourceRectLeftShadow = new Rectangle(mapX + shadowRect, 4 + mapY, 8, 5);
									Rectangle sourceRectRightShadow = new Rectangle(mapX + 8 + shadowRect, 4 + mapY, 8, 5);
									// In the top row of a room without a ceiling, the edge cell's
									// top pieces switch to the open-top art at x 32/40 (outline)
									// or 80/88 (fill).
									if (i == 0) {
										bool sourceRectsMatch = false;
										if (j == 0 && !HasCeiling) {
											if (r == 0) {
												sourceRectLeft.X = 32;
												sourceRectRight.X = 40;
											} else {
												sourceRectLeft.X = 80;
												sourceRectRight.X = 88;
											}
											sourceRectsMatch = true;
										}
										// An exit leaves a gap, drawn only in the outline pass:
										// the top piece shrinks to 3 pixels and the shadow starts
										// 2 pixels lower, 3 tall. No exit shifts the pieces 16
										// pixels to the walled art, except a top piece already set
										// to open-top.
										if (HasExit(0, j, false)) {
											if (r == 0) {
												sourceRectLeft.Height = 3;
												sourceRectLeftShadow.Y += 2;
												sourceRectLeftShadow.Height = 3;
												leftDestPosShadow.Y += 2;
											}
										} else {
											if (!sourceRectsMatch) {
												sourceRectLeft.X += 16;
											}
											sourceRectLeftShadow.X += 16;
										}
									}
									// The right column mirrors the left using the right-hand
									// pieces and right exits.
									if (i == width - 1) {
										bool sourceRectsMatch = false;
										if (j == 0 && !HasCeiling) {
											if (r == 0) {
												sourceRectLeft.X = 32;
												sourceRectRight.X = 40;
											} else {
												sourceRectLeft.X = 80;
												sourceRectRight.X = 88;
											}
											sourceRectsMatch = true;
										}
										if (HasExit(i, j, true)) {
											if (r == 0) {
												sourceRectRight.Height = 3;
												sourceRectRightShadow.Y += 2;
												sourceRectRightShadow.Height = 3;
												rightDestPosShadow.Y += 2;
											}
										} else {
											if (!sourceRectsMatch) {
												sourceRectRight.X += 16;
											}
											sourceRectRightShadow.X += 16;
										}
									}
									if (drawLeft != 0) {
										sb.Draw(Graphics.Textures["interface"], leftDestPos, sourceRectLeft, Color.White);
									}
									if (drawRight) {
										sb.Draw(Graphics.Textures["interface"], rightDestPos, sourceRectRight, Color.White);
									}
									if (drawLeftShadow) {
										sb.Draw(Graphics.Textures["interface"], leftDestPosShadow, sourceRectLeftShadow, Color.White);
									}
									if (drawRightShadow) {
										sb.Draw(Graphics.Textures["interface"], rightDestPosShadow, sourceRectRightShadow, Color.White);
									}
								}
							}
							// In the debug view the room id is printed, red for the room at the
							// start of its section.
							if (Graphics.DrawHitboxes) {
								sb.DrawString(Graphics.SfSilkScreen, roomId.ToString(), Vector2.One, distanceFromSectionStart == 0 ? Color.Red : Color.White);
							}
							sb.End();
						}
						// Setting the target to null restores drawing to the back buffer before
						// returning.
						Graphics.GraphicsDevice.SetRenderTarget(null);
						mapRendered = true;
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Converts pixels to tiles first. Edges are inclusive, and anything up to 256 tiles
			/// above the top row still counts as inside.
			/// </summary>
			public bool IsPosOutside(Vector2 pos) {
				pos /= Tile.Size;
				return pos.X < TilePosX || pos.X > TilePosXRight || pos.Y < tilePosY - 256 || pos.Y > TilePosYBottom;
			}

			/// <summary>
			/// One roll decides the whole batch: either all howMany pick-ups spawn or none.
			/// </summary>
			public void AddPickUp(int howMany, int percentChance, PickUp.Types type, Vector2 pos) {
				if (CMath.Random(100) <= percentChance) {
					AddPickUp(howMany, type, pos);
				}
			}
			public void AddPickUp(int howMany, PickUp.Types type, Vector2 pos) {
				AddPickUp(howMany, type, pos, Vector2.Zero, false);
			}

			public void AddPickUp(int howMany, PickUp.Types type, Vector2 pos, Vector2 velocity) {
				AddPickUp(howMany, type, pos, velocity, false);
			}

			public void AddPickUp(int howMany, PickUp.Types type, Vector2 pos, bool bigDelay) {
				AddPickUp(howMany, type, pos, Vector2.Zero, bigDelay);
			}

			/// <summary>
			/// All copies share one position and velocity. Any type other than Gem, Health and
			/// HealthTear makes a GoldSeed, which always starts with zero velocity.
			/// </summary>
			public void AddPickUp(int howMany, PickUp.Types type, Vector2 pos, Vector2 velocity, bool bigDelay) {
				for (int i = 0; i < howMany; i++) {
					PickUp pickUp;
					switch (type) {
						case PickUp.Types.Gem:
							pickUp = new Gem(pos, this, velocity, bigDelay);
							break;
						case PickUp.Types.Health:
							pickUp = new Health(pos, this, velocity, bigDelay);
							break;
						case PickUp.Types.HealthTear:
							pickUp = new HealthTear(pos, this, velocity, bigDelay);
							break;
						default:
							pickUp = new GoldSeed(pos, this, Vector2.Zero, bigDelay);
							break;
					}
					pickUps.Add(pickUp);
				}
			}

			/// <summary>
			/// Takes tile coordinates, not pixels. Example: with TilePosX 0, columns 0 and 1 are
			/// near the left edge.
			/// </summary>
			public bool IsTilePosNearEdge(Vector2 pos) {
				return (pos.X < TilePosX + 2 || pos.X > TilePosXRight - 2 || pos.Y < tilePosY + 2 || pos.Y > TilePosYBottom - 2);
			}

			/// <summary>
			/// For each row, a random 0 to RandomR(3) extra columns beyond the edge column are
			/// visited on each side, so the background border is ragged.
			/// </summary>
			public void SetSidePrimaryBackground() {
				for (int y = tilePosY; y < TilePosYBottom; y++) {
					// Left
					int extra = RandomR(3);
					for (int x = tilePosX - 1; x <= tilePosX + extra; x++) {
						Tile tile = GetTile(new Coord(x, y));
						// Integer division truncates toward zero, so the column left of the room
						// (offset -1) still maps to grid cell 0.
						int xT = (x - tilePosX) / Map.TilesWide;
						int yT = (y - tilePosY) / Map.TilesHigh;						
						// Next to an exit that is not above ground, the border tiles become
						// primary background; elsewhere only the room's own edge column is
						// cleared, and only when open.
						if (HasExit(xT, yT, false) && !GetExit(xT, yT, false).AboveGround) {
							tile.PrimaryBackground = true;
						} else {
							if (x == tilePosX && !tile.Solid) {
								tile.PrimaryBackground = false;
							}
						}
					}
					extra = RandomR(3);
					for (int x = TilePosXRight; x >= TilePosXRight - 1 - extra; x--) {
						Tile tile = GetTile(new Coord(x, y));
						// The right side walks inward from TilePosXRight, with its grid cell taken
						// from the offset less 4 tiles.
						int xT = (x - 4 - tilePosX) / Map.TilesWide;
						int yT = (y - tilePosY) / Map.TilesHigh;						
						if (HasExit(xT, yT, true) && !GetExit(xT, yT, true).AboveGround) {
							tile.PrimaryBackground = true;
						} else {
							if (x == TilePosXRight && !tile.Solid) {
								tile.PrimaryBackground = false;
							}
						}
					}
				}
			}

		}
	}
}

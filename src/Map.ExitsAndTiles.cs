/*
 * Models the doors that join rooms and the tiles that make up a room. A door marks the tiles of
 * its passage as its own, so a closed door makes them solid. It slides its stack of segment
 * sprites each frame, plays a slam and bounce when it shuts, and can stay locked until the player
 * uses a key. Each tile holds its collision and shape flags, the sprites for its theme, grass,
 * footstep sounds, and a four-point water surface whose spring state spreads to the tiles beside
 * it. A tile must have its neighbours set before it draws water or passes on a splash.
 */
#region

using System;
using SelveNor;
using System.Collections.Generic;
using System.Linq;
using FarseerPhysics.Common;
using FarseerPhysics.Factories;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

#endregion

namespace Eagle_Island
{
	public static partial class Map
	{
		public partial class Room
		{
			public partial class Exit
			{
				/// <summary>
				/// Only Key gets extra per-frame handling in Update; FirstSection only makes Draw
				/// add the glass sprite.
				/// </summary>
				public enum AccessType
				{
					Normal,
					FirstSection,
					SubSection,
					Key,
					BossKey
				}

				/// <summary>
				/// Setting lerpOpen to 1 as well as the flag skips the slide, so the next Update
				/// places the stack at its full open height straight away.
				/// </summary>
				public void InstantOpen()
				{
					open = true;
					lerpOpen = 1;
				}

				/// <summary>
				/// Walks up from tilePos one tile per passage row (y decreasing), marking each tile
				/// as this exit's so Tile.Solid counts it while closed, and adds one 16x16 segment
				/// sprite per row; passageHeight 3 marks tilePos, tilePos-1 and tilePos-2 and makes
				/// three sprites.
				/// </summary>
				public void ConfigureTiles()
				{
					for(int i = 0; i < passageHeight; i++)
					{
						Sprite spr = new Sprite(new Rectangle(832, 32, 16, 16), true, Graphics.Layer.SceneryAboveTiles);

						room.GetTile(tilePos + new Vector2(0, -i)).SetExit(this);
						sprites.Add(spr);
					}
				}

				/// <summary>
				/// With bounce already at π and bouncing true, the closed branch of Update neither
				/// plays the slam nor runs the bounce, and sin(π) leaves openY near 0, so the door
				/// appears shut without sound.
				/// </summary>
				public void InstantClose()
				{
					open = false;
					lerpOpen = 0;
					bouncing = true;
					bounce = MathHelper.Pi;
				}

				public void Update()
				{
					switch(access)
					{
						case AccessType.Key:
							UpdateKeyDoor();
							break;
					}

					// Dividing by passageHeight makes taller doors slide for more frames: height 3
					// gives about 0.0167 per frame, about 60 frames to open, and closing runs four
					// times faster, about 15 frames.
					float lerpSpeed = (0.05f) / passageHeight;

					// While wait counts down the door does not move; the sound on the frame it
					// reaches zero follows whichever state open holds then.
					if(wait > 0)
					{
						wait--;

						if(wait == 0 && open)
						{
							Audio.Play("exit_open", soundSource);
						}

						if(wait == 0 && !open)
						{
							Audio.Play("exit_shut", soundSource);
						}
					}
					else
					{
						if(open)
						{
							// Clearing the bounce here re-arms the slam for the next close.
							bouncing = false;
							bounce = 0;

							if(lerpOpen < 1)
							{
								lerpOpen += lerpSpeed;
							}

							if(lerpOpen > 1)
							{
								lerpOpen = 1;
							}
							// SmoothStep eases the slide; for height 3 and lerpOpen 0.5 it gives
							// 0.5, so openY is 24 pixels.
							openY = (int) (16 * passageHeight * (MathHelper.SmoothStep(0, 1, lerpOpen)));
							for(int i = 0; i < sprites.Count; i++)
							{
								// Segment i sits 16 pixels above segment i-1, the whole stack is
								// raised by openY, and the extra 8 centres each 16-pixel sprite on
								// its tile.
								sprites[i].SetPos(pos + new Vector2(0, i * -16 - openY) + new Vector2(8));
							}
						}
						else
						{
							if(lerpOpen > 0)
							{
								lerpOpen -= lerpSpeed * 4;
							}

							if(lerpOpen <= 0)
							{
								// The first frame at zero sets bouncing and slams; bouncing then
								// stays true, so the slam does not repeat until the open branch
								// clears it.
								lerpOpen = 0;

								if(!bouncing)
								{
									bouncing = true;
									Audio.Play("exit_slam", soundSource);
									Input.Vibrate(Input.Vibrates.Both, 150);
								}
							}

							// bounce climbs 0.1 per frame from 0 and passes π on the 32nd step,
							// where it is clamped and the small slam plays once; after that bounce
							// equals π, so neither condition fires again.
							if(bouncing && bounce < MathHelper.Pi)
							{
								bounce += 0.1f;
							}

							if(bounce > MathHelper.Pi)
							{
								bounce = MathHelper.Pi;
								Audio.Play("exit_smallslam", soundSource);
								Input.Vibrate(Input.Vibrates.Strong, 150);
							}

							// Closing uses the plain lerp with no easing, plus a sine hump of up
							// to passageHeight*3 pixels; height 2, lerp 0 and bounce π/2 give 6
							// pixels.
							openY = (int) ((16 * passageHeight * lerpOpen) + (Math.Sin(bounce) * (passageHeight * 3)));

							for(int i = 0; i < sprites.Count; i++)
							{
								sprites[i].SetPos(pos + new Vector2(0, i * -16 - openY) + new Vector2(8));
							}
						}
					}

					// The bottom piece's column comes from the destination room's theme,
					// preferring its override, at 16 pixels per theme Id.
					if(ToRoom != null)
					{
						Theme theme = ToRoom.themeOverride == null ? ToRoom.section.Theme : ToRoom.themeOverride;
						bottomSprite.SetSpriteRectX(theme.Id * 16);
					}

					if(room.lockIn)
					{
						topSprite.SetSpriteRectX(32);
					}

					// This check runs last, so the boss columns win over the theme and lock-in
					// columns.
					if(room.RoomEvent == Events.Boss || ToRoom.RoomEvent == Events.Boss)
					{
						topSprite.SetSpriteRectX(16 * 3);
						bottomSprite.SetSpriteRectX(16 * 9);
					}
				}

				/// <summary>
				/// While locked the door is forced shut each frame. When the player's position is
				/// inside unlockBox and UseKey returns true, it unlocks, calls Open with 20 and
				/// plays the unlock sound. After that this method does nothing.
				/// </summary>
				private void UpdateKeyDoor()
				{
					if(locked)
					{
						if(open)
						{
							InstantClose();
						}

						if(CMath.RectangleContains(unlockBox, GameState.Quinn.Pos))
						{
							if(GameState.Quinn.UseKey())
							{
								locked = false;
								Open(20);
								Audio.Play("exit_unlock", soundSource);
							}
						}
					}
				}

				/// <summary>
				/// Tests the tile just above the passage top (passageHeight rows up from tilePos);
				/// if that tile is not solid the door counts as above ground and Draw adds nothing
				/// to the queue.
				/// </summary>
				public void ConfigureAboveGround()
				{
					if(room.GetTile(tilePos + new Vector2(0, -passageHeight)).Solid)
					{
						aboveGround = false;
					}
					else
					{
						aboveGround = true;
					}
				}

				public void Draw()
				{
					if(!aboveGround)
					{
						// Only segments more than 8 pixels below the top piece are queued, so
						// segments slid up behind it are hidden.
						foreach(Sprite spr in sprites)
						{
							if(spr.Pos.Y > topSprite.Pos.Y + 8)
							{
								spr.AddToQueue();
							}
						}

						topSprite.AddToQueue();
						bottomSprite.AddToQueue();

						if(access == AccessType.FirstSection)
						{
							glassSprite.AddToQueue();
						}
					}
				}
			}

			public partial class Tile
			{
				public partial class DestroyableWall : WorldObject
				{
					private Tile tile;

					/// <summary>
					/// A hittable 16x16 world object centred on the tile, since the base gets pos
					/// plus 8; its per-frame update does nothing.
					/// </summary>
					public DestroyableWall(Vector2 pos, Room room, Tile tile) : base(pos + new Vector2(8), room)
					{
						this.tile = tile;
						SetSize(16, 16);
						SetHittable(true);
					}

					protected override void UpdateI()
					{
					}
				}

				private bool onlyLightScenery = false;
				private bool secret = false;
				private bool lockSlope;
				private bool invisibleSolid;
				private bool primaryBackground;
				private bool doorPiece;
				private bool platform;
				private bool platformOrSlope;
				private bool primaryPlatform;
				private bool primaryPlatformOrSlope;
				private bool rightWall;
				private bool leftWall;
				private bool widePlatform;
				private bool ceiling;
				private bool reachableCeiling;
				private bool hasSpikes;
				/// <summary>
				/// Tile indices local to the room, kept as short.
				/// </summary>
				private short x, y;
				private byte type;
				private bool extraAboveTile;
				private bool destroyable;
				private CreationMethod creationMethod;
				/// <summary>
				/// Four surface points 4 pixels apart across the 16-pixel tile, each a vertical
				/// offset in pixels; velocity and the two delta arrays are indexed the same way.
				/// </summary>
				private float[] splash;
				private float[] splashVelocity;
				private float[] splashLeftDelta;
				private float[] splashRightDelta;
				private bool mustBeSquare;
				private bool mustBeSlope;
				/// <summary>
				/// Spring constants for the surface: tension pulls heights back to 0, dampening
				/// reduces velocity, and spread sets how much of a height difference flows to the
				/// next point.
				/// </summary>
				private float splashTension = 0.0005f;
				private float splashDampening = 0.001f;
				private float splashSpread = 0.001f;
				private Room room;
				private Vector2 pos, tilePos, centrePos;
				private Coord tileCoord;
				private ErrorType error;
				private SlopeType slope;
				private CornerType corner;
				private Exit exit;
				byte randomPathfindingDesirability = 0;
				private Sprite sprite;
				private Sprite waterMaskSprite;
				/// <summary>
				/// Filled by SetNeighbours from absolute tile positions.
				/// </summary>
				public Tile leftTile, left2Tile, rightTile, right2Tile, upTile, up2Tile, downTile, down2Tile, downrightTile, downleftTile;
				private Sprite backgroundSprite;
				private Sprite[] waterSurfaceSprites;
				private bool water = false;
				private bool accessibleSpaceClear = false;
				private bool accessibleSpaceTraversal = false;
				private bool primarySolid,
				             secondarySolid;
				private bool visible;
				private bool occupied;
				private byte passageHeight;
				private Theme.FootstepSound footstepSound;
				private Validate.PlatformSet platformSet;

				public ErrorType Error
				{
					get => error;
					set => error = value;
				}

				public byte RandomPathfindingDesirability => randomPathfindingDesirability;

				public bool Destroyable => destroyable;

				public float MidSplashVelocity => splashVelocity[1];

				public bool ExtraAboveTile => extraAboveTile;

				public byte PassageHeight => passageHeight;

				public Room Room => room;

				public bool HasSpikes
				{
					get => hasSpikes;
					set => hasSpikes = value;
				}

				public bool OnlyLightScenery
				{
					get => onlyLightScenery;
					set => onlyLightScenery = value;
				}

				public Exit Exit => exit;

				public bool Platform => platform;

				public bool PlatformOrSlope => platformOrSlope;

				public bool PrimaryPlatform => primaryPlatform;

				public bool PrimaryPlatformOrSlope => primaryPlatformOrSlope;

				public bool WidePlatform => widePlatform;

				public bool Ceiling => ceiling;

				public bool RightWall => rightWall;

				public bool LeftWall => leftWall;

				public bool ReachableCeiling => reachableCeiling;

				public Vector2 Pos => pos;

				public Vector2 CentrePos => centrePos;

				public Coord TileCoord => tileCoord;

				public Vector2 TilePos => tilePos;

				public Sprite Sprite => sprite;

				public bool DoorPiece => doorPiece;

				public bool Water => water;

				public bool AccessibleSpaceClear
				{
					get => accessibleSpaceClear;
					set => accessibleSpaceClear = value;
				}

				public bool AccessibleSpaceTraversal
				{
					get => accessibleSpaceTraversal;
					set => accessibleSpaceTraversal = value;
				}

				public bool Visible
				{
					get => visible;
					set => visible = value;
				}

				public CornerType Corner => corner;

				public SlopeType Slope => slope;

				public bool Secret
				{
					get => secret;
					set => secret = value;
				}

				/// <summary>
				/// A tile that belongs to an exit counts as solid while that exit reports Closed,
				/// so doors block like terrain.
				/// </summary>
				public bool Solid => primarySolid || secondarySolid || invisibleSolid || (exit != null && exit.Closed);

				public bool SolidButNotDoor => primarySolid || secondarySolid || invisibleSolid;

				/// <summary>
				/// Slope tiles count as passable space even when solid.
				/// </summary>
				public bool SpaceOrSlope => !Solid || (slope != SlopeType.None);

				public bool SolidButNotSlope => Solid && slope == SlopeType.None;

				/// <summary>
				/// Excludes only the two top slope types; bottom slopes and square solids still
				/// count.
				/// </summary>
				public bool SolidButNotTopSlope => Solid && slope != SlopeType.TopLeft && slope != SlopeType.TopRight;

				public bool MustBeSlope
				{
					get => mustBeSlope;
					set => mustBeSlope = value;
				}

				public bool MustBeSquare
				{
					get => mustBeSquare;
					set => mustBeSquare = value;
				}

				public bool PrimarySolid => primarySolid;

				public Validate.PlatformSet PlatformSet
				{
					get => platformSet;
					set => platformSet = value;
				}

				public bool SecondarySolid => secondarySolid;
				public bool PrimaryBackground
				{
					get => primaryBackground;
					set => primaryBackground = value;
				}

				public bool Occupied
				{
					get => occupied;
					set => occupied = value;
				}

				public short X => x;
				public short Y => y;

				public Tile(int x, int y, Room room, bool extraAboveTile)
				{
					Init(x, y, room, extraAboveTile);
				}

				/// <summary>
				/// Needs the room's tiles to exist, since it looks them up by absolute tile
				/// position: up to two away along each axis, plus the two diagonals below.
				/// </summary>
				public void SetNeighbours()
				{
					leftTile = room.GetTile(tilePos + new Vector2(-1, 0));
					left2Tile = room.GetTile(tilePos + new Vector2(-2, 0));
					rightTile = room.GetTile(tilePos + new Vector2(1, 0));
					right2Tile = room.GetTile(tilePos + new Vector2(2, 0));
					up2Tile = room.GetTile(tilePos + new Vector2(0, -2));
					upTile = room.GetTile(tilePos + new Vector2(0, -1));
					down2Tile = room.GetTile(tilePos + new Vector2(0, 2));
					downTile = room.GetTile(tilePos + new Vector2(0, 1));
					downrightTile = room.GetTile(tilePos + new Vector2(1, 1));
					downleftTile = room.GetTile(tilePos + new Vector2(-1, 1));
				}

				/// <summary>
				/// pos is in pixels (local index * 16 plus the room's pixel origin), and tilePos
				/// and tileCoord are absolute tile units; x=3 with room posX 320 gives pos.X 368.
				/// The water mask sprite must exist before SetType, which sets its column. Reset
				/// then clears the flags and allocates the splash arrays.
				/// </summary>
				private void Init(int x, int y, Room room, bool extraAboveTile)
				{
					this.x = (short) x;
					this.y = (short) y;
					this.room = room;
					this.extraAboveTile = extraAboveTile;
					sprite = new Sprite(new Rectangle(0, 0, 16, 16), true, Graphics.Layer.Tiles, Graphics.Textures["tiles"], true);
					pos = new Vector2(x, y) * 16 + new Vector2(room.posX, room.posY);
					centrePos = pos + new Vector2(8);
					tilePos = new Vector2(x, y) + new Vector2(room.tilePosX, room.tilePosY);
					tileCoord = new Coord(x + room.TilePosX, y + room.TilePosY);
					sprite.SetPos(pos + new Vector2(8));
					waterSurfaceSprites = new Sprite[4];
					for(int i = 0; i < 4; i++)
					{
						// Four 4x1 strips at x offsets 0, 4, 8 and 12 with a top-left origin, one
						// per surface point.
						waterSurfaceSprites[i] = new Sprite(new Rectangle(848 + (i * 4), 0, 4, 1), true, Graphics.Layer.ForeScenery, Graphics.Textures["a"], true);
						waterSurfaceSprites[i].SetPos(pos + new Vector2(i * 4, 0));
						waterSurfaceSprites[i].SetOrigin(new Vector2(0, 0));
					}
					waterMaskSprite = new Sprite(new Rectangle(0, 1008, 16, 16), true, Graphics.Layer.WaterMask, Graphics.Textures["tiles"], true);
					waterMaskSprite.SetPos(pos + new Vector2(8));
					backgroundSprite = new Sprite(new Rectangle(0, 0, 16, 16), true, Graphics.Layer.BackgroundTiles, Graphics.Textures["tiles"], true);
					backgroundSprite.SetPos(pos + new Vector2(8));
					SetType(0, SpriteType.Primary);
					SetType(0, SpriteType.PrimaryBackground);
					Reset(false, true, false, 0);
					randomPathfindingDesirability = (byte) room.RandomR(2);

					grass = new HashSet<Grass>();
				}

				/// <summary>
				/// Along with the world object, the flag makes SetType switch the sprite to the
				/// destroyable columns.
				/// </summary>
				public void MakeDestroyable()
				{
					destroyable = true;
					room.AddWorldObjectWithDelay(new DestroyableWall(pos, room, this));
				}

				public HashSet<Grass> grass;

				public void CreateGrass(int count)
				{
					// Grass grows only in the Glade theme; every other theme returns early.
					if((room.themeOverride == null ? room.section.Theme.Name : room.themeOverride.Name) != Theme.ThemeName.Glade)
					{
						return;
					}

					// count is clamped to 0..8, and old grass is cleared before regrowing.
					if(count > 8)
					{
						count = 8;
					}

					grass.Clear();

					count = Math.Max(count, 0);

					// The bound RandomR(count) is drawn again on every pass, so the loop goes on
					// only while each new draw is above the current index; back and fore grass are
					// counted separately.
					for(int i = 0; i < room.RandomR(count); i++)
					{
						grass.Add(new Grass(pos + new Vector2(8, 0), this, Grass.Type.Back));
					}

					for(int i = 0; i < room.RandomR(count); i++)
					{
						grass.Add(new Grass(pos + new Vector2(8, 0), this, Grass.Type.Fore));
					}
				}

				public void SetPlatform(bool platform)
				{
					this.platform = platform;
				}

				public void SetPassageHeight(byte height)
				{
					passageHeight = height;
				}

				/// <summary>
				/// Assigns slope directly rather than through SetSlope, so it clears the shape even
				/// when the slope is locked.
				/// </summary>
				public void UnsetPrimarySolid()
				{
					primarySolid = false;
					slope = SlopeType.None;
					corner = CornerType.None;
				}

				/// <summary>
				/// The method recorded here is what GetSaveMapChar later turns into a character.
				/// </summary>
				public void SetPrimarySolid(CreationMethod creationMethod)
				{
					primarySolid = true;

					this.creationMethod = creationMethod;
				}

				public void SetInvisibleSolid()
				{
					invisibleSolid = true;
					slope = SlopeType.None;
					corner = CornerType.None;

					creationMethod = CreationMethod.InvisibleSolid;
				}

				public void UnsetInvisibleSolid()
				{
					invisibleSolid = false;
					slope = SlopeType.None;
					corner = CornerType.None;
				}

				public char GetSaveMapChar()
				{
					// An error marks the tile whatever method created it; methods not listed fall
					// to the plain block.
					if(error != ErrorType.None)
					{
						return '@';
					}

					switch(creationMethod)
					{
						case CreationMethod.Floater:
							return '●';
						case CreationMethod.StepFloater:
							return '♦';
						case CreationMethod.Hill:
							return '▲';
						case CreationMethod.HillCeiling:
							return '▼';
						case CreationMethod.StepUpSlopes:
							return '▄';
						case CreationMethod.ExitStep:
							return '▬';
						case CreationMethod.CornerSlopeDown:
							return '♥';
						case CreationMethod.CornerSlopeUp:
							return '♠';
						case CreationMethod.EdgeBarrier:
							return '▓';
						case CreationMethod.SolidifyInaccessible:
							return '♣';
						default:
							return '█';
					}
				}

				/// <summary>
				/// Adds value to all four points, clamped to ±10. A non-water tile passes the
				/// splash to the tile below, repeating until it reaches a water tile.
				/// </summary>
				public void Splash(float value)
				{
					if(water)
					{
						for(int i = 0; i < 4; i++)
						{
							splash[i] += value;
							splash[i] = MathHelper.Clamp(splash[i], -10, 10);
						}
					}
					else
					{
						downTile.Splash(value);
					}
				}

				/// <summary>
				/// First pass: each point's height difference from its neighbour, times
				/// splashSpread, is added to that neighbour's velocity and kept in the delta
				/// arrays. Point 0 pairs with the left tile's point 3 and point 3 with the right
				/// tile's point 0.
				/// </summary>
				public void PropagateSplash1()
				{
					for(int i = 0; i < 4; i++)
					{
						switch(i)
						{
							case 0:
								if(leftTile != null)
								{
									splashLeftDelta[i] = splashSpread * (splash[i] - leftTile.splash[3]);
									leftTile.splashVelocity[3] += splashLeftDelta[i];
								}
								splashRightDelta[i] = splashSpread * (splash[i] - splash[i + 1]);
								splashVelocity[i + 1] += splashRightDelta[i];
								break;
							case 3:
								splashLeftDelta[i] = splashSpread * (splash[i] - splash[i - 1]);
								splashVelocity[i - 1] += splashLeftDelta[i];
								if(rightTile != null)
								{
									splashRightDelta[i] = splashSpread * (splash[i] - rightTile.splash[0]);
									rightTile.splashVelocity[0] += splashRightDelta[i];
								}
								break;
							default:
								splashLeftDelta[i] = splashSpread * (splash[i] - splash[i - 1]);
								splashVelocity[i - 1] += splashLeftDelta[i];
								splashRightDelta[i] = splashSpread * (splash[i] - splash[i + 1]);
								splashVelocity[i + 1] += splashRightDelta[i];
								break;
						}
					}
				}

				/// <summary>
				/// Second pass: adds the deltas from PropagateSplash1 to the neighbours' heights,
				/// so it must follow that call in the same frame. Across a tile edge it only adds
				/// when the neighbour tile is not solid.
				/// </summary>
				public void PropagateSplash2()
				{
					for(int i = 0; i < 4; i++)
					{
						switch(i)
						{
							case 0:
								if(leftTile != null && !leftTile.Solid)
								{
									leftTile.splash[3] += splashLeftDelta[i];
								}
								splash[i + 1] += splashRightDelta[i];
								break;
							case 3:
								splash[i - 1] += splashLeftDelta[i];
								if(rightTile != null && !rightTile.Solid)
								{
									rightTile.splash[0] += splashRightDelta[i];
								}
								break;
							default:
								splash[i - 1] += splashLeftDelta[i];
								splash[i + 1] += splashRightDelta[i];
								break;
						}
					}
				}

				public void Update()
				{
					foreach(Grass grass in grass)
					{
						grass.Update();
					}
				}

				/// <summary>
				/// A damped spring toward 0: from h=10 and v=0, v becomes -0.005 and h becomes
				/// 9.995.
				/// </summary>
				public void UpdateSplash()
				{
					for(int i = 0; i < 4; i++)
					{
						splashVelocity[i] += (splashTension * -splash[i]) - (splashVelocity[i] * splashDampening);
						splash[i] += splashVelocity[i];
					}
				}

				public void SetFootstepSound(Theme.FootstepSound sound)
				{
					footstepSound = sound;
				}

				public void SetSecondarySolid(Theme.FootstepSound sound)
				{
					secondarySolid = true;

					SetFootstepSound(sound);
				}

				/// <summary>
				/// Water on a solid non-slope tile always gives the water step. Otherwise the
				/// tile's own sound is used, and the theme's only when that is Inherit; the sound
				/// name is built from the enum's name.
				/// </summary>
				public void FootstepSound(WorldObject obj)
				{
					if(Water && SolidButNotSlope)
					{
						Audio.Play("man_footstep_water", obj, 1f);
						return;
					}

					if(footstepSound != Theme.FootstepSound.Inherit)
					{
						Audio.Play("man_footstep_" + footstepSound, obj, 1f);
						return;
					}

					Theme theme = room.themeOverride == null ? room.section.Theme : room.themeOverride;

					Audio.Play("man_footstep_" + theme.FootStepSound, obj, 1f);
				}

				/// <summary>
				/// Dust appears only on dry tiles in the two canyon themes, in rooms without a
				/// ceiling.
				/// </summary>
				public void FootStepDust(WorldObject obj, Vector2 pos)
				{
					if(!water)
					{
						Theme theme = room.themeOverride == null ? room.section.Theme : room.themeOverride;

						if(theme.Name == Theme.ThemeName.Canyon || theme.Name == Theme.ThemeName.SkyCanyon)
						{
							if(!room.hasCeiling)
							{
								room.worldObjects.Add(new Dust(Dust.Type.Canyon, pos, room));
							}
						}
					}
				}

				public void SetPrimaryPlatform(bool platform)
				{
					primaryPlatform = platform;
				}

				public void SetPlatformOrSlope(bool platformOrSlope)
				{
					this.platformOrSlope = platformOrSlope;
				}

				public void SetPrimaryPlatformOrSlope(bool platformOrSlope)
				{
					primaryPlatformOrSlope = platformOrSlope;
				}

				public void SetLeftWall(bool wall)
				{
					leftWall = wall;
				}

				public void SetRightWall(bool wall)
				{
					rightWall = wall;
				}

				public void SetWidePlatform(bool widePlatform)
				{
					this.widePlatform = widePlatform;
				}

				/// <summary>
				/// A ceiling is reachable when a solid tile lies one to nine tiles below it,
				/// stopping at the room's bottom row; a solid four tiles down makes it reachable.
				/// </summary>
				public void SetCeiling(bool ceiling)
				{
					reachableCeiling = false;

					if(ceiling)
					{
						this.ceiling = true;

						for(int i = 1; i < 10; i++)
						{
							if(tilePos.Y + i >= room.TilePosYBottom)
							{
								break;
							}

							if(room.GetTile(tilePos + new Vector2(0, i)).Solid)
							{
								reachableCeiling = true;
								break;
							}
						}
					}
					else
					{
						this.ceiling = false;
					}
				}

				/// <summary>
				/// Returns the tile to its default state: clears the slope lock before setting the
				/// slope, so the slope always ends as None. It does not change exit,
				/// invisibleSolid, destroyable, creationMethod, type or grass. New splash arrays
				/// reset the water surface to flat.
				/// </summary>
				public void Reset(bool solid,
				                  bool visible,
				                  bool water,
				                  int liquidHeight)
				{
					primarySolid = solid;
					primaryBackground = false;
					secondarySolid = false;
					secret = false;
					lockSlope = false;
					SetSlope(SlopeType.None);
					corner = CornerType.None;
					onlyLightScenery = false;
					this.visible = visible;
					accessibleSpaceClear = false;
					accessibleSpaceTraversal = false;
					SetWater(water);
					platform = false;
					primaryPlatform = false;
					widePlatform = false;
					ceiling = false;
					rightWall = false;
					leftWall = false;
					doorPiece = false;
					waterMaskSprite.SetSpriteRectX(0);
					passageHeight = 0;
					SetFootstepSound(Theme.FootstepSound.Inherit);
					error = ErrorType.None;
					platformSet = null;

					splash = new float[4];
					splashLeftDelta = new float[4];
					splashRightDelta = new float[4];
					splashVelocity = new float[4];
				}

				/// <summary>
				/// Marks this tile and the one above as background; clearing water leaves
				/// primaryBackground as it was.
				/// </summary>
				public void SetWater(bool water)
				{
					this.water = water;
					if(water)
					{
						primaryBackground = true;
					}

					if(water && upTile != null)
					{
						upTile.PrimaryBackground = true;
					}
				}

				public void SetExit(Exit exit)
				{
					this.exit = exit;
				}

				/// <summary>
				/// Under a ceiling, edge columns at or beyond either room edge always get a
				/// background. Interior primary solid tiles spread a random block around
				/// themselves: each extent takes ten rolls, 1 in 12 for width and 1 in 15 for
				/// height, plus an occasional 1-in-30 extra of up to RandomR(5).
				/// </summary>
				public void GeneratePrimaryBackground()
				{
					if(room.hasCeiling)
					{
						if(tilePos.X <= room.TilePosX || tilePos.X >= room.TilePosXRight)
						{
							PrimaryBackground = true;
						}
					}

					if(tilePos.X >= room.TilePosX && tilePos.X < room.TilePosXRight && PrimarySolid && !onlyLightScenery)
					{
						int widthScale = 0;
						int heightScale = 0;
						for(int c = 0; c < 10; c++)
						{
							if(room.ChanceInR(12))
							{
								widthScale++;
							}

							if(room.ChanceInR(15))
							{
								heightScale++;
							}
						}
						if(room.ChanceInR(30))
						{
							widthScale += room.RandomR(5);
						}
						if(room.ChanceInR(30))
						{
							heightScale += room.RandomR(5);
						}

						// Marks local columns x-w to x+w-1 and rows y-h to y+h-1, a 2w by 2h
						// block; w=1 and h=1 mark a 2x2 block, and a zero extent marks nothing.
						for(int i = x - widthScale; i < x + widthScale; i++)
						{
							for(int j = y - heightScale; j < y + heightScale; j++)
							{
								Tile tile = room.GetTile(room.TilePos + new Vector2(i, j));

								if(tile != null)
								{
									tile.primaryBackground = true;
								}
							}
						}
					}
				}

				/// <summary>
				/// SetSlope runs before the lock is set so this value applies; later SetSlope calls
				/// are ignored until Reset clears the lock.
				/// </summary>
				public void LockSlope(SlopeType slope)
				{
					SetSlope(slope);
					lockSlope = true;
				}

				public void SetSlope(SlopeType slope)
				{
					if(!lockSlope)
					{
						this.slope = slope;
					}
				}

				public void SetCorner(CornerType corner)
				{
					this.corner = corner;
				}

				/// <summary>
				/// Door pieces only accept background changes. Columns are type*16, and rows are
				/// offsets from the theme's BaseY: without a ceiling dry tiles use +0, water +32
				/// and background +64; with one +96, +128 and +160.
				/// </summary>
				public void SetType(int type, SpriteType spriteType)
				{
					if(!doorPiece || spriteType == SpriteType.PrimaryBackground)
					{
						int y = (room.themeOverride == null ? room.section.Theme : room.themeOverride).BaseY;

						switch(spriteType)
						{
							case SpriteType.Primary:
								this.type = (byte) type;
								sprite.SetSpriteRectX(type * 16);
								break;
							case SpriteType.PrimaryBackground:
								backgroundSprite.SetSpriteRectX(type * 16);
								break;
						}

						if(!room.HasCeiling)
						{
							if(water)
							{
								sprite.SetSpriteRectY(y + (16 * 2));
							}
							else
							{
								sprite.SetSpriteRectY(y);
							}

							backgroundSprite.SetSpriteRectY(y + (16 * 4));
						}
						else
						{
							if(water)
							{
								sprite.SetSpriteRectY(y + (16 * 8));
							}
							else
							{
								sprite.SetSpriteRectY(y + (16 * 6));
							}

							backgroundSprite.SetSpriteRectY(y + (16 * 10));
						}
					}

					// Non-solid tiles use mask column 1040 (16 + 16*64); solid tiles copy the
					// primary type's column only on a Primary call.
					if(!PrimarySolid && !SecondarySolid)
					{
						waterMaskSprite.SetSpriteRectX(16 + (16 * 64));
					}
					else if(spriteType == SpriteType.Primary)
					{
						waterMaskSprite.SetSpriteRectX(type * 16);
					}

					if(Destroyable)
					{
						// Destroyable tiles always end on one of two fixed columns, chosen by
						// whether the tile is a right wall, overriding the type.
						sprite.SetSpriteRectX(RightWall ? 1344 : 1360);
					}
				}

				public void SetDoorPiece(bool doorPiece)
				{
					this.doorPiece = doorPiece;
				}

				public void SetFlip(bool flipHor, bool flipVer, SpriteType type)
				{
					Sprite spr;

					if(type == SpriteType.PrimaryBackground)
					{
						spr = backgroundSprite;
					}
					else
					{
						spr = sprite;
					}

					// Door pieces keep their flip.
					if(!doorPiece)
					{
						if(flipHor && flipVer)
						{
							spr.SetSpriteEffect(SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically);
						}
						else if(flipHor)
						{
							spr.SetSpriteEffect(SpriteEffects.FlipHorizontally);
						}
						else if(flipVer)
						{
							spr.SetSpriteEffect(SpriteEffects.FlipVertically);
						}
						else
						{
							spr.SetSpriteEffect(SpriteEffects.None);
						}
					}
				}

				public void Draw()
				{
					if(visible)
					{
						if(water)
						{
							waterMaskSprite.AddToQueue();

							// The surface is drawn only at the top of a water column, and skipped
							// when both this tile and the one above are primary solid.
							if(!upTile.water)
							{
								if(!primarySolid || !upTile.primarySolid)
								{
									for(int i = 0; i < 4; i++)
									{
										waterSurfaceSprites[i].SetPos(pos + new Vector2(i * 4, splash[i]));
										// Cycles four animation rows 2 pixels apart, stepping once
										// every 160 frames.
										waterSurfaceSprites[i].SetSpriteRectY(((int) (GameState.CountFrames / 160) % 4) * 2);

										if(i < 4)
										{
											Vector2 from = new Vector2(pos.X + i * 4, pos.Y + splash[i]);
											// Each strip is rotated and stretched to join point i
											// to point i+1; point 3 joins the right tile's point
											// 0, so the surface runs on across tiles.
											Vector2 to = i == 3 ? new Vector2(pos.X + i * 4 + 4, pos.Y + rightTile.splash[0]) :
												new Vector2(pos.X + i * 4 + 4, pos.Y + splash[i + 1]);

											waterSurfaceSprites[i].SetRotate(CMath.AngleVectors(from, to));
											waterSurfaceSprites[i].SetScale(new Vector2(Vector2.Distance(from, to) / 4, 1));
										}

										waterSurfaceSprites[i].AddToQueue();
									}
								}
							}
						}

						if(primarySolid)
						{
							sprite.AddToQueue();

							foreach(Grass grass in grass)
							{
								grass.Draw();
							}
						}

						if(primaryBackground)
						{
							// A primary solid tile of type 0 hides its background sprite.
							if(!PrimarySolid || type > 0)
							{
								backgroundSprite.AddToQueue();
							}
						}
					}
				}
			}
		}
	}
}

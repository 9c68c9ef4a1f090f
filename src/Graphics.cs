/*
 * Queues a frame's sprites, strings and lights, then composites them through a chain of 432x240
 * render targets into the window. Callers clear the queues with StartWorldDraw, fill them with
 * AddSprite, AddLight and AddStringToDraw, and then call RenderScreen. RenderScreen draws every
 * world layer twice, once for colour into rtMain and once for normals into rtNormals, plus the
 * smoke layer and an optional fade mask, and then hands off to FinalDraw. FinalDraw lights the
 * scene, overlays the interface, scales both to the back buffer and applies the water and
 * fade-mask effects. Update tracks input toggles and window size so that SetScale keeps the
 * full-resolution targets matched to the back buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
	/// <summary>
	/// Handles all drawing, at all levels, including the full screen buffer. Used in place of SpriteBatch.
	/// </summary>
	public static class Graphics
	{
		#region declarations
		public enum DrawMode { Normal, Flash, Freeze, Electric };
		public enum Layer { None, Backdrop, Tiles, Scenery, BackScenery, SceneryAboveTiles, ForeScenery, WaterMask, BackgroundTiles, Enemies, Projectiles,
			Explosions, Map, Interface, AfterLighting, Smoke };
		public enum TextAlign { Left, Center, Right };
		public enum RenderMode { Pixel, Smooth };
		#endregion
		#region variables
		/// <summary>
		/// Chooses how FinalDraw upscales the 432x240 image: Pixel uses plain point sampling and
		/// Smooth runs the xbr effect. The RenderMode action swaps it.
		/// </summary>
		private static RenderMode renderMode = RenderMode.Pixel;
		/// <summary>
		/// Extra zoom added to 1 when the final images are drawn to the back buffer, so positive
		/// values enlarge about the centre and negative values shrink. Held input steps it by 0.01
		/// per Update.
		/// </summary>
		private static float titleSafe = 0f;
		private static SamplerState samplerState = SamplerState.LinearClamp;

		public static int DebugCount;

		public static bool DrawHitboxes;

		private static bool drawingScreen = false;
		public static bool DrawingScreen { get { return drawingScreen; } set { drawingScreen = value; } }

		/// <summary>
		/// Whole-number multiple of the 432x240 base size, although stored as a float. SetScale
		/// rounds it from the back buffer width, and the ScreenScale input cycles it from 1 to 4.
		/// </summary>
		private static float scale = 3f;
		public static float Scale { get { return scale; } set { scale = value; } }
		private static int spritesDrawn = 0;
		public static int SpritesDrawn { get { return spritesDrawn; } set { spritesDrawn = value; } }

		/// <summary>
		/// Set by RenderScreen and read by FinalDraw, so it tells FinalDraw whether rtFadeMask was
		/// redrawn this frame.
		/// </summary>
		static bool hasFadeMask;
		/// <summary>
		/// Back buffer size as of the last SetScale call. Both start at 0, so the first Update
		/// always sees a change.
		/// </summary>
		private static int lastWindowWidth, lastWindowHeight;

		private static GraphicsDeviceManager gdm;
		private static GraphicsDevice graphicsDevice;

		private static List<Light> lights;

		/// <summary>
		/// Current ambient colours fed to the lighting effect. FinalDraw eases them toward the
		/// ideal values each frame.
		/// </summary>
		private static Vector4 ambientHighlight;
		private static Vector4 idealAmbientHighlight;

		private static Vector4 ambientShadow;
		private static Vector4 idealAmbientShadow;

		private static float lerpDaylight;

		private static SpriteFont sfClassified, sfAlphaBeta, sfPixelOperator, sfPixelOperatorBold,
			sfSilkScreen;
		public static SpriteFont SfClassified { get { return sfClassified; } }
		public static SpriteFont SfPixelOperator { get { return sfPixelOperator; } }
		public static SpriteFont SfPixelOperatorBold { get { return sfPixelOperatorBold; } }
		public static SpriteFont SfSilkScreen { get { return sfSilkScreen; } }

		private static Dictionary<string, Texture2D> spriteMasks;
		private static Dictionary<string, Texture2D> textures;
		public static Dictionary<string, Texture2D> Textures { get { return textures; } }
		
		/// <summary>
		/// Time input for the water effect. It advances only while the game is not paused, so the
		/// water freezes during pause.
		/// </summary>
		private static float waterCount;
		/// <summary>
		/// Base rotation of the leaf fade mask. It is re-rolled whenever the fade sits exactly at 0
		/// or 1, so each transition starts at a new angle.
		/// </summary>
		private static float rotateFadeOut;

		#region rendertargets
		private static RenderTarget2D rtMain;
		private static RenderTarget2D rtNormals;
		private static RenderTarget2D rtFade;
		private static RenderTarget2D rtFadeMask;
		private static RenderTarget2D rtWater;
		private static RenderTarget2D rtInterface;
		private static RenderTarget2D rtRendered;
		private static RenderTarget2D rtInterfaceRendered;
		private static RenderTarget2D rtLighting;
		private static RenderTarget2D rtFullRes;
		private static RenderTarget2D rtInterfaceFullRes;
		private static RenderTarget2D rtSmoke;
		private static RenderTarget2D rtSmokeOutline;
		private static RenderTarget2D rtSmokeNormals;
		public static RenderTarget2D RtInterface { get { return rtInterface; } }
		public static RenderTarget2D RtWater { get { return rtWater; } }
		public static RenderTarget2D RtMain { get { return rtMain; } }
		#endregion
		private static SpriteBatch spriteBatch;
		public static SpriteBatch SpriteBatch { get { return spriteBatch; } }

		/// <summary>
		/// Per-layer draw queues. Init creates a list for every layer except None, so AddSprite
		/// with Layer.None throws.
		/// </summary>
		private static Dictionary<Layer, List<Sprite>> spritesToDraw;
		private static List<StringToDraw> stringsToDraw;
		#region shaders
		private static Effect effectFlash;
		public static Effect EffectFlash { get { return effectFlash; } }
		private static Effect effectInvert;
		public static Effect EffectInvert { get { return effectInvert; } }
		private static Effect effectWater;
		private static Effect effectDesaturate, effectNormals, effectMask, effectXbr, effectOutline;
		#endregion
		#region blendstates
		/// <summary>
		/// Multiply adds source times destination colour to destination times zero, so the result
		/// is the product of the two colours.
		/// </summary>
		private static BlendState multiply;
		/// <summary>
		/// Screen adds source weighted by destination alpha to the unchanged destination, which
		/// brightens additively.
		/// </summary>
		private static BlendState screen;
		#endregion
		public static GraphicsDevice GraphicsDevice { get { return graphicsDevice; } }
		#endregion

	
		/// <summary>
		/// Derives the integer scale from the back buffer width and rebuilds both full-resolution
		/// targets at the back buffer size. For example, 1280 / 432 = 2.96 rounds to 3, and 1920 /
		/// 432 = 4.44 rounds to 4.
		/// </summary>
		public static void SetScale()
		{
			scale = (int)Math.Round(gdm.PreferredBackBufferWidth / 432f);

			// Both targets are null on the first call from Init, so the null-conditional dispose
			// skips them.
			rtFullRes?.Dispose();
			rtInterfaceFullRes?.Dispose();
			rtFullRes = new RenderTarget2D(graphicsDevice, gdm.PreferredBackBufferWidth, gdm.PreferredBackBufferHeight);
			rtInterfaceFullRes = new RenderTarget2D(graphicsDevice, gdm.PreferredBackBufferWidth, gdm.PreferredBackBufferHeight);
		}

		public static void Init(ContentManager content, GraphicsDeviceManager gdm)
		{
			Graphics.gdm = gdm;
			graphicsDevice = gdm.GraphicsDevice;

			// Called before the full-resolution targets exist, because it only needs gdm to
			// compute the scale.
			SetScale();

			graphicsDevice.BlendState = BlendState.NonPremultiplied;

			textures = new Dictionary<string, Texture2D>();
			textures.Add("a", content.Load<Texture2D>("graphics/a"));
			textures.Add("b", content.Load<Texture2D>("graphics/b"));
			textures.Add("menu", content.Load<Texture2D>("graphics/menu"));
			textures.Add("tiles", content.Load<Texture2D>("graphics/tiles"));
			textures.Add("scenery", content.Load<Texture2D>("graphics/scenery"));
			textures.Add("backdrops", content.Load<Texture2D>("graphics/backdrops"));
			textures.Add("backdrops2", content.Load<Texture2D>("graphics/backdrops2"));
			textures.Add("buildings", content.Load<Texture2D>("graphics/buildings"));
			textures.Add("interface", content.Load<Texture2D>("graphics/interface"));
			textures.Add("koji", content.Load<Texture2D>("graphics/koji"));
			textures.Add("ichiro", content.Load<Texture2D>("graphics/ichiro"));
			textures.Add("quinn", content.Load<Texture2D>("graphics/quinn"));
			textures.Add("eagle", content.Load<Texture2D>("graphics/eagle"));
			textures.Add("npc_ornis", content.Load<Texture2D>("graphics/npc_ornis"));
			textures.Add("boss_a", content.Load<Texture2D>("graphics/boss_a"));
			spriteMasks = new Dictionary<string, Texture2D>();
			spriteMasks["leaf"] = content.Load<Texture2D>("graphics/masks/leaf");

			spriteBatch = new SpriteBatch(graphicsDevice);
			// Every world and interface target is 432x240, the fixed logical resolution that the
			// rest of the code assumes in positions, light UVs and source rectangles.
			rtMain = new RenderTarget2D(graphicsDevice, 432, 240);
			rtNormals = new RenderTarget2D(graphicsDevice, 432, 240);

			rtSmoke = new RenderTarget2D(graphicsDevice, 432, 240);
			rtSmokeOutline = new RenderTarget2D(graphicsDevice, 432, 240);
			rtSmokeNormals = new RenderTarget2D(graphicsDevice, 432, 240);

			rtFade = new RenderTarget2D(graphicsDevice, 432, 240);
			rtFadeMask = new RenderTarget2D(graphicsDevice, 432, 240);
			rtWater = new RenderTarget2D(graphicsDevice, 432, 240);
			rtInterface = new RenderTarget2D(graphicsDevice, 432, 240);
			rtRendered = new RenderTarget2D(graphicsDevice, 432, 240);
			rtInterfaceRendered = new RenderTarget2D(graphicsDevice, 432, 240);
			rtLighting = new RenderTarget2D(graphicsDevice, 432, 240);
			// These replace the back-buffer-sized targets that SetScale just made. The first
			// Update sees lastWindowWidth at 0 and calls SetScale again, which swaps them back to
			// back-buffer size.
			rtFullRes = new RenderTarget2D(graphicsDevice, 432, 240);
			rtInterfaceFullRes = new RenderTarget2D(graphicsDevice, 432, 240);
			spritesToDraw = new Dictionary<Layer, List<Sprite>>();

			sfClassified = content.Load<SpriteFont>("graphics/fonts/classified");
			sfPixelOperator = content.Load<SpriteFont>("graphics/fonts/pixeloperator");
			sfPixelOperatorBold = content.Load<SpriteFont>("graphics/fonts/pixeloperatorbold");
			sfAlphaBeta = content.Load<SpriteFont>("graphics/fonts/alphabeta");
			// The spacing values are overridden after loading, and they apply to every later use
			// of these shared font objects.
			sfAlphaBeta.LineSpacing = 20;
			sfSilkScreen = content.Load<SpriteFont>("graphics/fonts/silk");
			sfSilkScreen.Spacing = -1f;

			multiply = new BlendState();
			multiply.ColorBlendFunction = BlendFunction.Add;
			multiply.AlphaBlendFunction = multiply.ColorBlendFunction;
			multiply.ColorSourceBlend = Blend.DestinationColor;
			multiply.AlphaSourceBlend = multiply.ColorSourceBlend;
			multiply.ColorDestinationBlend = Blend.Zero;

			screen = new BlendState();
			screen.ColorBlendFunction = BlendFunction.Add;
			screen.AlphaBlendFunction = screen.ColorBlendFunction;
			screen.ColorSourceBlend = Blend.DestinationAlpha;
			screen.AlphaSourceBlend = screen.ColorSourceBlend;
			screen.ColorDestinationBlend = Blend.One;
			screen.AlphaDestinationBlend = Blend.One;

			effectFlash = content.Load<Effect>("graphics/effects/flash");
			effectFlash.Parameters["TexLightning"].SetValue(content.Load<Texture2D>("graphics/electric"));
			effectInvert = content.Load<Effect>("graphics/effects/invert");
			effectWater = content.Load<Effect>("graphics/effects/water");
			effectDesaturate = content.Load<Effect>("graphics/effects/blur");
			effectNormals = content.Load<Effect>("graphics/effects/lighting");
			effectMask = content.Load<Effect>("graphics/effects/mask");
			effectXbr = content.Load<Effect>("graphics/effects/xbr");
			effectOutline = content.Load<Effect>("graphics/effects/outline");

			// StartWorldDraw clears these same lists by key, so a layer added here must also be
			// cleared there or its sprites pile up across frames.
			spritesToDraw[Layer.Smoke] = new List<Sprite>();
			spritesToDraw[Layer.Explosions] = new List<Sprite>();
			spritesToDraw[Layer.Projectiles] = new List<Sprite>();
			spritesToDraw[Layer.Enemies] = new List<Sprite>();
			spritesToDraw[Layer.BackgroundTiles] = new List<Sprite>();
			spritesToDraw[Layer.Backdrop] = new List<Sprite>();
			spritesToDraw[Layer.Tiles] = new List<Sprite>();
			spritesToDraw[Layer.Scenery] = new List<Sprite>();
			spritesToDraw[Layer.BackScenery] = new List<Sprite>();
			spritesToDraw[Layer.ForeScenery] = new List<Sprite>();
			spritesToDraw[Layer.SceneryAboveTiles] = new List<Sprite>();
			spritesToDraw[Layer.Map] = new List<Sprite>();
			spritesToDraw[Layer.AfterLighting] = new List<Sprite>();
			spritesToDraw[Layer.Interface] = new List<Sprite>();
			spritesToDraw[Layer.WaterMask] = new List<Sprite>();

			stringsToDraw = new List<StringToDraw>();
			lights = new List<Light>();
		}

		/// <summary>
		/// Runs once per frame before drawing. It handles debug, full-screen, render-mode and
		/// title-safe input, eases the daylight factor, advances the water timer, and re-syncs the
		/// scale whenever the back buffer size changes.
		/// </summary>
		public static void Update()
		{
			spritesDrawn = 0;

			if (Input.Tap(Input.Actions.Debug, true))
				DrawHitboxes = !DrawHitboxes;

			if (Input.Tap(Input.Actions.FullScreen, true))
				ToggleFullScreen();

			if (Input.Tap(Input.Actions.RenderMode, true))
				renderMode = renderMode == RenderMode.Pixel ? RenderMode.Smooth : RenderMode.Pixel;

			if (Input.Held(Input.Actions.TitleScaleDown))
				titleSafe -= 0.01f;
			else if (Input.Held(Input.Actions.TitleScaleUp))
				titleSafe += 0.01f;
			else if (Input.Tap(Input.Actions.TitleScaleReset))
				titleSafe = 0f;

			if (!Pause.IsPaused)
			{
				if (Map.CurrentRoom != null)
				{
					// Moves 0.05 per unpaused frame, so a full swing between 0 and 1 takes 20
					// frames after the room's ceiling state changes.
					if (Map.CurrentRoom.HasCeiling && lerpDaylight > 0f)
						lerpDaylight -= 0.05f;
					else if (!Map.CurrentRoom.HasCeiling && lerpDaylight < 1f)
						lerpDaylight += 0.05f;
				}

				waterCount += 0.1f;
			}

			if (Map.Fade == 1f || Map.Fade == 0f)
				rotateFadeOut = -2f + (CMath.Random(100) / 200f);

			// Cycles the windowed scale 1 to 4. Leaving full screen first sets scale to 1, so the
			// step lands on 2. From 4 the step gives 5, which wraps to 1, a 432x240 window.
			if (Input.Tap(Input.Actions.ScreenScale, true))
			{
                if (gdm.IsFullScreen)
                {
                    gdm.ToggleFullScreen();
                    scale = 1;
                }

				scale++;

				if (scale > 4)
					scale = 1;

				gdm.PreferredBackBufferWidth = (int)(432 * scale);
				gdm.PreferredBackBufferHeight = (int)(240 * scale);
				gdm.ApplyChanges();
			}

			// Catches any size change, including those made by the ScreenScale and full-screen
			// inputs. SetScale then recomputes scale from the new width, for example 864 / 432 =
			// 2.
			if (graphicsDevice.PresentationParameters.BackBufferWidth != lastWindowWidth ||
				graphicsDevice.PresentationParameters.BackBufferHeight != lastWindowHeight)
			{
				SetScale();
				lastWindowWidth = graphicsDevice.PresentationParameters.BackBufferWidth;
				lastWindowHeight = graphicsDevice.PresentationParameters.BackBufferHeight;
			}
		}

		/// <summary>
		/// Requests 1280x720 before toggling, so SetScale yields scale 3 and builds 1280x720
		/// full-resolution targets before ApplyChanges.
		/// </summary>
		public static void ToggleFullScreen()
		{
			gdm.PreferredBackBufferWidth = 1280;
			gdm.PreferredBackBufferHeight = 720;
			gdm.ToggleFullScreen();
			SetScale();
			gdm.ApplyChanges();
		}

		/// <summary>
		/// Priority is flash, then freeze, then electric, so a sprite that is both flashing and
		/// frozen draws as Flash.
		/// </summary>
		public static DrawMode GetDrawMode(bool flashing, bool frozen, bool electric)
		{
			if (flashing)
				return DrawMode.Flash;
			if (frozen)
				return DrawMode.Freeze;
			if (electric)
				return DrawMode.Electric;
			return DrawMode.Normal;
		}

		public static void AddLight(Light l)
		{
			lights.Add(l);
		}

		/// <summary>
		/// Starts a frame's queues. Anything added before this call is discarded, and lights also
		/// reset here, so lights must be re-added every frame.
		/// </summary>
		public static void StartWorldDraw()
		{
			DebugCount = 0;
			lights.Clear();

			spritesToDraw[Layer.Smoke].Clear();
			spritesToDraw[Layer.Explosions].Clear();
			spritesToDraw[Layer.Projectiles].Clear();
			spritesToDraw[Layer.Enemies].Clear();
			spritesToDraw[Layer.BackgroundTiles].Clear();
			spritesToDraw[Layer.Backdrop].Clear();
			spritesToDraw[Layer.Tiles].Clear();
			spritesToDraw[Layer.Scenery].Clear();
			spritesToDraw[Layer.BackScenery].Clear();
			spritesToDraw[Layer.ForeScenery].Clear();
			spritesToDraw[Layer.SceneryAboveTiles].Clear();
			spritesToDraw[Layer.Map].Clear();
			spritesToDraw[Layer.AfterLighting].Clear();
			spritesToDraw[Layer.Interface].Clear();
			spritesToDraw[Layer.WaterMask].Clear();
			stringsToDraw.Clear();
		}

		/// <summary>
		/// Holds text queued in world coordinates. It is converted to screen space only when drawn,
		/// using the camera position at that moment.
		/// </summary>
		public class StringToDraw
		{
			private string str;
			private SpriteFont spriteFont;
			private Vector2 pos;
			private Color color;
			public StringToDraw(string str, SpriteFont spriteFont, Vector2 pos, Color color)
			{
				this.str = str;
				this.spriteFont = spriteFont;
				this.pos = pos;
				this.color = color;
			}
			public void Draw(SpriteBatch sb)
			{
				sb.DrawString(spriteFont, str, pos - Camera.DisplayPos, color);
			}
		}

		public static void AddStringToDraw(string str, SpriteFont spriteFont, Vector2 pos, Color color)
		{
			stringsToDraw.Add(new StringToDraw(str, spriteFont, pos, color));
		}

		/// <summary>
		/// Draws a 2-pixel loading bar into whichever render target is current, stretched from one
		/// texel of texture "a". For example, with 5 of 20 rooms ready it is 0.25 * 432 = 108
		/// pixels wide.
		/// </summary>
		public static void DrawLoading()
		{
			if (!Map.Ready)
			{
				spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None,
						RasterizerState.CullNone);
				spriteBatch.Draw(textures["a"], new Rectangle(0, 0,
					(int)(((float)Map.RoomsReady / (float)Map.Rooms.Count) * rtMain.Width),
					2), new Rectangle(1012, 8, 1, 1), new Color(196, 158, 136));
				spriteBatch.End();
			}
		}

		/// <summary>
		/// Fills rtWater with the WaterMask layer over black. FinalDraw later passes rtWater to the
		/// water effect as its mask, so this must run before FinalDraw in the frame.
		/// </summary>
		public static void RenderWaterMask()
		{
			graphicsDevice.SetRenderTarget(rtWater);
			graphicsDevice.Clear(Color.Black);
			spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);

			foreach (Sprite s in spritesToDraw[Layer.WaterMask])
				s.Draw(spriteBatch, false);
			spriteBatch.End();
		}

		/// <summary>
		/// Draws each queued layer in a fixed back-to-front order, once for colour and once for
		/// normals, then the smoke, its outline and the fade mask, and finally calls FinalDraw.
		/// </summary>
		public static void RenderScreen()
		{
			// Pass 0 writes colour to rtMain and rtSmoke, and pass 1 writes normals to rtNormals
			// and rtSmokeNormals. Sprites receive the pass flag so they can pick their normal-map
			// source.
			for (int normals = 0; normals < 2; normals++)
			{
				bool n = normals == 1;
				graphicsDevice.SetRenderTarget(n ? rtNormals : rtMain);
				// The normals targets clear to red and green at 0.5 with zero blue, so areas no
				// sprite covers still hold that value for the lighting effect.
				graphicsDevice.Clear(n ? new Color(0.5f, 0.5f, 0f) : Color.Black);
				if (n)
				{
					// The normals pass uses the invert effect with both flags reset, so a sprite's
					// SetInvert call restarts the batch only when it needs different flags.
					BeginRenderScreenSpriteBatch(spriteBatch, effectInvert);
					SetInvert(spriteBatch, effectInvert, false, false);
				}
				else
				{
					// The colour pass uses the flash effect. BeginFlash resets its mode to 0 so
					// that later SetFlash calls compare against a known state.
					BeginRenderScreenSpriteBatch(spriteBatch, effectFlash);
					BeginFlash();
				}

				// Draw sprites
				foreach (Sprite s in spritesToDraw[Layer.Backdrop])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.BackgroundTiles])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.BackScenery])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.Scenery])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.Tiles])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.SceneryAboveTiles])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.Enemies])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.Projectiles])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.Explosions])
					s.Draw(spriteBatch, n);
				foreach (Sprite s in spritesToDraw[Layer.ForeScenery])
					s.Draw(spriteBatch, n);
				// Queued strings go only into the colour pass, so text never writes into the
				// normals target.
				if (!n)
					foreach (StringToDraw s in stringsToDraw)
						s.Draw(spriteBatch);
				// On the start room, outside the title screen, these lines are drawn in screen
				// space at fixed positions centred on x = 216, half the 432 width. The generation
				// message appears only while the map is still building.
				if (Interface.Mode != Interface.Modes.Title && Map.CurrentRoom == Map.StartRoom)
				{
					if (!Map.Ready)
					{
						string genString = "Generating map...";
						if (GameState.DemoMode == GameState.DemoModes.Challenge)
							genString = "Generating challenge map...";
						if (GameState.DemoMode == GameState.DemoModes.SpeedRun)
							genString = "Generating speed run map...";

						DrawString(spriteBatch, sfClassified, genString, new Vector2(216, 200), TextAlign.Center, Color.LightGray);
					}
					DrawString(spriteBatch, sfClassified, "Please help fund this game: melsarix.example/kickstarter", new Vector2(216, 220), TextAlign.Center, Color.White);
				}
				spriteBatch.End();

				// Smoke gets its own transparent target, so the outline effect can work on its
				// shape alone. In the normals pass, smoke normals go to a separate target that
				// FinalDraw swaps in for the smoke lighting.
				graphicsDevice.SetRenderTarget(n ? rtSmokeNormals : rtSmoke);
				graphicsDevice.Clear(n ? new Color(0.5f, 0.5f, 0f) : Color.Transparent);
				BeginRenderScreenSpriteBatch(spriteBatch);
				// Draw sprites
				foreach (Sprite s in spritesToDraw[Layer.Smoke])
					s.Draw(spriteBatch, n);
				// Each smoke sprite is drawn a second time with the extra flag set, after all
				// first draws, so the second draws sit on top.
				foreach (Sprite s in spritesToDraw[Layer.Smoke])
					s.Draw(spriteBatch, n, true);
				spriteBatch.End();
			}


			// Runs once, after both passes, because it needs the finished colour smoke image in
			// rtSmoke.
			GraphicsDevice.SetRenderTarget(rtSmokeOutline);
			graphicsDevice.Clear(Color.Transparent);
			spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, effectOutline);
			spriteBatch.Draw(rtSmoke, Vector2.Zero, null, Color.White);
			spriteBatch.End();

			// The mask starts white, and the leaf shape is drawn over it. Its centre moves by
			// smoothstep from the screen centre at Fade 0 to the player's screen position at Fade
			// 1. Its scale goes from 1.25 at Fade 0 to 0 at Fade 1, and it turns by 2.5 radians
			// over the fade.
			if (Map.Fade > 0f)
			{
				hasFadeMask = true;
				graphicsDevice.SetRenderTarget(rtFadeMask);
				graphicsDevice.Clear(Color.White);
				spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
                if (Map.Fade > 0f)
                {
                        spriteBatch.Draw(spriteMasks["leaf"], new Vector2(MathHelper.SmoothStep(rtMain.Width/2, GameState.Quinn.Pos.X- Camera.DisplayPos.X, Map.Fade),
										    MathHelper.SmoothStep(rtMain.Height / 2, GameState.Quinn.Pos.Y - Camera.DisplayPos.Y, Map.Fade)),
                            null, Color.White, rotateFadeOut + (Map.Fade * 2.5f), new Vector2(512), MathHelper.SmoothStep(0f, 1.25f, 1f - Map.Fade),
                       SpriteEffects.None, 0);
                }
                // While the player's health is 0, a black sprite is added to the mask 16 pixels
                // above the player. This happens only on frames where the fade is above 0.
                if (GameState.Quinn.Health == 0)
                {
                    SpriteBatch.Draw(textures["b"], GameState.Quinn.Pos - Camera.DisplayPos + new Vector2(0, -16),
                        new Rectangle(1472, 224, 128, 128), Color.Black, 0, new Vector2(64, 64), Vector2.One, SpriteEffects.None, 0);
                }
				spriteBatch.End();
			}
			else
				hasFadeMask = false;

			FinalDraw();
		}
        /// <summary>
        /// Composites the frame. It lights rtMain into rtRendered, adds smoke and after-lighting
        /// sprites, renders the shaken interface and timer, scales both images to full resolution,
        /// then draws them to the back buffer with the water effect and the optional fade mask.
        /// </summary>
        public static void FinalDraw()
        {
            graphicsDevice.SetRenderTarget(rtRendered);

            spriteBatch.Begin(SpriteSortMode.Immediate, null, null, null, null, null);
            // The count comes from the whole list, while the loop below fills at most ten light
            // slots.
            effectNormals.Parameters["lightCount"].SetValue(lights.Count);
            effectNormals.Parameters["normalTexture"].SetValue(rtNormals);

            // With no current room the ideal ambient values keep their last targets, and easing
            // continues toward them.
            if (Map.CurrentRoom != null)
            {
                idealAmbientHighlight = Vector4.Lerp(Map.CurrentRoom.Section.Theme.AmbientHighlightInt,
                    Map.CurrentRoom.Section.Theme.AmbientHighlightExt, Map.CurrentRoom.LerpOutsideForLighting);
                idealAmbientShadow = Vector4.Lerp(Map.CurrentRoom.Section.Theme.AmbientShadowInt,
                 Map.CurrentRoom.Section.Theme.AmbientShadowExt, Map.CurrentRoom.LerpOutsideForLighting);
            }

            // Moves a tenth of the remaining gap each frame. For example, going from 0 toward 1
            // gives 0.1, 0.19, then 0.271.
            ambientHighlight += (idealAmbientHighlight - ambientHighlight) / 10f;
            ambientShadow += (idealAmbientShadow - ambientShadow) / 10f;

            effectNormals.Parameters["AmbientColor"].SetValue(ambientHighlight);
            effectNormals.Parameters["AmbientShadow"].SetValue(ambientShadow);

            // sort lights by distance, up to 10 lights
            int lightCount = 0;
            foreach (Light l in lights.OrderBy(light => Vector2.Distance(light.Pos, Camera.DisplayPosCenter)))
            {
                // Converts world position to 0..1 across the 432x240 screen, with z fixed at 10.
                // For example, a light at camera position + (216, 120) becomes (0.5, 0.5, 10).
                Vector2 pos = l.Pos;
                pos -= Camera.DisplayPos;
                pos /= new Vector2(432, 240);
                effectNormals.Parameters["LightPos" + lightCount].SetValue(new Vector3(pos, 10));
                effectNormals.Parameters["LightColor" + lightCount].SetValue(l.Color);
                effectNormals.Parameters["LightSize" + lightCount].SetValue(l.SizePlusFlicker);
                // Stops after filling slot 9, so indices stay within 0..9 and lights farther from
                // the camera centre are dropped.
                if (lightCount == 9)
                    break;
                lightCount++;
            }

            // The pass is applied once the light parameters are set, so that the Immediate draw of
            // rtMain takes this frame's lights.
            effectNormals.CurrentTechnique.Passes[0].Apply();
                spriteBatch.Draw(rtMain, Vector2.Zero, null, Color.White, 0f, Vector2.Zero, 1, SpriteEffects.None, 0);

            spriteBatch.End();

            // The smoke outline is lit with the same light and ambient settings as the scene, but
            // with the smoke normals swapped in for this draw.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, null, null, null, effectNormals);
            effectNormals.Parameters["normalTexture"].SetValue(rtSmokeNormals);
            spriteBatch.Draw(rtSmokeOutline, Vector2.Zero, Color.White);
            spriteBatch.End();

            // After-lighting sprites are drawn with no effect on top of the lit image, so lighting
            // does not darken them.
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
			foreach (Sprite s in spritesToDraw[Layer.AfterLighting])
				s.Draw(spriteBatch, false);

            spriteBatch.End();

            graphicsDevice.SetRenderTarget(rtInterfaceRendered);
            graphicsDevice.Clear(Color.Transparent);
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
            // The source rectangle is offset by the interface shake. The interface is tinted red
            // while it shakes hard, unless the game is paused.
            spriteBatch.Draw(rtInterface, Vector2.Zero, new Rectangle((int)Camera.ShakePosInterface.X, (int)Camera.ShakePosInterface.Y, 432, 240), (Camera.InterfaceShakingSubstantially && !Pause.IsPaused) ? new Color(255, 100, 100) : Color.White);


			// Traced with Timer = 125: seconds = (5 * 1.667) = 8, minutes = 2, hours = 0, giving
			// "0:02:08". Values below 10 get a leading zero.
			int seconds = (int)((GameState.Timer % 60) * 1.6666666f);
			int minutes = (int)(GameState.Timer / 60f);
			int hours = (int)(Math.Floor(minutes / 60f));
			minutes -= (hours * 60);
			string sMins = minutes < 10 ? "0" + minutes.ToString() : minutes.ToString(), 
                sSeconds = seconds < 10 ? "0" + seconds.ToString() : seconds.ToString();

            Vector2 timerPos = new Vector2(4, 230);

			// The timer shows in speed-run mode outside the start room. It also blinks in one
			// named theme, where CountFrames / 10 % 2 >= 0.5 holds for frames 5 to 19 of every 20,
			// so it is visible 15 frames in 20.
			if ((!Map.CurrentRoom.StartRoom && GameState.DemoMode == GameState.DemoModes.SpeedRun) ||
				(Map.CurrentRoom.Section.Theme.Name == Map.Theme.ThemeName.Kickstarter && (((GameState.CountFrames / 10f) % 2f) >= 0.5f)))
			{
				spriteBatch.DrawString(SfClassified, hours.ToString() + ":" + sMins + ":" + sSeconds, timerPos + new Vector2(0, -6), Color.White);
			}
			
			spriteBatch.End();

            graphicsDevice.SetRenderTarget(rtFullRes);
			graphicsDevice.Clear(Color.Transparent);
			// Both modes stretch the 432x240 image to the back buffer size. Smooth mode builds a
			// pixel-space orthographic matrix and tells the xbr effect the source texture size.
			switch (renderMode)
			{
				case RenderMode.Pixel:
					spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
					break;
				case RenderMode.Smooth:
					Matrix matrixTransform = Matrix.CreateOrthographicOffCenter(0, gdm.PreferredBackBufferWidth, gdm.PreferredBackBufferHeight, 0, 0f, 1f);
					effectXbr.Parameters["matrixTransform"].SetValue(matrixTransform);
					effectXbr.Parameters["textureSize"].SetValue(new Vector2(432, 240));
					spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, effectXbr);
					break;
			}
			spriteBatch.Draw(rtRendered, new Rectangle(0, 0, gdm.PreferredBackBufferWidth, gdm.PreferredBackBufferHeight), null, Color.White, 0,
				Vector2.Zero, SpriteEffects.None, 0);
			spriteBatch.End();


			graphicsDevice.SetRenderTarget(rtInterfaceFullRes);
			graphicsDevice.Clear(Color.Transparent);
			switch (renderMode)
			{
				case RenderMode.Pixel:
					spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
					break;
				case RenderMode.Smooth:
					Matrix matrixTransform = Matrix.CreateOrthographicOffCenter(0, gdm.PreferredBackBufferWidth, gdm.PreferredBackBufferHeight, 0, 0f, 1f);
					effectXbr.Parameters["matrixTransform"].SetValue(matrixTransform);
					effectXbr.Parameters["textureSize"].SetValue(new Vector2(432, 240));
					spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, effectXbr);
					break;
			}
			spriteBatch.Draw(rtInterfaceRendered, new Rectangle(0, 0, gdm.PreferredBackBufferWidth, gdm.PreferredBackBufferHeight), null, Color.White, 0,
				Vector2.Zero, SpriteEffects.None, 0);
			spriteBatch.End();

			// From here on the drawing goes to the back buffer.
			graphicsDevice.SetRenderTarget(null);
			graphicsDevice.Clear(Color.Black);

			effectWater.Parameters["fTimer"].SetValue(waterCount);
			effectWater.Parameters["maskTexture"].SetValue(rtWater);
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, effectWater);
            // Drawn about its centre at the back buffer centre, so titleSafe zooms in or out
            // around the middle of the screen.
            spriteBatch.Draw(rtFullRes, new Vector2(gdm.PreferredBackBufferWidth / 2, gdm.PreferredBackBufferHeight / 2), null, Color.White, 0,
                new Vector2(rtFullRes.Width / 2, rtFullRes.Height / 2), 1f + titleSafe, SpriteEffects.None, 0);
            SpriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null);
            // The interface is drawn with the same centre, origin and zoom as the world image, so
            // the two stay aligned. Both targets share one size, so the rtFullRes origin fits this
            // draw as well.
            spriteBatch.Draw(rtInterfaceFullRes, new Vector2(gdm.PreferredBackBufferWidth / 2, gdm.PreferredBackBufferHeight / 2), null, Color.White, 0,
                new Vector2(rtFullRes.Width / 2, rtFullRes.Height / 2), 1f + titleSafe, SpriteEffects.None, 0);
            spriteBatch.End();

            // Starts a new map after the death frame has been presented to the back buffer.
            if (GameState.Quinn.Health == 0)
            {
                Map.NewMap();
            }

            // Uses the flag RenderScreen set this frame. The mask is applied through the mask
            // effect and scaled from the top-left corner by scale + titleSafe.
            if (hasFadeMask)
            {
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null);
                effectMask.CurrentTechnique.Passes[0].Apply();
                spriteBatch.Draw(rtFadeMask, Vector2.Zero, null, Color.White, 0, Vector2.Zero, scale + titleSafe, SpriteEffects.None, 0);
                spriteBatch.End();
            }
        }

		/// <summary>
		/// Resets the flash mode to 0 and applies the pass. A fresh batch then starts in Normal
		/// mode, so SetFlash does nothing for Normal sprites.
		/// </summary>
		public static void BeginFlash()
		{
			effectFlash.Parameters["mode"].SetValue(0);
			effectFlash.CurrentTechnique.Passes[0].Apply();
		}

		/// <summary>
		/// Changes the flash mode mid-batch. Because the batch is Deferred, effect parameters are
		/// read when it ends. So on a mode change it ends the batch, flushing earlier sprites with
		/// the old mode, begins a new one and sets the new mode. An unchanged mode costs nothing.
		/// </summary>
		public static void SetFlash(SpriteBatch sb, Effect effect, DrawMode drawMode)
		{
			int mode;

            switch (drawMode)
            {
                case DrawMode.Flash:
                    mode = 1;
                    break;
                case DrawMode.Freeze:
                    mode = 2;
                    break;
                case DrawMode.Electric:
                    mode = 3;
                    break;
				default:
					mode = 0;
					break;
            }

            if (effectFlash.Parameters["mode"].GetValueInt32() != mode)
            {
                sb.End();
                BeginRenderScreenSpriteBatch(sb, effect);
                effectFlash.Parameters["mode"].SetValue(mode);

				if (drawMode == DrawMode.Electric)
				{
					// Offset and flash step every 5 frames. For example, CountFrames = 12 gives
					// offset 2 * 50 = 100 and flash 0, and frames 15 to 19 give flash 1.
					effectFlash.Parameters["electricOffset"].SetValue((int)(GameState.CountFrames / 5) * 50);
					effectFlash.Parameters["electricFlash"].SetValue(((int)(GameState.CountFrames / 5f) % 2) == 0 ? 0 : 1);
				}
                effectFlash.CurrentTechnique.Passes[0].Apply();
            }
        }

		/// <summary>
		/// Plain batch with no effect, used for the smoke layer.
		/// </summary>
		private static void BeginRenderScreenSpriteBatch(SpriteBatch sb)
		{
			sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
		}

		private static void BeginRenderScreenSpriteBatch(SpriteBatch sb, Effect effect)
		{
			sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, null, effect);
		}

		/// <summary>
		/// Same restart scheme as SetFlash, for the invert effect's two flags. The batch restarts
		/// if either flag differs from the value currently set.
		/// </summary>
		public static void SetInvert(SpriteBatch sb, Effect effect, bool active, bool shadeRed)
		{
			bool restart = false;

			if (effectInvert.Parameters["shadeRed"].GetValueBoolean() != shadeRed)
				restart = true;
			if (effectInvert.Parameters["r"].GetValueBoolean() != active)
				restart = true;

			if (restart)
			{
				sb.End();
				BeginRenderScreenSpriteBatch(sb, effect);
				effectInvert.Parameters["shadeRed"].SetValue(shadeRed);
				effectInvert.Parameters["r"].SetValue(active);
				effectInvert.CurrentTechnique.Passes[0].Apply();
			}
		}

		/// <summary>
		/// Aligns on x only. The offset is truncated before the final rounding. For example,
		/// centring text 101 pixels wide shifts left by 50.
		/// </summary>
		public static void DrawString(SpriteBatch spriteBatch, SpriteFont spriteFont, string text, Vector2 pos, TextAlign textAlign, Color color)
		{
			if (textAlign == TextAlign.Center)
				pos.X -= (int)(spriteFont.MeasureString(text).X / 2);
			else if (textAlign == TextAlign.Right)
				pos.X -= (int)spriteFont.MeasureString(text).X;
			spriteBatch.DrawString(spriteFont, text, CMath.RoundVector(pos), color);
		}

		/// <summary>
		/// Routes the sprite by its own Layer into this frame's queue. Its Layer must be set before
		/// this call, and it must not be None.
		/// </summary>
		public static void AddSprite(Sprite sprite)
		{
			spritesToDraw[sprite.Layer].Add(sprite);
		}
	}
}

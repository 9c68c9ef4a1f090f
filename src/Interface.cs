/*
 * Runs the game's screen-space overlay: it tracks which of four modes is active, plays the title
 * intro, and each frame updates and draws the HUD, the feather ring, the perk-placement flow,
 * dialogue and HUD explosions. Update and Draw share static state, chiefly the mode, the
 * titleFadeIn frame counter and the explosions list, and Init must run first because it builds the
 * sub-components and that list. NewPerkSelection moves a newly gained perk into a chosen HUD slot
 * or the bin, then hands it to the player and returns to gameplay. FeatherRing opens a radial
 * selector around the player while Feathers is held, or briefly after a quick-switch tap, and
 * commits the chosen attack type as it closes or while the quick switch holds it open.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Eagle_Island
{
	static class Interface
	{
		/// <summary>
		/// Flipped by the HUD action in Update; when false, DrawGame skips every HUD element except
		/// the feather ring.
		/// </summary>
		static public bool Visible { get { return visible; } }

		static Modes mode;
		static bool visible;

		public enum Modes
		{
			Title,
			Gameplay,
			PlacePerk,
			Dialogue,
		}

		public static Modes Mode{ get { return mode; } }
		public static bool InGameMode { get { return mode == Modes.Gameplay; } }
		/// <summary>
		/// Depends only on the dialogue and ring state, not on mode, so controls can be locked
		/// during gameplay.
		/// </summary>
		public static bool DisableControls { get { return Dialogue.Open || FeatherRing.Open; } }

		/// <summary>
		/// SetTitleMode(false) leaves titleFadeIn at its default 0, so the game starts on the
		/// controls screen and waits for a button before the intro plays.
		/// </summary>
		public static void Init()
		{
			FeatherRing.Init();
			ChatterMaster.Init();
			Dialogue.Init();
			NewPerkSelection.Init();
			explosions = new List<Explosion> ();
			visible = true;
			SetTitleMode (false);
		}

		/// <summary>
		/// With skipIntro the counter jumps to 800, past the 500 and 700 thresholds, so the
		/// demo-mode chooser and start prompt appear at once with the title song; without it
		/// titleFadeIn keeps its current value.
		/// </summary>
		public static void SetTitleMode(bool skipIntro)
		{
			mode = Modes.Title;
			Audio.StopSong (true);

			if (skipIntro) {
				Audio.PlaySong ("title");
				titleFadeIn = 800;
			}
		}

		public static void SetGameplayMode()
		{
			mode = Modes.Gameplay;
		}

		public static void SetDialogueMode()
		{
			mode = Modes.Dialogue;
		}

		/// <summary>
		/// 0 means the controls screen is shown; once the intro starts, UpdateTitle adds one every
		/// frame and DrawTitle times each fade from it.
		/// </summary>
		static int titleFadeIn;

		/// <summary>
		/// NewPerkSelection must already hold a perk from SetPerk, because its Update uses that
		/// perk on every frame while active.
		/// </summary>
		public static void SetPlacePerkMode(Perk perk)
		{
			mode = Modes.PlacePerk;
			NewPerkSelection.BeginNewPerk ();
		}

		public static List<Explosion> explosions;

		/// <summary>
		/// The feather ring only advances during unpaused gameplay, while perk selection and
		/// dialogue update in every mode so their slide animations finish. Explosions are pruned
		/// after the loop, since removing items inside a foreach would throw.
		/// </summary>
		public static void Update()
		{
			if (mode == Modes.Title)
				UpdateTitle ();

			if (Input.Tap (Input.Actions.HUD, true))
				visible = !visible;

			switch (mode) {
			case Modes.Gameplay:
				if (Pause.IsPaused)
					break;

				FeatherRing.Update ();
				break;
			}

			NewPerkSelection.Update ();
			Dialogue.Update ();

			NewPerkSelection.SpriteUpdate ();

			foreach (Explosion e in explosions)
				e.Update ();
			explosions.RemoveAll (e => e.ToRemove);
		}

		static void UpdateTitle()
		{
			// Keeps the game timer at zero for as long as the title is up.
			GameState.Timer = 0;

			// From the controls screen any of five actions starts the title song and sets the
			// counter to 1, which starts the intro.
			if (titleFadeIn == 0)
			{
				if (Input.Tap (Input.Actions.Pause, true) ||
					Input.Tap (Input.Actions.Menu, true) ||
					Input.Tap (Input.Actions.Jump, true) ||
					Input.Tap (Input.Actions.Attack, true) ||
					Input.Tap (Input.Actions.Feathers, true)) {
					Audio.PlaySong ("title");
					titleFadeIn = 1;
				}
			}

			if (titleFadeIn > 0)
				titleFadeIn++;

			// While no fade-out is running, input is read. Once the map fade reaches full, a new
			// map is built and gameplay begins.
			if (!Map.FadeOut)
			{
				// Reset works at any point in the intro and stops the song with true, while
				// leaving from the menu after frame 500 passes false.
				if (Input.Tap (Input.Actions.Reset))
				{
					Map.FadeOut = true;
					Audio.StopSong (true);
				}

				// After frame 500 the demo mode can be chosen with Left and Right. Before that,
				// Pause or Menu skips ahead to frame 800.
				if (titleFadeIn > 500)
				{
					if (Input.Tap (Input.Actions.Pause, true) ||
						Input.Tap (Input.Actions.Menu) ||
						Input.Tap (Input.Actions.Reset)) {
						Map.FadeOut = true;
						Audio.StopSong (false);
					}

					if (Input.Tap (Input.Actions.Left, true))
						GameState.ToggleDemoMode (true);
					if (Input.Tap (Input.Actions.Right, true))
						GameState.ToggleDemoMode (false);
				} else if (Input.Tap (Input.Actions.Pause, true) || Input.Tap (Input.Actions.Menu, true))
					titleFadeIn = 800;
			} else if (Map.Fade >= 1)
			{
				// FeatherRing and the HUD only start updating here, after the new map exists.
				Map.NewMap ();
				SetGameplayMode ();
				Map.FadeOut = false;
			}
		}

		public static void AddHealthExplosion()
		{
			// The fixed HUD position (15, 11) lies over the health jug, which is drawn at (7, 4).
			explosions.Add (new Explosion (Explosion.Type.HealthBreak, new Vector2(15, 11), Map.CurrentRoom));
			Audio.Play ("interface_healthbreak");
		}

		/// <summary>
		/// Returns the x of the first perk slot by centring the perk row on a point offset from the
		/// gem bar. Example: 3 gems and 3 perks give 106 px of bar, a middle of 216 + 53 - 36 =
		/// 233, and 233 - 31 + 5 = 207.
		/// </summary>
		static int PosOfFirstPerk()
		{
			// Falls back to one gem and one perk when no player exists yet.
			int gemsOnHud = GameState.Quinn != null ? GameState.Quinn.TotalMaxGems : 1;
			int maxPerks = GameState.Quinn != null ? GameState.Quinn.MaxPerks : 1;
			int middleScreen = 216;
			int hudWidthPerks = 10 * gemsOnHud + 76;
			int hudPerksMiddle = middleScreen + hudWidthPerks / 2 - 36;

			float sliderPos = maxPerks / 2f;
			return hudPerksMiddle - (int)(sliderPos * 21) + 5;
		}

		public static void Draw(GameTime gameTime)
		{
			if (mode == Modes.Title) {
				DrawTitle ();
				return;
			}

			DrawGame (gameTime);
		}

		static void DrawTitle()
		{
			// The title screen is drawn into the interface render target, cleared to transparent
			// first.
			Graphics.GraphicsDevice.SetRenderTarget (Graphics.RtInterface);
			Graphics.GraphicsDevice.Clear (Color.Transparent);
			var sb = Graphics.SpriteBatch;

			sb.Begin (SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, null);

			// A counter of 0 shows the static controls reference.
			if (titleFadeIn == 0)
			{
				Graphics.DrawString (sb, Graphics.SfClassified, "Eagle Island alpha tech-demo v0.0.117", new Vector2 (16, 16), Graphics.TextAlign.Left, Color.White);

				Graphics.DrawString (sb, Graphics.SfClassified, "Keyboard Controls", new Vector2 (16, 56), Graphics.TextAlign.Left, Color.White);
				Graphics.DrawString (sb, Graphics.SfClassified, "    X: Jump   C: Attack  Z: Switch Feather", new Vector2 (16, 76), Graphics.TextAlign.Left, Color.White);
				Graphics.DrawString (sb, Graphics.SfClassified, "    A and D: Quick Switch Feather", new Vector2 (16, 96), Graphics.TextAlign.Left, Color.White);
				Graphics.DrawString (sb, Graphics.SfClassified, "    Enter: Map   Esc: Menu", new Vector2 (16, 116), Graphics.TextAlign.Left, Color.White);

				Graphics.DrawString (sb, Graphics.SfClassified, "Gamepad Controls", new Vector2 (16, 152), Graphics.TextAlign.Left, Color.White);
				Graphics.DrawString (sb, Graphics.SfClassified, "    A: Jump   X: Attack  B: Switch Feather", new Vector2 (16, 172), Graphics.TextAlign.Left, Color.White);
				Graphics.DrawString (sb, Graphics.SfClassified, "    Shoulder Buttons: Quick Switch Feather", new Vector2 (16, 192), Graphics.TextAlign.Left, Color.White);
				Graphics.DrawString (sb, Graphics.SfClassified, "    Y: Map   Start: Menu", new Vector2 (16, 212), Graphics.TextAlign.Left, Color.White);
			} else {
				// The presenter line fades in over frames 0 to 50, holds until 300, then fades out
				// by 350; at frame 325 its alpha is (350 - 325) / 50 = 0.5.
				if (titleFadeIn < 50)
					Graphics.DrawString (sb, Graphics.SfClassified, "Melsarix presents", new Vector2 (216, 110), Graphics.TextAlign.Center, Color.Lerp (Color.Transparent, Color.White, titleFadeIn / 50f));
				else if (titleFadeIn < 300)
					Graphics.DrawString (sb, Graphics.SfClassified, "Melsarix presents", new Vector2 (216, 110), Graphics.TextAlign.Center, Color.White);
				else if (titleFadeIn < 350)
					Graphics.DrawString (sb, Graphics.SfClassified, "Melsarix presents", new Vector2 (216, 110), Graphics.TextAlign.Center, Color.Lerp (Color.Transparent, Color.White, (350 - titleFadeIn) / 50f));

				// MathHelper.SmoothStep clamps its amount to [0, 1], so the logo stays off-screen
				// at -150 until frame 400, slides to y = 4 by frame 600, and then bobs 2 px on a
				// sine. The backdrop fades in over the same frames 400 to 600.
				float titleHeight = MathHelper.SmoothStep(-150, 4, titleFadeIn / 200f-2);
				if (titleHeight >= 4)
					titleHeight += (float)System.Math.Sin (titleFadeIn / 35f) * 2;
				sb.Draw (Graphics.Textures ["interface"], new Vector2 (0, 0), new Rectangle (0, 496, 432, 240), Color.Lerp (Color.Transparent, Color.White, titleFadeIn / 200f - 2));
				sb.Draw (Graphics.Textures["interface"], new Vector2 (40, titleHeight), new Rectangle (0, 496 + 240, 353, 128), Color.White);

				// Their alphas use (titleFadeIn - 600) / 50, so these lines fade in over frames
				// 600 to 650, and the last one over 650 to 700.
				if (titleFadeIn > 500)
				{
					string demoModeName = "";
					switch (GameState.DemoMode)
					{
					case GameState.DemoModes.Normal:
						demoModeName = "Standard Demo";
						break;
					case GameState.DemoModes.Challenge:
						demoModeName = "Challenge Mode";
						break;
					case GameState.DemoModes.SpeedRun:
						demoModeName = "Seeded Speed Run Mode";
						break;
					}
					// titleFadeIn / 20 % 2 exceeds 0.5 when the frame mod 40 is above 10, so the
					// arrows show for 30 of every 40 frames.
					if (titleFadeIn / 20f % 2 > 0.5f)
						demoModeName = "< " + demoModeName + " >";

					Graphics.DrawString (sb, Graphics.SfClassified, demoModeName, new Vector2 (216, 180), Graphics.TextAlign.Center, Color.Lerp (Color.Transparent, Color.White, (titleFadeIn - 600) / 50f));
					Graphics.DrawString (sb, Graphics.SfClassified, "Copyright 2017 Melsarix", new Vector2 (216, 200), Graphics.TextAlign.Center, Color.Lerp (Color.Transparent, Color.White, (titleFadeIn - 600) / 50f));
					Graphics.DrawString (sb, Graphics.SfClassified, "melsarix.example/kickstarter", new Vector2 (216, 220), Graphics.TextAlign.Center, Color.Lerp (Color.Transparent, Color.White, (titleFadeIn - 650) / 50f));
				}

				if (titleFadeIn > 700)
				{
					// The cosine has a period of about 314 frames. Its sign picks the text and its
					// absolute value sets the alpha, so each switch happens while the text is
					// fully transparent.
					string pressStart = Math.Cos (titleFadeIn / 50f) < 0 ? "Alpha Tech Demo" : "Press Start or Enter";
					Graphics.DrawString (sb, Graphics.SfClassified, pressStart, new Vector2 (216, 150), Graphics.TextAlign.Center, Color.Lerp (Color.Transparent, Color.White, (float)Math.Abs(Math.Cos (titleFadeIn / 50f))));
				}
			}

			sb.End ();
		}

		/// <summary>
		/// The minimap and the pause map are rendered to their own targets before the interface
		/// target is bound. The HUD is then drawn into the interface target, and the loading
		/// overlay last.
		/// </summary>
		static void DrawGame(GameTime gameTime)
		{
			var sb = Graphics.SpriteBatch;

			Map.RenderMiniMap ();
			Pause.RenderMap (sb);

			for (int i = 0; i < 1; i++) {
				Graphics.GraphicsDevice.SetRenderTarget (i == 0 ? Graphics.RtInterface : Graphics.RtWater);
				if (i == 0)
					Graphics.GraphicsDevice.Clear (Color.Transparent);
				sb.Begin (SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, null);

				// FeatherRing.Draw is outside this check, so the ring still draws when the HUD is
				// hidden.
				if (Visible) {
					Color mask = i == 0 ? Color.White : Color.Black;

					sb.Draw (Graphics.Textures ["interface"], new Vector2 (1, 1), new Rectangle (0, 288, 37, 48), mask);

					// Draw slots
					sb.Draw (Graphics.Textures ["interface"], new Vector2 (38, 1), new Rectangle (37, 288, (GameState.Quinn.TotalMaxGems - 1) * 10, 18), mask);
					// The slot strip's source width is (TotalMaxGems - 1) * 10, and the end cap
					// sits right after it. Example: 4 gems give a 30 px strip and a cap at x = 68.
					sb.Draw (Graphics.Textures ["interface"], new Vector2 (38 + (GameState.Quinn.TotalMaxGems - 1) * 10, 1), new Rectangle (127, 288, 49, 18), mask);

					// Draw red jug
					sb.Draw (Graphics.Textures ["interface"], new Vector2 (7, 4), new Rectangle (195 + (GameState.Quinn.Health - 1) * 19, 288 + (GameState.CountFrames / 4 % 5 == 0 ? 18 : 0), 19, 18), mask);

					// Draw gems
					if (i == 0)
						for (int g = 0; g < GameState.Quinn.Gems; g++)
							sb.Draw (Graphics.Textures ["interface"], new Vector2 (40 + g * 10, 5), new Rectangle (48, 272, 9, 9), Color.White);

					// Maps ComboTimer to a 16 px icon frame: a timer of 0.35 gives 9 - 3 = 6, 0
					// gives 9, and 1.0 gives -1, which is clamped to frame 0.
					int comboIndex = 9 - (int)(GameState.Chickie.ComboTimer * 10f);
					if (comboIndex == -1)
						comboIndex = 0;
					sb.Draw (Graphics.Textures ["interface"], new Vector2 (19, 29), new Rectangle (96 + (comboIndex) * 16, 256, 16, 16), mask);

					// The multiplier appears only for combos above 1 and is drawn twice, with a
					// dark copy one pixel lower as a shadow. It dims once the timer has run out.
					if (i == 0 && GameState.Chickie.LastCombo > 1) {
						Color c = GameState.Chickie.ComboTimer > 0 ? Color.White : new Color (152, 99, 99);
						Graphics.DrawString (sb, Graphics.SfSilkScreen, "x" + GameState.Chickie.LastCombo.ToString (), new Vector2 (5, 31), Graphics.TextAlign.Left, new Color (48, 25, 59));
						Graphics.DrawString (sb, Graphics.SfSilkScreen, "x" + GameState.Chickie.LastCombo.ToString (), new Vector2 (5, 30), Graphics.TextAlign.Left, c);
					}

					int perkStart = PosOfFirstPerk ();
					// Re-seeding with a constant every frame gives each slot the same 0 to 2 px
					// jitter each time, so the row looks uneven but never flickers.
					Random rnd = new Random (2);
					int count = 0;
					int prevBounce = 0;

					// Runs to MaxPerks inclusive, so Perks needs at least MaxPerks + 1 entries.
					// The last index gets no frame, but a perk stored there is still drawn.
					for (int slot = 0; slot < GameState.Quinn.MaxPerks + 1; slot++) {
						int bounce = GameState.Quinn.Perks [slot] != null ? (int)GameState.Quinn.Perks [slot].BounceDown : 0;
						var perkOff = new Vector2 (perkStart + slot * 22, 1);
						var pos = perkOff + new Vector2 (0, rnd.Next (3) + bounce);

						if (slot == 0)
							sb.Draw (Graphics.Textures ["interface"], new Vector2 (perkStart - 9, bounce / 2), new Rectangle (24, 256, 9, 18), mask);

						// count cycles 0, 1, 2 and so picks one of three frame graphics, 32 px
						// apart. Each connector sits at the average of its two neighbours' bounce.
						if (slot < GameState.Quinn.MaxPerks) {
							sb.Draw (Graphics.Textures ["interface"], pos, new Rectangle (count * 32, 224, 21, 26), mask);
							if (slot > 0)
								sb.Draw (Graphics.Textures ["interface"], perkOff + new Vector2 (-1, 11 + bounce / 2 + prevBounce / 2), new Rectangle (21, 256, 1, 4), mask);
						}

						// Perk positions are set here from the HUD layout on every draw, centred
						// in their frames by (11, 12).
						if (i == 0 && GameState.Quinn.Perks [slot] != null) {
							GameState.Quinn.Perks [slot].SetPos (pos + new Vector2 (11, 12));
							GameState.Quinn.Perks [slot].Draw (sb, true);
						}

						count++;
						if (count == 3)
							count = 0;

						prevBounce = bounce;
					}
					// Drawn in a second pass so that, with deferred sorting, every effect is
					// layered over all the slot frames and icons.
					for (int slot = 0; slot < GameState.Quinn.MaxPerks; slot++)
						if (i == 0 && GameState.Quinn.Perks [slot] != null)
							GameState.Quinn.Perks [slot].DrawEffect (sb);

					Pause.Draw (gameTime, sb, i == 0);

					// The minimap sits flush with the right edge of the 432 px view; it and its
					// border are tinted grey while paused.
					if (i == 0) {
						sb.Draw (
							Map.RtMiniMap,
							new Vector2 (432 - Map.RtMiniMap.Width, 0),
							Pause.IsPaused ? Color.Gray : Color.White);

						Map.MapBorder.SetColor (Pause.IsPaused ? Color.Gray : Color.White);
						Map.MapBorder.Draw (sb, false, i == 0);
					}

					NewPerkSelection.Draw (sb, i == 0);

					// Keys
					for (int k = 0; k < GameState.Quinn.Keys; k++)
						sb.Draw (Graphics.Textures ["a"], new Vector2 (320 - k * 6, 0), new Rectangle (880, 0, 16, 16), mask);

					foreach (Explosion e in explosions)
						e.Draw (sb, false);

					// Coins
					if (i == 0) {
						// The coin count is right-aligned just past the gem bar, with a dark copy
						// one pixel lower as a shadow.
						Graphics.DrawString (sb, Graphics.SfSilkScreen, GameState.Quinn.Coins.ToString (), new Vector2 (GameState.Quinn.TotalMaxGems * 10 + 73, 7), Graphics.TextAlign.Right, new Color (48, 25, 59));
						Graphics.DrawString (sb, Graphics.SfSilkScreen, GameState.Quinn.Coins.ToString (), new Vector2 (GameState.Quinn.TotalMaxGems * 10 + 73, 6), Graphics.TextAlign.Right, Color.White);
					}

					Dialogue.Draw (sb, i == 0);
				}
				FeatherRing.Draw (sb);

				sb.End ();
			}

			// Called after the batch has ended, so it is not part of the HUD batch.
			Graphics.DrawLoading ();
		}

		public static class NewPerkSelection
		{
			static bool justAKey;

			static Perk newPerk;
			static bool active;
			static bool selected;
			static float lerpBin;
			/// <summary>
			/// -1 means no empty slot is chosen, -2 means the bin left of the row, and 0 or more is
			/// a perk slot index.
			/// </summary>
			static int newPerkSlot;
			/// <summary>
			/// Progress from 0 to 1 of the rise and drop played after a slot is confirmed.
			/// </summary>
			static float lerpSelectedUp;
			static float lerpSelectedDown;
			static Sprite spriteArrow, spriteBin;

			public static void Init()
			{
				spriteArrow = new Sprite (new Rectangle (432, 16, 16, 16), false, Graphics.Layer.Interface, Graphics.Textures ["interface"], false);
				spriteBin = new Sprite (new Rectangle (64, 256, 32, 32), false, Graphics.Layer.Interface, Graphics.Textures ["interface"], false);
			}

			/// <summary>
			/// Places the spinning perk at the player's screen position (world minus camera).
			/// Because active is false, the bin stays hidden until BeginNewPerk runs.
			/// </summary>
			public static void SetPerk(Perk perk)
			{
				active = false;
				newPerk = perk;
				newPerk.SetAnimationHorizontalSpin ();
				newPerk.SetPos (GameState.Quinn.Pos + new Vector2(-16, -16) - Camera.Pos);
			}

			public static void ExplainPerk(Perk perk)
			{
				Dialogue.SayOnce (perk.Description);
			}

			/// <summary>
			/// Selects the first empty slot; if every slot is full, newPerkSlot stays -1 and
			/// confirming only plays the error sound.
			/// </summary>
			public static void BeginNewPerk()
			{
				selected = false;
				active = true;
				lerpSelectedUp = 0;
				lerpSelectedDown = 0;
				newPerkSlot = -1;

				for (int p = 0; p < GameState.Quinn.MaxPerks; p++)
					if (GameState.Quinn.Perks [p] == null) {
						newPerkSlot = p;
						return;
					}
			}

			/// <summary>
			/// Moves a third of the remaining distance each call, so calling it every frame eases
			/// the perk in. Example: x = 100 toward 160 gives 120, then about 133.3. For slot -2
			/// the target is the first slot minus 33, which is where the bin sits.
			/// </summary>
			public static float GetPerkX()
			{
				float slotCenterX = PosOfFirstPerk () + 11 + newPerkSlot * 22;
				return newPerk.Pos.X + (slotCenterX - newPerk.Pos.X) / 3;
				
			}
			public static float GetPerkY()
			{
				// Eases toward y = 45 in the same way as GetPerkX.
				return newPerk.Pos.Y + ((45 - newPerk.Pos.Y) / 3);
			}

			public static void SpriteUpdate()
			{
				
				if (newPerk != null)
					newPerk.Update ();
			}

			/// <summary>
			/// lerpBin moves 0.05 per frame, so the bin takes 20 frames to slide in or out, clamped
			/// to [0, 1].
			/// </summary>
			public static void Update()
			{
				if (!active)
				{
					if (lerpBin > 0)
						lerpBin -= 0.05f;
					if (lerpBin < 0)
						lerpBin = 0;
				} else
				{
					if (lerpBin < 1)
						lerpBin += 0.05f;
					if (lerpBin > 1)
						lerpBin = 1;

					if (!selected)
					{
						newPerk.SetAnimationNormal ();

						// Left from slot 0 jumps past -1 to the bin at -2, and Right from -1 or -2
						// lands on slot 0. Right stops at MaxPerks - 1.
						if (newPerkSlot > -2 && Input.Tap (Input.Actions.Left, true))
						{
							newPerkSlot--;
							if (newPerkSlot == -1)
								newPerkSlot = -2;
							Audio.Play ("interface_change");
						}
						if (newPerkSlot < GameState.Quinn.MaxPerks - 1 && Input.Tap (Input.Actions.Right, true))
						{
							newPerkSlot++;
							if (newPerkSlot == -1)
								newPerkSlot = 0;
							Audio.Play ("interface_change");
						}

						newPerk.SetPos (new Vector2 (GetPerkX (), GetPerkY ()));

						if (Input.Tap (Input.Actions.Jump, true) || Input.Tap (Input.Actions.Attack, true))
							SelectSlot ();

						// The arrow bobs above the perk, driven by a frame counter that keeps
						// running while paused.
						spriteArrow.SetPos (newPerk.Pos + new Vector2 (0, -13 + (float)System.Math.Sin (GameState.CountFramesAndPaused / 6f)));
					} else
					{
						// The perk rises from y = 40 to -2 over 25 frames. It then drops over 13
						// frames, but the amount is halved and so only reaches about 0.52, leaving
						// it near y = 14.
						if (lerpSelectedUp < 1)
						{
							lerpSelectedUp += 0.04f;
						
							newPerk.SetPos (new Vector2 (GetPerkX (), MathHelper.SmoothStep (40, -2, lerpSelectedUp)));
						} else if (lerpSelectedDown < 1)
						{
							lerpSelectedDown += 0.08f;

							newPerk.SetPos (new Vector2 (GetPerkX (), MathHelper.SmoothStep (-2, 28, lerpSelectedDown * 0.5f)));
						} else
						{
							// The chosen slot is handed to GainPerk, -2 included when the bin was
							// picked, and then gameplay resumes.
							active = false;
							GameState.Quinn.GainPerk (newPerk, newPerkSlot);
							newPerk = null;
							Interface.SetGameplayMode ();
						}
					}
				}

				// The bin sits 34 px left of the first slot and jiggles on a sine while it is the
				// chosen target. lerpBin slides it between y = -32 and 16.
				spriteBin.SetPos (new Vector2 (PosOfFirstPerk () - 34 + (newPerkSlot == -2 ? ((float)System.Math.Sin (GameState.CountFramesAndPaused / 3)) : 0), MathHelper.SmoothStep (-32, 16, lerpBin)));
			}

			/// <summary>
			/// Only -1 is rejected, so the bin at -2 is a valid choice.
			/// </summary>
			static void SelectSlot()
			{
				if (newPerkSlot != -1)
				{
					selected = true;
					Audio.Play ("interface_flipperk");
					newPerk.SetAnimationVerticalSpin ();
				} else
					Audio.Play ("interface_feathererror");
			}

			/// <summary>
			/// With false, the bin and arrow are tinted black; the arrow is hidden once a slot has
			/// been confirmed.
			/// </summary>
			public static void Draw(SpriteBatch sb, bool graphicsOrWaterMask)
			{
				spriteBin.SetColor (graphicsOrWaterMask ? Color.White : Color.Black);
				spriteBin.Draw (sb, false);

				if (newPerk != null)
				{
					if (!selected) {
						spriteArrow.SetColor (graphicsOrWaterMask ? Color.White : Color.Black);
						spriteArrow.Draw (sb, false); 
					}

					newPerk.Draw (sb, graphicsOrWaterMask);
				}
			}

		}

		public static class FeatherRing
		{
			static bool open;

			public static bool Open { get { return open; } }

			/// <summary>
			/// Set when a quick-switch tap shows the ring without Feathers held; it clears once
			/// forceOpenForToggleTime runs out.
			/// </summary>
			static bool forceOpenForToggle;
			static AttackType selected;
			/// <summary>
			/// Ring position as an unbounded integer; SetSelectedFeatherIndex wraps it into range,
			/// and actualNotch eases toward it for drawing.
			/// </summary>
			static int notch;

			static Dictionary<AttackType, Sprite> feathers;

			static Vector2 openPos;
			static int oldSelectedFeatherIndex;
			static int selectedFeatherIndex;
			static List<Sprite> selectedFeathers;

			/// <summary>
			/// Reset to 25 on every open frame, then counted down after closing, so the ring keeps
			/// being positioned while it animates shut.
			/// </summary>
			static int openCoolDown;

			static float actualNotch;

			static Sprite box;
			static float openLerp;

			/// <summary>
			/// Drops 0.02 per update while the toggle holds the ring open, so that state lasts
			/// about 50 updates.
			/// </summary>
			static float forceOpenForToggleTime;
			/// <summary>
			/// Signed countdown until a queued notch step: positive steps up, negative steps down,
			/// and the step happens when it reaches ±1.
			/// </summary>
			static int forceOpenForToggleDelay;

			public static void Init()
			{
				box = new Sprite (new Rectangle (970, 32, 22, 22), true, Graphics.Layer.None);

				feathers = new Dictionary<AttackType, Sprite> ();
				// Update and the ring layout both index feathers by enumerating this dictionary,
				// so its entry order decides which feather each notch selects.
				feathers.Add (AttackType.Normal, new Sprite (new Rectangle (32*31, 32, 16, 16), true, Graphics.Layer.None));
				feathers.Add (AttackType.Lightning, new Sprite (new Rectangle (32*31, 48, 16, 16), true, Graphics.Layer.None));
				feathers.Add (AttackType.Fire, new Sprite (new Rectangle (32*31, 64, 16, 16), true, Graphics.Layer.None));
				feathers.Add (AttackType.Ice, new Sprite (new Rectangle (32*31, 80, 16, 16), true, Graphics.Layer.None));

				// Indexed by selectedFeatherIndex in Draw to show the committed feather above the
				// player.
				selectedFeathers = new List<Sprite> ();
				selectedFeathers.Add (new Sprite(new Rectangle(32*31, 32, 16, 16), true, Graphics.Layer.None));
				selectedFeathers.Add (new Sprite(new Rectangle(32*31, 48, 16, 16), true, Graphics.Layer.None));
				selectedFeathers.Add (new Sprite(new Rectangle(32*31, 64, 16, 16), true, Graphics.Layer.None));
				selectedFeathers.Add (new Sprite(new Rectangle(32*31, 80, 16, 16), true, Graphics.Layer.None));
				selectedFeathers.Add (new Sprite(new Rectangle(32*31, 96, 16, 16), true, Graphics.Layer.None));

				// A centred origin makes each position the centre of a 16 px feather on the
				// circle.
				foreach (var f in feathers)
					f.Value.SetOrigin (new Vector2 (8));
			}

			public static void Update()
			{
				bool wasOpen = open || forceOpenForToggle;

				// Holding Feathers opens the ring only in gameplay, only while not throwing, and
				// only when the toggle is not already forcing it open.
				open = !forceOpenForToggle && Input.Held (Input.Actions.Feathers) && Interface.InGameMode && !GameState.Chickie.Throwing;

				// A first quick-switch tap queues a delay of 4, so its notch step lands on the
				// fourth update counting this one, giving the ring time to open. Further taps
				// while it is already forced use 1 and step in this same update.
				if (!open && forceOpenForToggleDelay == 0)
				{
					if (Input.Tap(Input.Actions.ToggleLeft, true)) {
						SetSelectedFeatherIndex ();
						if (!forceOpenForToggle)
							forceOpenForToggleDelay = 4;
						else
							forceOpenForToggleDelay = 1;
						forceOpenForToggle = true;
						forceOpenForToggleTime = 1f;
						openCoolDown = 0;
						Audio.Play ("interface_feathertick");
					} else if (Input.Tap(Input.Actions.ToggleRight, true)) {
						SetSelectedFeatherIndex ();
						if (!forceOpenForToggle)
							forceOpenForToggleDelay = -4;
						else
							forceOpenForToggleDelay = -1;
						forceOpenForToggle = true;
						forceOpenForToggleTime = 1f;
						openCoolDown = 0;
						Audio.Play ("interface_feathertick");
					}
				}

				// On opening, the current index is saved so an unaffordable choice can be rolled
				// back.
				if (!wasOpen && (open || forceOpenForToggle))
					oldSelectedFeatherIndex = selectedFeatherIndex;

				// This commits on the frame a held ring closes, and on every frame the toggle
				// holds it open. Index 0 is always allowed; any other index needs at least one
				// gem, and without one the error sound plays and the notch snaps back.
				if (wasOpen && (!open || forceOpenForToggle))
				{
					SetSelectedFeatherIndex ();

					int count = 0;

					foreach (var kvp in feathers)
					{
						if (count == selectedFeatherIndex)
						{
							if (selected != kvp.Key)
							{
								if (selectedFeatherIndex == 0 || (selectedFeatherIndex > 0 && GameState.Quinn.Gems > 0))
								{	
									selected = kvp.Key;
									GameState.Chickie.SetNextType (kvp.Key);
								} else
								{
									Audio.Play ("interface_feathererror");
									selectedFeatherIndex = oldSelectedFeatherIndex;
									notch = oldSelectedFeatherIndex;
								}
							}
							break;
						}
						count++;
					}

					// When the time reaches zero the forced state ends, and the next update's
					// commit closes the ring.
					if (forceOpenForToggleTime > 0)
						forceOpenForToggleTime -= 0.02f;
					else
					{
						forceOpenForToggle = false;
						forceOpenForToggleTime = 0;
					}
				}

				// openLerp grows 0.1 per frame, so the ring opens in about 10 frames.
				if (open || forceOpenForToggle)
				{
					if (openLerp < 1)
						openLerp += 0.1f;
					else
						openLerp = 1;

					openCoolDown = 25;

					// Applies the queued step when the delay reaches ±1, then moves the delay
					// toward zero.
					if (forceOpenForToggleDelay > 0)
					{
						if (forceOpenForToggleDelay == 1)
							notch++;

						forceOpenForToggleDelay--;
					}

					if (forceOpenForToggleDelay < 0)
					{
						if (forceOpenForToggleDelay == -1)
							notch--;

						forceOpenForToggleDelay++;
					}
				} else if (!open && !forceOpenForToggle)
				{
					if (openLerp > 0)
						openLerp -= 0.1f;
					else
						openLerp = 0;

					if (openCoolDown > 0)
						openCoolDown--;
				}

				// While Feathers is held, both the direction keys and the quick-switch keys turn
				// the ring.
				if (open) {
					if (Input.Tap (Input.Actions.Left, true) || Input.Tap (Input.Actions.ToggleLeft, true)) {
						notch++;
						Audio.Play ("interface_feathertick");
					} else if (Input.Tap (Input.Actions.Right, true) || Input.Tap (Input.Actions.ToggleRight, true)) {
						notch--;
						Audio.Play ("interface_feathertick");
					}

					SetSelectedFeatherIndex ();
				}

				// The ring centre is the player centre kept 48 px inside the 432×240 view, blended
				// from the player by openLerp so the ring grows out from the player.
				if (openCoolDown > 0)
				{
					var clampedPos = GameState.Quinn.CenterPos;
					{
						if (clampedPos.X < Camera.Pos.X + 48) clampedPos.X = Camera.Pos.X + 48;
						if (clampedPos.Y < Camera.Pos.Y + 48) clampedPos.Y = Camera.Pos.Y + 48;
						if (clampedPos.X > Camera.Pos.X + 432 - 48) clampedPos.X = Camera.Pos.X + 432 - 48;
						if (clampedPos.Y > Camera.Pos.Y + 240 - 48) clampedPos.Y = Camera.Pos.Y + 240 - 48;
					}
					var lerpPos = Vector2.Lerp (GameState.Quinn.CenterPos, clampedPos, openLerp);

					box.SetPos (lerpPos + new Vector2 (-4, -40));

					// Feathers are spaced 2π/4 apart starting at π and rotated by the eased notch;
					// actualNotch = 1 adds -π/2. spinOffset and the 40 px radius both scale with
					// openLerp.
					float start = MathHelper.Pi;
					float startYOff = MathHelper.TwoPi * -(actualNotch / feathers.Count);
					float spinOffset = openLerp * 1.5f;

					foreach (var kvp in feathers) {
						var pos = CMath.SinCosPos (lerpPos, start + startYOff + spinOffset, openLerp * 40f);
						kvp.Value.SetPos (pos);

						start += MathHelper.TwoPi / feathers.Count;
					}

					foreach (var s in selectedFeathers) {
						s.SetPos (lerpPos + new Vector2 (-3, -40));
					}
				}

				// Each update the gap to notch shrinks to 1/1.3 of its size: 1, then 0.77, then
				// 0.59.
				actualNotch = notch + (actualNotch - notch) / 1.3f;
			}

			public static void ResetToDefault()
			{
				notch = 0;
				selected = AttackType.Normal;
				selectedFeatherIndex = 0;
				oldSelectedFeatherIndex = 0;
			}

			/// <summary>
			/// Wraps notch by the feather count: with 4 feathers, -5 becomes -1 and then 3.
			/// </summary>
			static void SetSelectedFeatherIndex()
			{
				selectedFeatherIndex = notch;
				while (selectedFeatherIndex < 0)
					selectedFeatherIndex += feathers.Count;
				while (selectedFeatherIndex >= feathers.Count)
					selectedFeatherIndex -= feathers.Count;
			}

			public static void Draw(SpriteBatch sb)
			{
				if (openLerp > 0)
					foreach (var kvp in feathers)
						{
							// Feathers with an AttackType value above zero are greyed while the
							// player has no gems.
							kvp.Value.SetColor ((int)kvp.Key > 0 && GameState.Quinn.Gems == 0 ? Color.DarkSlateGray : Color.White);
							kvp.Value.Draw (sb, false);
						}

				// The box and icon show while the ring is held or after the selection changed.
				// After closing, the icon blinks during the cooldown, hidden for one in every
				// three 3-frame blocks.
				if (open || oldSelectedFeatherIndex != selectedFeatherIndex)
				{
					if (openLerp == 1 || (!open && openCoolDown > 0))
						box.Draw (sb, false);
					if (!open && !forceOpenForToggle && openCoolDown > 0 && (int)(GameState.CountFrames / 3f) % 3 != 0)
						selectedFeathers [selectedFeatherIndex].Draw (sb, false);
				}
			}

		}
	}
}

/*
 * Runs the in-game pause screen, which shows either a scrollable world map or a button menu.
 * Update reads the Pause and Menu actions to choose the mode and whether the game is paused, then
 * runs only that mode's logic. RenderMap must draw the map into Map.RtPauseMap before Draw places
 * that texture on screen. Draw is called once for colour graphics and once for a black water mask.
 * The static fields hold all state, and Init must run first so that menuButtons exists.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
	internal static class Pause
	{
		private enum Mode
		{
			Map,
			Menu
		}

		/// <summary>
		/// Chooses which of the two screens is active. It keeps its last value after unpausing, so
		/// the next key press toggles pause or switches screens.
		/// </summary>
		private static bool pause;
		private static Mode mode;

		private static int menuItem;
		/// <summary>
		/// Slide-in progress for the map panel. It starts at 0.5, rises toward 1 while paused and
		/// falls back to 0.5 while unpaused.
		/// </summary>
		private static float lerpIn;
		private static List<InterfaceItem> menuButtons;

		/// <summary>
		/// The map scroll target, which is clamped to the map bounds. mapOffset is the value
		/// actually drawn and eases toward this target.
		/// </summary>
		private static Vector2 mapIdealOffset;
		private static Vector2 mapOffset;

		public static bool IsPaused { get { return pause; } }

		public static void Init()
		{
			menuButtons = new List<InterfaceItem>();
			menuButtons.Add(new Button(new Rectangle(16, 16, 192, 16), "Resume"));
			menuButtons.Add(new Button(new Rectangle(16, 40, 192, 16), "Return to Title"));
			menuButtons.Add(new Button(new Rectangle(16, 64, 192, 16), "Full Screen (F11)"));
			menuButtons.Add(new Button(new Rectangle(16, 88, 192, 16), "Change to Arrow Keys"));
			menuButtons.Add(new Button(new Rectangle(16, 112, 192, 16), "Exit Game"));

			lerpIn = 0.5f;
		}

		public static void Update(Microsoft.Xna.Framework.Game game)
		{
			// The Pause action cannot open the map while the menu is paused. Because of the
			// else-if, a Pause tap that is handled here also stops a Menu tap from being handled
			// in the same update.
			if (Interface.InGameMode && (!pause || mode != Mode.Menu) && Input.Tap(Input.Actions.Pause, true))
			{
				InitMapPos();

				if (mode == Mode.Map)
					pause = !pause;
				else
				{
					pause = true;
					mode = Mode.Map;
				}
			}
			else if (Input.Tap(Input.Actions.Menu, true))
			{
				// Puts the highlight back on the first button (Resume) each time the menu key is
				// pressed.
				SetMenuItem(0);

				if (mode == Mode.Menu)
					pause = !pause;
				else
				{
					pause = true;
					mode = Mode.Menu;
				}
			}

			if (pause)
			{
				// Steps of 0.05 take ten updates to go from 0.5 to about 1.
				if (lerpIn < 1)
					lerpIn += 0.05f;

				switch (mode)
				{
					case Mode.Map: UpdateMap(); break;
					case Mode.Menu: UpdateMenu(game); break;
				}
			}
			else
			{
				if (lerpIn > 0.5f)
					lerpIn -= 0.05f;
			}
		}

		private static void InitMapPos()
		{
			// Finds the centre of the current room in tile units: its tile position plus half its
			// size in tiles.
			mapIdealOffset = Map.CurrentRoom.TilePos + new Vector2(Map.CurrentRoom.Width * Map.TilesWide / 2, Map.CurrentRoom.Height * Map.TilesHigh / 2);
			// After scaling to map space, (128, 64) is subtracted so the room centre lands at that
			// point of the view rather than at its top-left corner.
			mapIdealOffset = mapIdealOffset * Map.MapScaler - new Vector2(128, 64);
			// Passing true snaps mapOffset to the clamped target, so the map opens already centred
			// instead of easing in from the last scroll position.
			CorrectMapPosition(true);
		}

		private static void UpdateMenu(Microsoft.Xna.Framework.Game game)
		{
			SetKeyboardButtonText();

			// Buttons must update before their Clicked flags are read below, because Clicked is
			// true only on the update when a button's press delay ends.
			foreach (InterfaceItem button in menuButtons)
				button.Update();

			if (Input.Tap(Input.Actions.Down, true))
				SetMenuItem(menuItem + 1);

			if (Input.Tap(Input.Actions.Up, true))
				SetMenuItem(menuItem - 1);

			if (menuButtons[0].Clicked)
				pause = false;

			if (menuButtons[1].Clicked)
			{
				// Leaves for the title only when the level has been generated. In both cases the
				// pause screen closes.
				if (Map.Ready)
					Interface.SetTitleMode(true);
				else
					Dialogue.SayOnce("Please wait for level to generate first!");
				pause = false;
			}

			if (menuButtons[2].Clicked)
				Graphics.ToggleFullScreen();

			if (menuButtons[3].Clicked)
				Input.SwitchKeyboardMode();

			if (menuButtons[4].Clicked)
				game.Exit();
		}

		private static void SetKeyboardButtonText()
		{
			menuButtons[3].SetText(Input.KeyboardMode == Input.KeyboardModes.Arrows ? "Change to WASD JKL" : "Change to Arrow Keys ZXC");
		}

		private static void UpdateMap()
		{
			// While held, the arrows scroll 4 units per update horizontally and 3 vertically.
			if (Input.Held(Input.Actions.Left))
				mapIdealOffset.X -= 4;
			if (Input.Held(Input.Actions.Right))
				mapIdealOffset.X += 4;
			if (Input.Held(Input.Actions.Up))
				mapIdealOffset.Y -= 3;
			if (Input.Held(Input.Actions.Down))
				mapIdealOffset.Y += 3;

			CorrectMapPosition(false);

			// Closes one sixth of the remaining gap on each update. For example, a gap of 60 moves
			// by 10, then by about 8.3.
			mapOffset += (mapIdealOffset - mapOffset) / 6.0f;
		}

		private static void SetMenuItem(int item)
		{
			menuItem = item;

			// Wraps around in both directions. With five buttons, 5 becomes 0 and -1 becomes 4.
			if (menuItem >= menuButtons.Count)
				menuItem = 0;

			if (menuItem <= -1)
				menuItem = menuButtons.Count - 1;

			// Clears every hover flag first, so exactly one button is highlighted.
			foreach (InterfaceItem button in menuButtons)
				button.Hover = false;

			menuButtons[menuItem].Hover = true;
		}

		private static void CorrectMapPosition(bool force)
		{
			// The scroll limits come from the outermost rooms scaled to map space, minus fixed
			// view margins.
			int left = (int)(Map.LeftMost.TilePosX * Map.MapScaler.X) - 16;
			int right = (int)(Map.RightMost.TilePosXRight * Map.MapScaler.X) - 240;
			int up = (int)(Map.TopMost.TilePosY * Map.MapScaler.Y) - 9;
			int down = (int)(Map.BottomMost.TilePosYBottom * Map.MapScaler.Y) - 119;

			// If the allowed range is too narrow, both limits collapse to its midpoint and pin
			// that axis. For example, left 100 and right 120 both become 110.
			if (right - left < 32)
				left = right = (right + left) / 2;
			if (down - up < 16)
				up = down = (down + up) / 2;

			if (mapIdealOffset.X < left)
				mapIdealOffset.X = left;
			if (mapIdealOffset.X > right)
				mapIdealOffset.X = right;
			if (mapIdealOffset.Y < up)
				mapIdealOffset.Y = up;
			if (mapIdealOffset.Y > down)
				mapIdealOffset.Y = down;

			if (force)
				mapOffset = mapIdealOffset;
		}

		public static void Draw(GameTime gameTime, SpriteBatch spriteBatch, bool graphicsOrWaterMask)
		{
			if (pause)
			{
				switch (mode)
				{
					case Mode.Map: DrawMap(spriteBatch, graphicsOrWaterMask); break;
					case Mode.Menu: DrawMenu(spriteBatch, graphicsOrWaterMask); break;
				}
			}
		}

		private static void DrawMenu(SpriteBatch spriteBatch, bool graphicsOrWaterMask)
		{
			Rectangle pos = new Rectangle(104, 32, 224, 176);

			spriteBatch.Draw
			(
				Graphics.Textures["menu"],
				pos,
				new Rectangle(0, 0, 224, 176),
				graphicsOrWaterMask ? Color.White : Color.Black
			);

			// When graphicsOrWaterMask is false, only the panel is drawn, in black, as a
			// silhouette.
			if (graphicsOrWaterMask) // don't draw text in mask
			{
				foreach (InterfaceItem button in menuButtons)
					button.Draw(spriteBatch, new Vector2(pos.X, pos.Y));
			}
		}

		public static void RenderMap(SpriteBatch sb)
		{
			// Begins and ends its own sprite batch, so it must be called while the same
			// SpriteBatch is not already inside Begin.
			Graphics.GraphicsDevice.SetRenderTarget(Map.RtPauseMap);
			Graphics.GraphicsDevice.Clear(Color.CornflowerBlue);

			sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, null);

			// The 3×3 grid of 96×54 background tiles shifts by the offset modulo 32 and 18, so the
			// pattern scrolls with the map and then wraps.
			Vector2 posUnderlay = new Vector2(mapOffset.X % 32, mapOffset.Y % 18);
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					sb.Draw(
						Graphics.Textures["interface"],
						new Vector2(i * 96, j * 54) - posUnderlay,
						new Rectangle(0, 112, 96, 54),
						Color.White);
				}
			}

			// Until the map is ready, only the start room is drawn.
			if (Map.Ready)
			{
				foreach (Map.Room room in Map.Rooms)
					Map.DrawRoomMap(room, mapOffset, sb, false);
			}
			else
				Map.DrawRoomMap(Map.StartRoom, mapOffset, sb, false);

			// Shows the player marker only while Map.Blink is below π/2, which makes it blink.
			if (Map.Blink < MathHelper.PiOver2)
			{
				sb.Draw(
					Graphics.Textures["a"],
					CMath.RoundVector(GameState.Quinn.Pos / 16 * Map.MapScaler) - mapOffset,
					new Rectangle(1000, 8, 8, 8),
					Color.White,
					0,
					new Vector2(4, 6),
					1,
					SpriteEffects.None,
					0);
			}

			sb.End();
		}

		private static void DrawMap(SpriteBatch spriteBatch, bool graphicsOrWaterMask)
		{
			// The panel's vertical position is derived from lerpIn, which runs between 0.5 and 1.
			Vector2 pos = new Vector2(88, CMath.BounceLerp(0, 72, lerpIn));
			spriteBatch.Draw(Map.RtPauseMap, pos, Color.White);
			// The frame sits 5 pixels up and left of the map texture. Only the frame goes black in
			// the mask pass.
			spriteBatch.Draw(Graphics.Textures["interface"], pos + new Vector2(-5), new Rectangle(0, 880, 266, 140), graphicsOrWaterMask ? Color.White : Color.Black);
		}

		/// <summary>
		/// Base class for menu entries. Pause sets Hover from the keyboard selection, and Update
		/// sets Clicked, which lasts for a single update.
		/// </summary>
		public abstract class InterfaceItem
		{
			protected bool hover;
			protected bool clicked;
			protected bool pressed;

			public bool Clicked { get { return clicked; } }
			public bool Hover { get { return hover; } set { hover = value; } }

			public abstract void Update();
			public abstract void SetText(string text);
			public abstract void Draw(SpriteBatch spriteBatch, Vector2 offset);
		}

		public class Button : InterfaceItem
		{
			private Sprite spriteLeft;
			private Sprite spriteMid;
			private Sprite spriteRight;

			private int pressWait;

			private string text;
			private Rectangle pos;

			public Button(Rectangle pos, string text)
			{
				this.pos = pos;
				this.text = text;

				spriteLeft = new Sprite(new Rectangle(224, 0, 16, 16), false, Graphics.Layer.None, Graphics.Textures["menu"], false);
				// The middle piece is 32 pixels narrower than the button, leaving room for the two
				// 16-pixel end caps. For a 192-wide button it is 160.
				spriteMid = new Sprite(new Rectangle(224, 32, pos.Width - 32, 16), false, Graphics.Layer.None, Graphics.Textures["menu"], false);
				spriteRight = new Sprite(new Rectangle(240, 0, 16, 16), false, Graphics.Layer.None, Graphics.Textures["menu"], false);

				spriteLeft.SetOriginTopLeft();
				spriteMid.SetOriginTopLeft();
				spriteRight.SetOriginTopLeft();
			}

			public override void Update()
			{
				// Both flags are cleared on every update, so Clicked is never true for more than
				// one update.
				clicked = false;
				pressed = false;

				// After a tap, the button shows as pressed for ten updates and fires Clicked only
				// when the counter reaches zero.
				if (pressWait > 0)
				{
					pressed = true;
					pressWait--;

					if (pressWait == 0)
						clicked = true;
				}
				else
				{
					if (!pressed)
					{
						if (hover)
						{
							// Only the hovered button responds, to either Pause or Jump.
							if (Input.Tap(Input.Actions.Pause) || Input.Tap(Input.Actions.Jump))
								KeyPress();
						}
					}
				}
			}

			public override void SetText(string text)
			{
				this.text = text;
			}

			private void KeyPress()
			{
				pressWait = 10;
			}

			public override void Draw(SpriteBatch spriteBatch, Vector2 offset)
			{
				Vector2 pos = new Vector2(this.pos.X, this.pos.Y) + offset;

				spriteLeft.SetPos(pos);
				spriteMid.SetPos(pos + new Vector2(16, 0));
				spriteRight.SetPos(pos + new Vector2(this.pos.Width - 16, 0));

				Color color = new Color(180, 180, 180);
				if (hover)
					color = Color.White;

				// Row 16 of the menu texture holds the pressed look of each slice.
				spriteLeft.SetSpriteRectY(pressed ? 16 : 0);
				spriteMid.SetSpriteRectY(pressed ? 16 : 0);
				spriteRight.SetSpriteRectY(pressed ? 16 : 0);

				spriteLeft.SetColor(color);
				spriteMid.SetColor(color);
				spriteRight.SetColor(color);

				spriteLeft.Draw(spriteBatch, false);
				spriteMid.Draw(spriteBatch, false);
				spriteRight.Draw(spriteBatch, false);

				// Lifts the text by one pixel except while pressed, so the label sinks with the
				// button.
				Graphics.DrawString(spriteBatch, Graphics.SfPixelOperator, text, pos + new Vector2(this.pos.Width / 2, pressed ? 0 : -1), Graphics.TextAlign.Center, Color.White);
			}
		}
	}
}

/*
 * Keeps the view on the player character. Each Update aims a target corner at the player, clamps
 * it to the current room, eases a display position toward it, then adds a decaying random shake.
 * Drawing code reads the floored results through DisplayPos, ShakePos and the centre properties.
 * Shake, ShakeX and ShakeY raise the world shake, while ShakeInterface sets a separate amplitude
 * that only UpdateInterfaceShake advances.
 */
using Microsoft.Xna.Framework;
using System;

namespace Eagle_Island
{
	static class Camera
	{
		/// <summary>
		/// Target top-left corner in world pixels; displayPos chases it a fraction per Update, and
		/// the shake offsets are kept apart from both.
		/// </summary>
		static Vector2 pos;
		static Vector2 displayPos;
		static Vector2 coord;

		static Vector2 shakePos = Vector2.Zero;
		static Vector2 shakePosInterface = Vector2.Zero;

		static Vector2 flooredDisplayPos;
		static Vector2 flooredShakePos;
		static Vector2 flooredFinalPos;
		static Vector2 flooredShakePosInterface;

		static bool toRight;
		static bool lastCharacterDirection;
		static int xOffset;

		static int characterTimeFacingDirection;

		static float shakeX;
		static float shakeY;
		static float shakeInterfaceX;
		static float shakeInterfaceY;

		public static bool InterfaceShakingSubstantially
		{
			get { return shakeInterfaceX > 1 || shakeInterfaceY > 1; }
		}

		public static Vector2 Coord
		{
			get { return coord; }
		}

		public static Vector2 Pos
		{
			get { return pos; }
		}

		public static Vector2 DisplayPos
		{
			get { return flooredFinalPos; }
		}

		public static Vector2 ShakePos
		{
			get { return flooredShakePos; }
		}

		public static Vector2 ShakePosInterface
		{
			get { return flooredShakePosInterface; }
		}

		public static Vector2 DisplayPosCenter
		{
			// The rounded display corner plus half a screen (TilesWide * 8 is half of TilesWide *
			// 16) gives the view centre, with the world shake added.
			get { return new Vector2((int)Math.Round(displayPos.X), (int)Math.Round(displayPos.Y)) + new Vector2(Map.TilesWide * 8f, Map.TilesHigh * 8f) + flooredShakePos;}
		}

		public static Vector2 DisplayPosCenterNoShake
		{
			get { return new Vector2((int)Math.Round(displayPos.X), (int)Math.Round(displayPos.Y)) + new Vector2(Map.TilesWide * 8f, Map.TilesHigh * 8f); }
		}

		public static void Update(bool snap)
		{
			if (!GameState.Quinn.IsWarping)
				ScrollToPlayer();

			if ( 
				Map.CurrentRoom != null)
			{
				// X may range over Width - 1 screen widths past the room's left edge, so a room 3
				// screens wide lets the corner move two screens right.
				if (pos.X < Map.CurrentRoom.PosX)
					pos.X = Map.CurrentRoom.PosX;
				else if (pos.X > Map.CurrentRoom.PosX + ((Map.CurrentRoom.Width - 1) * Map.TilesWide * 16))
					pos.X = Map.CurrentRoom.PosX + ((Map.CurrentRoom.Width - 1) * Map.TilesWide * 16);
					
				// The bottom limit is the lower of PosYBottomSpace + 48 and PosYBottom, then moved
				// up by 15 * 16 px.
				int posYBottom = Map.CurrentRoom.PosYBottomSpace + 48;

				if (posYBottom > Map.CurrentRoom.PosYBottom)
					posYBottom = Map.CurrentRoom.PosYBottom;

				posYBottom -= (15 * 16);

				int posYTop = Map.CurrentRoom.HasCeiling ? Map.CurrentRoom.PosYTopSpace - 32 : Map.CurrentRoom.PosY - 15 * 16;

				// A one-screen-high room with a ceiling pins Y to the room top. Otherwise the
				// bottom limit is tested first.
				if (Map.CurrentRoom.HasCeiling && Map.CurrentRoom.Height == 1)
				{
					pos.Y = Map.CurrentRoom.PosY;
				}
				else
				{
					if (pos.Y > posYBottom)
					{
						pos.Y = posYBottom;
					}
					else if (pos.Y < posYTop)
					{
						pos.Y = posYTop;
					}
				}
			}

			if (snap)
			{
				displayPos = pos;
			}
			else
			{
				// Each call closes a fifth of the X gap, so 100 px behind moves 20. Y closes a
				// fifteenth when grounded or hanging and a twenty-fifth in the air, so vertical
				// follow is softer mid-jump.
				displayPos.X += (pos.X - displayPos.X) / 5f;

				if (GameState.Quinn.OnGround || GameState.Quinn.Hanging)
					displayPos.Y += (pos.Y - displayPos.Y) / 15f;
				else
					displayPos.Y += (pos.Y - displayPos.Y) / 25f;
			}

			// The fractional approach never lands exactly on pos, so a gap under half a pixel is
			// closed outright.
			if (displayPos.X > pos.X - 0.5f && displayPos.X < pos.X + 0.5f)
				displayPos.X = pos.X;

			if (displayPos.Y > pos.Y - 0.5f && displayPos.Y < pos.Y + 0.5f)
				displayPos.Y = pos.Y;

			// Shake is refreshed before flooredFinalPos is built so DisplayPos carries this
			// frame's offset; coord follows the target, not the eased position.
			UpdateShake();

			coord = Map.PosToCoord(pos);
			flooredDisplayPos = new Vector2((float)Math.Floor(displayPos.X), (float)Math.Floor(displayPos.Y));
			flooredFinalPos = flooredDisplayPos + flooredShakePos;
		}

		public static void UpdateInterfaceShake()
		{
			// The interface X offset is re-rolled and decayed on every call, while its Y axis and
			// the world shake change only every third frame.
			if (shakeInterfaceX > 0)
			{
				if (CMath.ChanceIn(2))
					shakePosInterface.X = shakeInterfaceX / 2 + CMath.Random((int)shakeInterfaceX / 2);
				else
					shakePosInterface.X = -(shakeInterfaceX / 2 + CMath.Random((int)shakeInterfaceX / 2));

				shakeInterfaceX /= 1.2f;

				if (shakeInterfaceX < .5f)
				{
					shakeInterfaceX = 0;
					shakePosInterface.X = 0;
				}
			}

			if (shakeInterfaceY > 0)
			{
				if (GameState.CountFrames % 3 == 0)
				{
					if (CMath.ChanceIn(2))
						shakePosInterface.Y = shakeInterfaceY / 2 + CMath.Random((int)shakeInterfaceY / 2);
					else
						shakePosInterface.Y = -(shakeInterfaceY / 2 + CMath.Random((int)shakeInterfaceY / 2));

					shakeInterfaceY /= 1.2f;
				}

				if (shakeInterfaceY < .5f)
				{
					shakeInterfaceY = 0;
					shakePosInterface.Y = 0;
				}
			}

			flooredShakePosInterface = new Vector2((float)Math.Floor(shakePosInterface.X), (float)Math.Floor(shakePosInterface.Y));
		}

		static void UpdateShake()
		{
			if (shakeX > 0)
			{
				if (GameState.CountFrames % 3 == 0)
				{
					if (CMath.ChanceIn(2))
						shakePos.X = shakeX / 2 + CMath.Random((int)shakeX / 2);
					else
						shakePos.X = -(shakeX / 2 + CMath.Random((int)shakeX / 2));

					// Amplitude shrinks by 1.2 every third frame until it drops under 0.5. From 6
					// that takes 14 steps, about 42 frames, and then the offset is cleared.
					shakeX /= 1.2f;
				}

				if (shakeX < .5f)
				{
					shakeX = 0;
					shakePos.X = 0;
				}
			}

			if (shakeY > 0)
			{
				if (GameState.CountFrames % 3 == 0)
				{
					if (CMath.ChanceIn(2))
						shakePos.Y = shakeY / 2 + CMath.Random((int)shakeY / 2);
					else
						shakePos.Y = -(shakeY / 2 + CMath.Random((int)shakeY / 2));

					shakeY /= 1.2f;
				}

				if (shakeY < .5f)
				{
					shakeY = 0;
					shakePos.Y = 0;
				}
			}

			flooredShakePos = new Vector2((float)Math.Floor(shakePos.X), (float)Math.Floor(shakePos.Y));
		}

		static void ScrollToPlayer()
		{
			// The target corner sits at fixed offsets from the player. In the air it also leads by
			// ten times the vertical velocity, so falling at 3 shifts it 30 px down.
			pos.X = GameState.Quinn.Pos.X - 216f;

			if (GameState.Quinn.OnGround || GameState.Quinn.Hanging || GameState.Quinn.Underwater)
				pos.Y = GameState.Quinn.Pos.Y - 140f;
			else
				pos.Y = GameState.Quinn.Pos.Y - 140f + GameState.Quinn.Velocity.Y * 10;
		}

		public static void ForcePos(Vector2 newPos)
		{
			// Setting displayPos too skips the easing, so the next frame shows the new position at
			// once.
			SetPos(newPos);
			displayPos = pos;
		}

		public static Vector2 ScreenPosToWorldPos(Vector2 screenPos)
		{
			return screenPos + displayPos;
		}

		public static void ForceInRoom()
		{
			// Needs Map.CurrentRoom set. Clamps both axes to the full room, then Update(true)
			// applies its own limits and snaps the display.
			if (pos.X < Map.CurrentRoom.PosX)
				pos.X = Map.CurrentRoom.PosX;
			else if (pos.X > Map.CurrentRoom.PosX + ((Map.CurrentRoom.Width - 1) * Map.TilesWide * 16))
				pos.X = Map.CurrentRoom.PosX + ((Map.CurrentRoom.Width - 1) * Map.TilesWide * 16);

			if (pos.Y < Map.CurrentRoom.PosY)
				pos.Y = Map.CurrentRoom.PosY;
			else if (pos.Y > Map.CurrentRoom.PosY + ((Map.CurrentRoom.Height - 1) * Map.TilesHigh * 16))
				pos.Y = Map.CurrentRoom.PosY + ((Map.CurrentRoom.Height - 1) * Map.TilesHigh * 16);

			displayPos = pos;
			Update(true);
		}

		public static void SetPos(Vector2 newPos)
		{
			// newPos is a screen centre; half a screen is subtracted to store the corner.
			pos = newPos - new Vector2(Map.TilesWide * 8, Map.TilesHigh * 8);
		}

		public static void ShakeInterface(int amount)
		{
			// This overwrites the interface amplitude, unlike ShakeX and ShakeY, which only raise
			// theirs.
			shakeInterfaceX = amount;
			shakeInterfaceY = amount;
		}

		public static void Shake(int amount)
		{
			ShakeX(amount);
			ShakeY(amount);
		}

		public static void ShakeX(int amount)
		{
			if (amount > shakeX)
				shakeX = amount;
		}

		public static void ShakeY(int amount)
		{
			if (amount > shakeY)
				shakeY = amount;
		}

		public static bool IsPosOutside(Vector2 testPos, int radius)
		{
			// True when a circle of the given radius lies fully outside the view rectangle that
			// starts at the unshaken display corner.
			return testPos.X + radius < displayPos.X || testPos.X - radius > displayPos.X + Map.TilesWide * 16 || testPos.Y + radius < displayPos.Y || testPos.Y - radius > displayPos.Y + Map.TilesHigh * 16;
		}
	}
}

/*
 * A single grass blade that sways on a sine wave and bends when Quinn or Chickie pass. Update
 * combines the sway, a spring term and a fixed slope lean into the sprite's rotation. It pushes
 * the spring using nearby characters' horizontal speed, then SpringBack eases it toward rest. Draw
 * queues the sprite and is called separately.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static Eagle_Island.Map;

namespace Eagle_Island
{
	public class Grass
	{
		#region Enums

		public enum Type
		{
			Back, Fore
		}

		#endregion

		#region Fields

		Sprite sprite;
		Room room;
		Vector2 pos;

		float count;
		float spring, springVelocity, offset;

		#endregion

		#region Construct
		public Grass(Vector2 pos, Room.Tile t, Type type)
		{
			room = t.Room;
			this.pos = pos;

			int x = 1376;
			switch (type)
			{
				case Type.Back:
					x += CMath.Random(3) * 16;
					break;
				case Type.Fore:
					x += 48 + CMath.Random(3) * 16;
					break;
			}

			sprite = new Sprite(new Rectangle(x, 128, 16, 16), true,
				type == Type.Back ? Graphics.Layer.BackScenery : Graphics.Layer.ForeScenery, 
				Graphics.Textures["tiles"], true);


			//Check slopes
			int topPos = CMath.Random(3);
			int side = -7 + CMath.Random(14);

			// On a slope the blade shifts 2 px and its height follows its side offset; e.g.
			// TopRight with side 3 becomes side 1 and topPos 7 plus a random amount. Each slope
			// also gets a fixed lean of 0.2 one way or the other.
			if (t.Slope == Room.Tile.SlopeType.TopRight)
			{
				side -= 2;
				topPos = side + 6 + CMath.Random(3);
				offset = 0.2f;
			}
			else if (t.Slope == Room.Tile.SlopeType.TopLeft)
			{
				side += 2;
				topPos = side * -1 + 6 + CMath.Random(3);
				offset = -0.2f;
			}


			sprite.SetPos(pos + new Vector2(side, topPos));
			sprite.SetOrigin(new Vector2(8, 12));
			count = CMath.Random(628) / 100f;
		}
		#endregion

		#region Methods
		public void Update()
		{
			//Wind up and down
			count += 0.03f;
			sprite.SetRotate((float)Math.Sin(count) / 8f + spring + offset);

			//Check if Quinn is near us
			if (Vector2.Distance(GameState.Quinn.Pos, pos) < 12)
				Push(GameState.Quinn.Velocity.X / 100f);
			// Chickie pushes from up to 32 px away, with less force the farther away it is; at 16
			// px a speed of 4 gives 4 / (16 * 16) ≈ 0.016.
			if (Vector2.Distance(GameState.Chickie.Pos, pos) < 32)
				Push(GameState.Chickie.Velocity.X / (Vector2.Distance(GameState.Chickie.Pos, pos) * 16));

			//Spring back
			SpringBack();
		}
		/// <summary>
		/// Pulls spring toward zero by 0.003 per call and damps the velocity by 1.1, while spring
		/// is clamped to ±1. Once spring and its velocity are both within 0.01 of zero, they snap
		/// to rest.
		/// </summary>
		private void SpringBack()
		{
			//Reduce to 0
			if (spring > 0.01f)
				springVelocity -= 0.003f;
			else if (spring < -0.01f)
				springVelocity += 0.003f;
			else if (springVelocity >= -0.01f && springVelocity <= 0.01f)
			{
				springVelocity = 0;
				spring = 0;
				return;
			}


			springVelocity /= 1.1f;

			//Update position
			spring += springVelocity;

			if (spring < -1)
			{
				spring = -1;
				springVelocity = 0;
			}
			else if (spring > 1)
			{
				spring = 1;
				springVelocity = 0;
			}
		}
		private void Push(float amount)
		{
			springVelocity += amount;
			springVelocity = MathHelper.Clamp(springVelocity, -1, 1);
		}

		public void Draw()
		{
			sprite.AddToQueue();
		}

		#endregion
	}
}

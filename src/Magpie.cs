/*
 * A magpie that sits above a chest or another world object and, when the player comes near, shows
 * a speech bubble built from stretched pieces with an input arrow and, for priced chests, the seed
 * cost. UpdateI idles the bird's animation and lays out the bubble only within 80 px of the
 * player. DrawI then queues the bubble by distance and queues the arrow only when the price can be
 * paid.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Eagle_Island
{
	class Magpie : WorldObject
	{
		Chest chest;
		WorldObject worldObject;

		Sprite sprite;
		List<Sprite> bubbleSprites;
		Sprite arrowSprite;
		Sprite seedSprite;

		float anim;
		int stringWidth;
		Vector2 bubblePos;

		bool nearQuinn;
		bool withCost;

		/// <summary>
		/// Follows a plain world object: chest is null, so no cost is shown and seedSprite stays
		/// null.
		/// </summary>
		public Magpie(WorldObject wo, Map.Room room)
			: base(wo.Pos, room)
		{
			pos = wo.Pos + new Vector2(0, -4);
			sprite = new Sprite(new Rectangle(0, 16 * 28, 16 * 2, 16 * 2), true, Graphics.Layer.Tiles);
			sprite.SetPos(pos);
			sprite.SetOriginBottom();
			worldObject = wo;
			Init();
		}

		public Magpie(Chest chest, Map.Room room, bool withCost)
			: base(chest.Pos, room)
		{
			pos = chest.Pos + new Vector2(3, -19);

			if (chest.FacingRight)
				pos.X += 8;

			sprite = new Sprite(new Rectangle(0, 16 * 28, 16 * 2, 16 * 2), true, Graphics.Layer.Tiles);
			sprite.SetPos(pos);
			sprite.SetOriginBottom();
			this.chest = chest;
			this.withCost = withCost;
			Init();

			seedSprite = new Sprite(new Rectangle(16, 544, 16, 16), true, Graphics.Layer.Explosions, false);
			seedSprite.AddAnimation("spin", new Rectangle(16, 544, 16, 16), 6, .12f, true);
			seedSprite.SetAnimation("spin");
		}

		void Init()
		{
			// The pieces are a left edge, a one-pixel middle stretched to the bubble width, a
			// right edge, and a fourth piece placed at the bubble centre.
			bubbleSprites = new List<Sprite>();
			bubbleSprites.Add(new Sprite(new Rectangle(0, 16 * 32, 2, 16 * 2 - 12), true, Graphics.Layer.Explosions));
			bubbleSprites.Add(new Sprite(new Rectangle(3, 16 * 32, 1, 16 * 2 - 12), true, Graphics.Layer.Explosions));
			bubbleSprites.Add(new Sprite(new Rectangle(11, 16 * 32, 2, 16 * 2 - 12), true, Graphics.Layer.Explosions));
			bubbleSprites.Add(new Sprite(new Rectangle(5, 512, 5, 20), true, Graphics.Layer.Explosions));
			arrowSprite = new Sprite(new Rectangle(16, 16 * 32, 16, 16), true, Graphics.Layer.Explosions, false);
		}

		protected override void UpdateI()
		{
			// Odd frames advance steadily, while even ones creep by a small random step, so the
			// bird holds them for uneven times before the four 32 px frames wrap.
			if ((int)anim % 2 != 0)
				anim += .015f;
			else
				anim += CMath.Random(100) / 100000f;

			if (anim >= 4)
				anim -= 4;

			sprite.SetSpriteRectX((int)anim * 32);

			if (Vector2.Distance(GameState.Quinn.Pos, pos) < 80)
			{
				nearQuinn = true;
				int cost = chest == null ? 0 : chest.GetCost();

				if (withCost)
				{
					// The width is the cost text plus 6, rounded up to even so the halves used
					// below are whole. For example, 9 px text gives 16, then 32 after the 16 added
					// below.
					stringWidth = (int)Graphics.SfPixelOperatorBold.MeasureString(cost.ToString()).X + 6;

					if (stringWidth % 2 != 0)
						stringWidth += 1;
				}
				else
				{
					stringWidth = -4;
				}

				stringWidth += 16;

				bubblePos = pos + new Vector2(0, -28);

				bubbleSprites[0].SetPos(bubblePos + new Vector2(stringWidth / -2 - 1, 0));
				bubbleSprites[1].SetPos(bubblePos + new Vector2(stringWidth / -2, 0));

				if (withCost)
				{
					bubbleSprites[1].SetScale(new Vector2(stringWidth, 1));
					bubbleSprites[2].SetPos(bubblePos + new Vector2(stringWidth / 2 + 1, 0));
				}
				else
				{
					bubbleSprites[1].SetScale(new Vector2(stringWidth + 1, 1));
					bubbleSprites[2].SetPos(bubblePos + new Vector2(stringWidth / 2 + 2, 0));
				}

				bubbleSprites[3].SetPos(bubblePos);

				if (seedSprite != null)
					seedSprite.Update(bubblePos + new Vector2(stringWidth / -2 + 4, -2), false);

				arrowSprite.SetPos(bubblePos + new Vector2(stringWidth / 2 - 5, -3));
				arrowSprite.SetSpriteRectX((int)Input.ControlMode * 16);
				// The column follows the control mode; the second row alternates every 15 frames
				// while the chest is in range.
				arrowSprite.SetSpriteRectY(chest != null && chest.InRange() && GameState.CountFrames / 15 % 2 == 0 ? 16 : 0);
			}
			else
			{
				nearQuinn = false;
			}
		}

		protected override void DrawI()
		{
			// Only a priced magpie draws its body, mirrored to match the chest.
			if (withCost)
			{
				sprite.SetSpriteEffect(chest.FacingRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
				sprite.AddToQueue();
			}

			// A plain object's bubble uses a 32 px radius, tighter than the 80 px used for layout.
			if ((withCost && nearQuinn) || (chest != null && chest.InRange()) || (worldObject != null && Vector2.Distance(worldObject.Pos, GameState.Quinn.Pos) < 32))
			{
				foreach (Sprite s in bubbleSprites)
					s.AddToQueue();

				if (withCost)
				{
					Graphics.AddStringToDraw(chest.GetCost().ToString(), Graphics.SfPixelOperatorBold, bubblePos - new Vector2((stringWidth - 4) / 2 - 7, 11), new Color(100, 45, 32));
					seedSprite.AddToQueue();
				}

				// The arrow shows only when the chest is free or affordable and in range, or for a
				// plain object.
				if ((chest != null && chest.InRange() && (!withCost || GameState.Quinn.Coins >= chest.GetCost())) || worldObject != null)
					arrowSprite.AddToQueue();
			}
		}
	}
}

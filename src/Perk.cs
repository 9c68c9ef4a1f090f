/*
 * Defines the collectable perks: each one stores a kind, a table of numeric bonuses, a "multiple"
 * flag, a description and three sprites that move together. GetBonus adds up a bonus across an
 * array of held perks. GetAName picks a random kind using the room's random source. The animation
 * setters change the icon and its coin backing together, and Update advances the sprites and the
 * activation effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
	public class Perk
	{
		/// <summary>
		/// The declaration order matters: the values are cast to int to find sprite rows and are
		/// produced from random integers.
		/// </summary>
		public enum Names
		{
			Compass,
			Map,
			TailWind,
			PhoenixTear,
			Satchel,
			GemSlots,
			TreasureHunter,
			SlowCombo,
			StreamLined,
			Scavenger,
			Recall
		}

		public enum Bonuses
		{
			Range,
			CoinChest,
			ComboTimer,
			Speed,
			CoinEnemy,
			Recall
		}

		private string description;

		private Names name;

		private bool multiple;

		/// <summary>
		/// Set to 4 when the perk is embedded and reduced by 0.2 on each update, so it lasts about
		/// 20 updates.
		/// </summary>
		private float bounceDown;

		/// <summary>
		/// Holds only the bonuses this perk adds, such as a Range of 0.25 for TailWind.
		/// </summary>
		private Dictionary<Bonuses, float> bonuses;

		private Sprite coinSprite;
		private Sprite sprite;
		private Sprite spriteActivate;

		public Names Name { get { return name; } }
		public bool Multiple { get { return multiple; } }
		public string Description { get { return description; } }
		public float BounceDown { get { return bounceDown; } }
		public Vector2 Pos { get { return sprite.Pos; } }

		public Perk(Names name)
		{
			this.name = name;
			bonuses = new Dictionary<Bonuses, float>();

			coinSprite = new Sprite(new Rectangle(448, 0, 16, 16), false, Graphics.Layer.Interface, Graphics.Textures["interface"], false);

			coinSprite.AddAnimation("normal",   new Rectangle(448, 0,  16, 16),   1, 0,     true);
			coinSprite.AddAnimation("embedded", new Rectangle(432, 0,  16, 16),   1, 0,     true);
			coinSprite.AddAnimation("spin_horizontal", new Rectangle(448, 0, 16, 16), 4, 0.1f, true);
			coinSprite.AddAnimation("spin_vertical", new Rectangle(448, 16, 16, 16), 4, 0.225f, true);

			// Each kind uses a 32-pixel band of the sheet: the top 16 rows hold the still and
			// horizontal-spin frames, and the next 16 hold the vertical spin. For example, Satchel
			// (4) uses y = 160 and 176.
			sprite = new Sprite(new Rectangle(384, 32 + (int)name * 32, 16, 16), false, Graphics.Layer.Interface, Graphics.Textures["interface"], false);

			sprite.AddAnimation("normal",  new Rectangle(384, 32 + (int)name * 32, 16, 16),   1, 0,     true);
			sprite.AddAnimation("spin_horizontal",  new Rectangle(384, 32 + (int)name * 32, 16, 16), 8, 0.1f,     true);
			sprite.AddAnimation("spin_vertical",  new Rectangle(384, 48 + (int)name * 32, 16, 16), 8, 0.225f,     true);

			// The "hidden" animation has an empty rectangle, and the origin of 16 centres the
			// 32×32 flash on the perk position.
			spriteActivate = new Sprite(new Rectangle(0, 0, 0, 0), false, Graphics.Layer.Interface, Graphics.Textures["interface"], false);
			spriteActivate.AddAnimation("hidden",  new Rectangle(0, 0, 0, 0),   1, 0,     false);
			spriteActivate.AddAnimation("normal",  new Rectangle(272, 0, 32, 32), 5, 0.2f,     false);
			spriteActivate.SetAnimation("hidden");
			spriteActivate.SetOrigin(new Vector2(16));

			// Compass, Map and Satchel are not set here, so multiple stays false for them.
			// PhoenixTear and GemSlots are multiple but add no entry to the bonus table.
			switch (name)
			{
				case Names.TailWind: 
					bonuses[Bonuses.Range] = 0.25f;
					multiple = true;
					break;
				case Names.PhoenixTear:
					multiple = true;
					break;
				case Names.GemSlots:
					multiple = true;
					break;
				case Names.TreasureHunter: 
					bonuses[Bonuses.CoinChest] = 0.5f;
					multiple = true;
					break;
				case Names.SlowCombo:
					bonuses[Bonuses.ComboTimer] = 0.025f;
					multiple = true;
					break;
				case Names.StreamLined:
					bonuses[Bonuses.Speed] = 0.33f;
					multiple = true;
					break;
				case Names.Scavenger:
					bonuses[Bonuses.CoinEnemy] = 1f;
					multiple = true;
					break;
				case Names.Recall:
					bonuses[Bonuses.Recall] = 1;
					multiple = true;
					break;
			}

			switch (name)
			{
				case Names.Map:
					description = "[r]Map[n]: Reveal all unvisited areas on the map.";
					break;
				case Names.Compass:
					description = "[r]Compass[n]: Reveal all unopened treasure chests on the map.";
					break;
				case Names.Satchel:
					description = "[r]Satchel[n]: Koji seeks and collects seeds and gems.";
					break;
				case Names.TailWind:
					description = "[r]Tailwind[n]: Koji's attack range increases.";
					break;
				case Names.PhoenixTear:
					description = "[r]Phoenix Tear[n]: Koji drops a healing tear when your health is low.";
					break;
				case Names.GemSlots:
					description = "[r]Gem Slots[n]: Gain an additional two slots for carrying gems.";
					break;
				case Names.TreasureHunter:
					description = "[r]Treasure Hunter[n]: Chests contain more Gold Seeds.";
					break;
				case Names.SlowCombo:
					description = "[r]Combo Time[n]: Increase the time between combos.";
					break;
				case Names.StreamLined:
					description = "[r]Streamlined[n]: Increase Koji's launch speed.";
					break;
				case Names.Scavenger:
					description = "[r]Scavenger[n]: Enemies drop more Gold Seeds.";
					break;
				case Names.Recall:
					description = "[r]Recall[n]: Koji returns to Quinn faster.";
					break;
				// Every declared name has a case above, so this is reached only by an int cast to
				// Names outside the declared values.
				default:
					description = "[r]Oops[n], this perk doesn't have a description.";
					break;
			}
		}

		public void SetAnimationNormal()
		{
			sprite.SetAnimation("normal");
			coinSprite.SetAnimation("normal");
		}

		public void SetAnimationEmbeddedAndBounceDown()
		{
			sprite.SetAnimation("normal");
			coinSprite.SetAnimation("embedded");
			// Plays the activation flash along with the bounce. Update hides the flash again when
			// its animation ends.
			spriteActivate.ForceAnimation("normal");
			bounceDown = 4;
		}

		public void SetAnimationHorizontalSpin()
		{
			sprite.SetAnimation("spin_horizontal");
			coinSprite.SetAnimation("spin_horizontal");
		}

		public void SetAnimationVerticalSpin()
		{
			sprite.SetAnimation("spin_vertical");
			coinSprite.SetAnimation("spin_vertical");
		}

		public static Names GetAName(Map.Room room)
		{
			// The random results are cast directly to Names, so they select kinds by declaration
			// order, starting with Compass = 0 and Map = 1.
			if (CMath.ChanceIn(3))
				return (Names)room.RandomR(2);
			return (Names)room.RandomR(10);
		}

		public static float GetBonus(Perk[] perks, Bonuses bonus)
		{
			// Multiplier-style bonuses start at 1, and CoinEnemy starts at 0. For example, two
			// TailWinds give a Range of 1 + 0.25 + 0.25 = 1.5, and one Scavenger gives a CoinEnemy
			// of 1.
			float inc = 0;
			switch (bonus)
			{
				case Bonuses.Range: inc = 1; break;
				case Bonuses.CoinChest: inc = 1; break;
				case Bonuses.ComboTimer: inc = 1; break;
				case Bonuses.Speed: inc = 1; break;
				case Bonuses.Recall: inc = 1; break;
			}
			// Null entries are skipped, so the perks array can have empty slots. An empty or
			// all-null array returns the base value.
			foreach (Perk perk in perks.Where(p => p != null))
			{
				if (perk.bonuses.ContainsKey(bonus))
					inc += perk.bonuses[bonus];
			}
			return inc;
		}

		public void Update()
		{
			coinSprite.Update(false);
			sprite.Update(false);
			spriteActivate.Update(false);

			if (bounceDown > 0)
				bounceDown -= 0.2f;

			// Switches the flash back to "hidden" after one play, so DrawEffect stops drawing it.
			if (spriteActivate.AnimationEnded("normal"))
				spriteActivate.SetAnimation("hidden");
		}

		public void SetPos(Vector2 pos)
		{
			sprite.SetPos(pos);
			coinSprite.SetPos(pos);
			spriteActivate.SetPos(pos);
		}

		public void Draw(SpriteBatch sb, bool graphicsOrWaterMask)
		{
			// In the mask pass the perk is drawn as a black silhouette. The activation flash is
			// drawn only by DrawEffect.
			coinSprite.SetColor(graphicsOrWaterMask ? Color.White : Color.Black);
			sprite.SetColor(graphicsOrWaterMask ? Color.White : Color.Black);

			coinSprite.Draw(sb, false);
			sprite.Draw(sb, false);
		}

		public void DrawEffect(SpriteBatch sb)
		{
			if (spriteActivate.CurrentAnimation.Name == "normal")
				spriteActivate.Draw(sb, false);
		}
    }
}

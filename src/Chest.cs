/*
 * A chest placed in a room that, once the player opens it, plays an opening animation and gives a
 * key, seeds, a seed-gem-health bundle or a perk. Perk chests are gold, cost seeds that grow with
 * each perk chest the player has opened, and pick a perk that no other perk chest holds unless it
 * allows duplicates. Each chest gets a Magpie child showing a prompt bubble, and opening the chest
 * removes it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;

namespace Eagle_Island
{
	public class Chest : WorldObject
	{
		public enum Contents { Key, Perk, Coins, SuperCoins };
		public enum Types { Normal, Gold, SuperGold };

		Types type;
		bool open;
		bool explainedPerk;
		int costBonus;
		float anim;
		int openCount;

		Sprite sprite;
		bool facingRight;

		Perk perk;
		Contents contents;

		public bool ExplainedPerk { get { return explainedPerk; } set { explainedPerk = value; } }
		public bool IsOpen { get { return open; } }
		public bool FacingRight { get { return facingRight; } }
		public Perk Perk { get { return perk; } }
		public Contents GetContents { get { return contents; } }

		public Chest(Vector2 tilePos, Contents contents, Map.Room room)
			: base(tilePos, room)
		{
			pos = tilePos + new Vector2(8, 18);
			this.contents = contents;
			this.room = room;

			if (contents == Contents.Perk)
			{
				SetPerk();
				type = Types.Gold;
				Children.Add(new Magpie(this, room, true));
			}
			else
			{
				type = Types.Normal;
				Children.Add(new Magpie(this, room, false));
			}

			sprite = new Sprite(new Rectangle(0, type == Types.Normal ? 16 * 31 : 16 * 27, 16 * 3, 32), true, Graphics.Layer.Tiles, Graphics.Textures["b"], true);

			// Facing follows the room's first exit: when that exit is on the right, the sprite is
			// mirrored with a different origin and pos moves 8 px right.
			if (room.Exits[0].OnRight)
			{
				sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
				sprite.SetOrigin(new Vector2(16 * 2, 16 * 2));
				facingRight = true;
				pos.X += 8;
			}
			else
			{
				sprite.SetOrigin(new Vector2(16, 16 * 2));
			}

			sprite.SetPos(pos);
			costBonus = 5 + CMath.Random(4);
		}

		public void SetPerk()
		{
			bool perkOk = false;
			Perk.Names perkName = Perk.Names.Compass;

			// Redraws until the perk allows duplicates or no perk chest in Map.Chests holds the
			// same name.
			while (!perkOk)
			{
				perkName = Perk.GetAName(room);
				perk = new Perk(perkName);
				perkOk = true;

				if (!perk.Multiple)
				{
					foreach (Chest c in Map.Chests.Where(c => c.contents == Contents.Perk))
					{
						if (c.perk.Name == perkName)
							perkOk = false;
					}
				}
			}
		}

		public int GetCost()
		{
			// The gold price rises per perk chest opened: costBonus 7 after two opened gives 10 +
			// 2 * 7 = 24. Every other type is free.
			if (type == Types.Gold)
				return 10 + GameState.Quinn.PerkChestsOpened * costBonus;
			else
				return 0;
		}

		public bool InRange()
		{
			return (GameState.Quinn.OnGround || GameState.Quinn.Underwater) && Vector2.Distance(GameState.Quinn.Pos, pos) < 20;
		}

		protected override void UpdateI()
		{
			if (GameState.Quinn.OpenChest(this))
				Open();

			if (open)
			{
				openCount++;

				// Advances one 48 px frame every ten updates until anim reaches 8.
				if (anim < 8)
				{
					anim += .1f;
					sprite.SetSpriteRectX((int)anim * 48);
				}

				// After 600 open updates, and only while the player's Chest is this one, the perk
				// is moved beside the player and updated.
				if (openCount > 600 && contents == Contents.Perk && GameState.Quinn.Chest == this)
				{
					perk.SetPos(GameState.Quinn.CenterPos + new Vector2(-16, 6));
					perk.Update();
				}
			}

			foreach (WorldObject wo in Children)
				wo.Update();
		}

		void Open()
		{
			if (!open)
			{
				open = true;

				// Dropping the first child removes the magpie, so its bubble is gone once the
				// chest is open.
				if (Children.Count > 0)
					Children.RemoveAt(0);
			}
		}

		public void GetItem()
		{
			switch (contents)
			{
				case Contents.Key:
					{
						GameState.Quinn.GetKey();
						break;
					}

				case Contents.Coins:
					{
						float bonus = Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.CoinChest);
						// The seed count is truncated after scaling, so a 1.2 bonus gives 30.
						room.AddPickUp((int)(25 * bonus), PickUp.Types.Seed, pos + new Vector2(0, -16), true);
						break;
					}

				case Contents.SuperCoins:
					{
						float bonus = Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.CoinChest);
						room.AddPickUp((int)(35 * bonus), PickUp.Types.Seed, pos + new Vector2(0, -16), true);
						room.AddPickUp(2, PickUp.Types.Gem, pos + new Vector2(0, -16), true);
						room.AddPickUp(1, PickUp.Types.Health, pos + new Vector2(0, -16), true);
						break;
					}

				case Contents.Perk:
					{
						Interface.SetPlacePerkMode(perk);
						break;
					}
			}
		}

		protected override void DrawI()
		{
			sprite.AddToQueue(Graphics.DrawMode.Normal);

			foreach (WorldObject wo in Children)
				wo.Draw();
		}
	}
}

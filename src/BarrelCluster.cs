/*
 * Scatters a random number of barrel sprites over platform tiles near a given tile and queues them
 * for drawing. The constructor picks random tiles in a 12-by-12 box that starts six tiles up and
 * left of that tile. It keeps only platform tiles not already used, and stops at the target count
 * or after 100 tries, so fewer barrels may appear.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static Eagle_Island.Map;

namespace Eagle_Island
{
	class BarrelCluster : Scenery
	{
		#region Fields

		private HashSet<Sprite> sprites;

		#endregion

		#region Construct
		public BarrelCluster(Room.Tile tile, Room room) : base(tile.Pos, room)
		{
			sprites = new HashSet<Sprite>();

			//Create a bit everywhere
			int barrelCount = 1 + CMath.Random(5);
			int tries = 0;
			HashSet<Room.Tile> usedTiles = new HashSet<Room.Tile>();

			while (tries < 100 && sprites.Count < barrelCount)
			{
				Room.Tile t = room.GetTile(tile.TilePos + new Vector2(-6, -6) + new Vector2(CMath.Random(12), CMath.Random(12)));
				if (t != null && t.Platform && !usedTiles.Contains(t))
				{
					usedTiles.Add(t);

					Sprite s = new Sprite(new Rectangle(80, 960, 32, 32), true, Graphics.Layer.SceneryAboveTiles,
						Graphics.Textures["scenery"], true);
					s.SetOriginBottom();
					s.SetPos(t.Pos + new Vector2(8, 1));
					s.SetSpriteRectX(CMath.Random(2) * 32);
					sprites.Add(s);
				}

				tries++;
			}
		}
		#endregion

		protected override void DrawI()
		{
			foreach (Sprite s in sprites)
				s.AddToQueue();
		}
	}
}

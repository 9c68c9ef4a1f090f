using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static Eagle_Island.Map;

namespace Eagle_Island
{
	public class Fence : Scenery
	{
		#region Fields

		private List<Sprite> sprites;
		private int pieceOffset;
		private bool first = true;

		#endregion

		#region Construct
		/// <summary>
		/// Walks right from the start tile along walkable ground, laying 16-pixel fence pieces
		/// until it reaches water, an edge, another fence or a random stop.
		/// </summary>
		public Fence(Map.Room.Tile tile) : base(tile.Pos, tile.Room)
		{
			sprites = new List<Sprite>();

			//Move along creating the fence
			Map.Room.Tile t = tile;
			while (t != null && t.PrimaryPlatform && !t.Water)
			{
				Vector2 pos = t.Pos + new Vector2(0, 1);

				//Check if we're near a fence
				foreach (Fence f in room.Scenery.OfType<Fence>())
				{
					if (f.IsPosNear(pos))
					{
						// Stops a short way before an existing fence so two fences never overlap.
						End(pieceOffset == 1);
						return;
					}
				}

				//Check if we're at the edge of the level or randomly a start piece
				if (t.TilePos.X >= room.TilePosXRight - 1 || (sprites.Count > 3 && Room.ChanceInR(4)))
				{
					End(pieceOffset == 1);
					return;
				}

				//Which sprite should be used?
				if (first)
				{
					sprites.Add(new Sprite(new Rectangle(400, 0, 16, 16), true, Graphics.Layer.ForeScenery, Graphics.Textures["scenery"]));
					first = false;
				}
				else
				{
					sprites.Add(new Sprite(new Rectangle(416, 0, 16, 16), true, Graphics.Layer.ForeScenery, Graphics.Textures["scenery"]));
					// Pieces cycle through three frames using pieceOffset from 0 to 2.
					sprites.Last().SetSpriteRectX(pieceOffset * 16);
				}

				sprites.Last().SetOriginBottomLeft();
				sprites.Last().SetPos(pos);

				//Move
				t = t.rightTile;

				//Update offset
				pieceOffset++;
				if (pieceOffset == 3)
					pieceOffset = 0;
			}

			// Ending just after a cycle starts drops the half-started piece; otherwise the last
			// one becomes the end frame.
			End(pieceOffset == 1);
		}

		private void End(bool isNewPiece)
		{
			if (sprites.Count > 0)
			{
				//If we just modified a new piece remove it
				if (isNewPiece)
					sprites.RemoveAt(sprites.Count - 1);
				else
					//If we're ending on a middle spot we need to adjust the sprite
					sprites.Last().SetSpriteRectX(32);
			}
		}
		#endregion

		#region Methods
		public bool IsPosNear(Vector2 pos)
		{
			foreach (Sprite s in sprites)
			{
				// A 2-pixel radius only matches sprites on the same spot.
				if (Vector2.Distance(s.Pos, pos) < 2)
					return true;
			}

			return false;
		}
		protected override void DrawI()
		{
			foreach (Sprite s in sprites)
				s.AddToQueue();
		}
		#endregion
	}
}

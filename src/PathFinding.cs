/*
 * Finds a walking route through one room's tile grid with A*, and returns it as a list of tile
 * centre positions running from start to goal. Both end points are first snapped to the nearest
 * clear tiles. Steps go only between orthogonal neighbours that are not solid. Each step costs a
 * Desirability score that rises for water and for nearby solid tiles, so routes tend to stay off
 * walls until close to the goal. The estimate of the remaining distance is the Manhattan distance
 * in tile units. If no route exists, the caller gets a list holding only the original start
 * position.
 */
using SelveNor;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eagle_Island
{
    static class PathFinding
    {
        public static List<Vector2> PathFind(Map.Room room, Vector2 startv, Vector2 endv)
        {
            var start = room.ClosestClearTile(startv);
            var goal = room.ClosestClearTile(endv);

            var closedList = new List<Map.Room.Tile>();
            var openList = new List<Map.Room.Tile>() {start};
            var cameFrom = new Dictionary<Map.Room.Tile, Map.Room.Tile>();

            var gScore = new Dictionary<Map.Room.Tile, int>();
            gScore.Add(start, 0);
            var predictedDistance = new Dictionary<Map.Room.Tile, float>();
            // The start's priority is the heuristic alone, because its cost so far is zero.
            predictedDistance.Add(start, Math.Abs(start.X - goal.X) + Math.Abs(start.Y - goal.Y));

            while (openList.Count > 0)
            {
                // OrderBy sorts the whole open list on each pass, so the tile with the lowest
                // cost-plus-estimate is picked; First never throws, because the loop guard keeps
                // the list non-empty.
                var current = openList.OrderBy(p => predictedDistance[p]).First();

                // Goal tiles are compared by coordinates, not by reference; when start equals
                // goal, the result is that single tile's centre.
                if (current.X == goal.X && current.Y == goal.Y)
                    return ToVectorList(ReconstructPath(cameFrom, goal));

                openList.Remove(current);
                closedList.Add(current);

                foreach (var neighbour in GetNeighborNodes(current))
                {
                    // The step cost is scored on the tile being left, not on the neighbour, and it
                    // is added to that tile's cost so far.
                    var tentativeGScore = gScore[current] + Desirability(current, goal);

                    // A closed tile is only looked at again when this route reaches it more
                    // cheaply; every closed tile already has a gScore entry, so the lookup is
                    // valid.
                    if (!closedList.Contains(neighbour) || tentativeGScore < gScore[neighbour])
                    {
                        if (!gScore.ContainsKey(neighbour) || tentativeGScore < gScore[neighbour])
                        {
                            // The predecessor is added or overwritten, so that ReconstructPath
                            // follows the cheapest known link.
                            if (cameFrom.Keys.Contains(neighbour))
                                cameFrom[neighbour] = current;
                            else
                                cameFrom.Add(neighbour, current);

                            gScore[neighbour] = tentativeGScore;
                            // The priority of a tile is its cost so far plus its Manhattan
                            // distance to the goal, both counted in tiles.
                            predictedDistance[neighbour] = gScore[neighbour] + Math.Abs(neighbour.X - goal.X) + Math.Abs(neighbour.Y - goal.Y);
                            if (!openList.Contains(neighbour))
                                openList.Add(neighbour);
                        }
                    }
                }
            }

            return new List<Vector2>() { startv };
        }

        /// <summary>
        /// Scores the cost of stepping out of a tile. Example: a water tile with random value r, 5
        /// tiles from the goal, with solid tiles directly left and up and two to the right, scores
        /// 1 + r + 5 + 5 + 3 = 14 + r. The penalties for nearby walls fade within 2 tiles of the
        /// goal, where the distance is Euclidean between TilePos values.
        /// </summary>
        static byte Desirability(Map.Room.Tile tile, Map.Room.Tile finalDestination)
        {
            var returnValue = new byte();
            if (tile.Water) returnValue++;

            returnValue += tile.RandomPathfindingDesirability;

            var distance = Vector2.Distance(tile.TilePos, finalDestination.TilePos);

            // Each threshold adds a ring of checks that reaches further out: adjacent walls cost
            // 5, walls two tiles away cost 3, and walls three tiles away cost 1.
            if (distance > 2)
            {
                if (tile.leftTile != null && tile.leftTile.Solid) returnValue += 5;
                if (tile.upTile != null && tile.upTile.Solid) returnValue += 5;
                if (tile.downTile != null && tile.downTile.Solid) returnValue += 5;
                if (tile.rightTile != null && tile.rightTile.Solid) returnValue += 5;
            }

            if (distance > 4)
            {
                if (tile.left2Tile != null && tile.left2Tile.Solid) returnValue += 3;
                if (tile.up2Tile != null && tile.up2Tile.Solid) returnValue += 3;
                if (tile.down2Tile != null && tile.down2Tile.Solid) returnValue += 3;
                if (tile.right2Tile != null && tile.right2Tile.Solid) returnValue += 3;
            }

            if (distance > 6)
            {
                if (tile.left2Tile != null && tile.left2Tile.leftTile != null && tile.left2Tile.leftTile.Solid) returnValue += 1;
                if (tile.up2Tile != null && tile.up2Tile.upTile != null && tile.up2Tile.upTile.Solid) returnValue += 1;
                if (tile.down2Tile != null && tile.down2Tile.downTile != null && tile.down2Tile.downTile.Solid) returnValue += 1;
                if (tile.right2Tile != null && tile.right2Tile.rightTile != null && tile.right2Tile.rightTile.Solid) returnValue += 1;
            }

            return returnValue;
        }

        /// <summary>
        /// Neighbours are checked in the order up, right, down, left; missing edge tiles and solid
        /// tiles are left out.
        /// </summary>
        static IEnumerable<Map.Room.Tile> GetNeighborNodes(Map.Room.Tile node)
        {
            var returnList = new List<Map.Room.Tile>();

            if (node.upTile != null && !node.upTile.Solid) returnList.Add(node.upTile);
            if (node.rightTile != null && !node.rightTile.Solid) returnList.Add(node.rightTile);
            if (node.downTile != null && !node.downTile.Solid) returnList.Add(node.downTile);
            if (node.leftTile != null && !node.leftTile.Solid) returnList.Add(node.leftTile);

            return returnList;
        }

        /// <summary>
        /// Walks the predecessor links back to a tile that has none (the start), then appends tiles
        /// on the way out of the recursion, so the list runs from start to goal; the recursion
        /// depth equals the path length.
        /// </summary>
        static List<Map.Room.Tile> ReconstructPath(Dictionary<Map.Room.Tile, Map.Room.Tile> cameFrom, Map.Room.Tile current)
        {
            if (!cameFrom.Keys.Contains(current))
                return new List<Map.Room.Tile>() { current };

            var p = ReconstructPath(cameFrom, cameFrom[current]);
            p.Add(current);
            return p;
        }

        /// <summary>
        /// Uses CentrePos, so the waypoints are tile centres and not corners.
        /// </summary>
        static List<Vector2> ToVectorList(List<Map.Room.Tile> tiles)
        {
            var returnM = new List<Vector2>();

            foreach (var t in tiles)
                returnM.Add(t.CentrePos);

            return returnM;
        }
    }
}

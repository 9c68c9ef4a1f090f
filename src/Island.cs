/*
 * Loads the island's room layouts from text assets into a static lookup keyed by display name.
 * Load must run before Rooms is read, because the dictionary is only created there. Each RoomData
 * parses one file in three parts: a comma-separated header, then "key:value" settings up to a "="
 * line, then the rows of the obstacle grid.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Eagle_Island {

    public static class Island {

        /// <summary>
        /// Stays null until Load runs. Calling Load again replaces it with a fresh dictionary.
        /// </summary>
        private static Dictionary<string, RoomData> rooms;
        public static Dictionary<string, RoomData> Rooms { get { return rooms; } }

        public static void Load() {
            rooms = new Dictionary<string, RoomData>();
            // Keys are display names and arguments are asset file names. A duplicate key would
            // make Add throw.
            rooms.Add("West Beach", new RoomData("westBeach"));
            rooms.Add("First Cave", new RoomData("firstCave"));
            rooms.Add("Sea Cave", new RoomData("seaCave"));
        }

        public class RoomData {

            private Vector2 pos;
            private int width, height;
            private int waterHeight;
            private bool outside;
            private Map.Theme theme;
            /// <summary>
            /// Each setting line whose key is not recognised is kept whole as its ':'-split parts,
            /// in file order.
            /// </summary>
            private List<string[]> objectData;
            private string obstacleData;

            public Map.Theme Theme { get { return theme; } }
            public int Width { get { return width; } }
            public int Height { get { return height; } }
            public int WaterHeight { get { return waterHeight; } }
            public Vector2 Pos { get { return pos; } }
            public bool Outside { get { return outside; } }
            public List<string[]> ObjectData { get { return objectData; } }
            public string ObstacleData { get { return obstacleData; } }

            public RoomData(string file) {
                objectData = new List<string[]>();
                var sb = new System.Text.StringBuilder();
                // The reader is disposed when the constructor exits. If the file ends early,
                // ReadLine returns null and the following Split throws.
                using var reader = new StreamReader(TitleContainer.OpenStream("Maps\\Island\\" + file + ".txt"));
                var line = reader.ReadLine().Split(',');
                // The header is "x,y,width,height". Convert.ToInt16 throws on values outside
                // -32768..32767 or on text that is not a number.
                pos = new Vector2(Convert.ToInt16(line[0]), Convert.ToInt16(line[1]));
                width = Convert.ToInt16(line[2]);
                height = Convert.ToInt16(line[3]);
                // Acts as the default when the file has no "water" line.
                waterHeight = 100000;
                while (true) {
                    line = reader.ReadLine().Split(':');
                    if (line[0] == "=")
                        break;
                    else if (line[0] == "water")
                        waterHeight = Convert.ToInt16(line[1]);
                    else if (line[0] == "environment")
                        outside = line[1] == "outside";
                    else if (line[0] == "theme")
                        theme = Map.GetTheme((Map.Theme.ThemeName)Enum.Parse(typeof(Map.Theme.ThemeName), line[1]));
                    else
                        objectData.Add(line);
                }
                // Reads height * Map.TilesHigh + 2 lines and joins them with no separators. Code
                // reading obstacleData therefore has to index it by fixed row length.
                for (int y = 0; y < height * Map.TilesHigh + 2; y++)
                    sb.Append(reader.ReadLine());
                obstacleData = sb.ToString();
            }

        }

    }

}

/*
 * Loads every dialogue line once at start-up and hands them out by id. Init must run before
 * GetChatter, and an unknown id throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    static class ChatterMaster
    {
        private static Dictionary<string, Chatter> chatters;
 
        public static Chatter GetChatter(string id)
        {
            return chatters[id];
        }

        public static void Init()
        {
            chatters = new Dictionary<string, Chatter>();

            using System.IO.StreamReader reader = new System.IO.StreamReader(TitleContainer.OpenStream("Dialogue\\dialogue.txt"));
            while (!reader.EndOfStream)
            {
                // Each line reads id|objectId|text|options, with options separated by '@' and each
                // written as text~chatterId, so "a|0|Hi|next~b" links a to b. A repeated id throws
                // on Add.
                string[] line = reader.ReadLine().Split('|');
                string[] options = line[3].Split('@');

                Chatter c = new Chatter(line[0], 
                                        byte.Parse(line[1]),
                                        line[2]);

                foreach (string opt in options)
                {
                    string[] sides = opt.Split('~');
                    c.AddOption(sides[0], sides[1]);
                }

                chatters.Add(line[0], c);
            }
        }
    }
}

/*
 * One dialogue line and its follow-ups. nextOptions maps option text to the id of the next
 * Chatter. Response reads the first entry's key: "end" closes the conversation, "next" continues
 * with its id, and any other key means a choice among options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    class Chatter
    {
        private byte objectId;
        private string id;
        private string text;
        private Dictionary<string, string> nextOptions;

        public string Text
        {
            get { return text; }
        }

        public enum Responses
        {
            Next,
            End,
            Options
       }

        /// <summary>
        /// Throws InvalidOperationException when no option was ever added, because First needs an
        /// entry.
        /// </summary>
        public Responses Response
        {
            get
            {
                if (nextOptions.First().Key == "end")
                {
                    return Responses.End;
                }

                if (nextOptions.First().Key == "next")
                {
                    return Responses.Next;
                }

                return Responses.Options;
            }
        }

        public Chatter(string id, byte objectId, string text)
        {
            this.id = id;
            this.objectId = objectId;
            this.text = text;
            nextOptions = new Dictionary<string, string>();
        }

        /// <summary>
        /// One-off line whose only option ends the conversation.
        /// </summary>
        public Chatter(string text)
        {
            id = "";
            objectId = 0;
            this.text = text;
            nextOptions = new Dictionary<string, string>();

            nextOptions.Add("end", "end");
        }

        public void AddOption(string text, string chatterId)
        {
            nextOptions.Add(text, chatterId);
        }

        public string GetFirstOptionChatterId()
        {
            return nextOptions.First().Value;
        }

        public string GetOptionChatterId(string text)
        {
            // Single throws unless exactly one key matches; keys are unique, so only an unknown
            // text fails.
            return nextOptions.Single(o => o.Key == text).Value;
        }
    }
}

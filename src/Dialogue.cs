/*
 * Typewriter-style dialogue box. Begin and SayOnce load a Chatter's text through SetText and
 * switch the interface to dialogue mode. Update reveals characters by counting down wait, lets a
 * tap finish the line or move on, and slides the panel in or out. Draw renders the revealed prefix
 * of the same string. Inline codes control pacing and styling, and NextCharacter and Draw must
 * skip them the same way for the revealed count to line up.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Eagle_Island
{
    static class Dialogue
    {
        private static string current;
        /// <summary>
        /// Count of characters of current revealed so far; Draw renders indices below it.
        /// </summary>
        private static int characters;

        private const float defaultSpeed = 0.4f;
        /// <summary>
        /// Subtracted from wait each update: 0.1 is slow, 0.4 default and 0.5 fast.
        /// </summary>
        private static float speed;
        private static float wait;
        private static float lerpIn;
        /// <summary>
        /// Set to 1 on each reveal and reduced by 0.25 per update, so the newest letter is lifted
        /// up to 4 px and drops into place over four updates.
        /// </summary>
        private static float lastLetterDrop;
        private static float nextBlink;
        private static bool open;
        private static bool done;
        private static Sprite spriteNext;
        private static Chatter chatter;
        private static Dictionary<char, Color> colors;

        public static bool Open
        {
            get { return open; }
        }

        public static void Init()
        {
            spriteNext = new Sprite(new Rectangle(2043, 67, 5, 8), false, Graphics.Layer.None);
            colors = new Dictionary<char, Color>();
            // Keys are the colour letters used in "[" tags, and n is the default text colour.
            colors.Add('n', new Color(105, 90, 77));
            colors.Add('r', new Color(144, 34, 34));
            colors.Add('g', new Color(45, 123, 35));
            colors.Add('b', new Color(29, 94, 132));
        }

        public static void Begin(string chatterId)
        {
            Interface.SetDialogueMode();
            open = true;
            // Requires ChatterMaster.Init to have loaded chatterId.
            chatter = ChatterMaster.GetChatter(chatterId);
            SetText(chatter.Text);
        }

        public static void SayOnce(string str)
        {
            Interface.SetDialogueMode();
            open = true;
            chatter = new Chatter(str);
            SetText(chatter.Text);
        }

        public static void Update()
        {
            if (open)
            {
                // Slides the panel in by 0.1 per update, taking ten updates; the closed branch
                // below slides it out the same way.
                if (lerpIn < 1.0f)
                    lerpIn += 0.1f;

                if (!done)
                {
                    // At the default speed of 0.4, a plain letter that adds 1 to wait appears
                    // about every 2.5 updates, and a sentence end that adds 6 pauses about 15.
                    wait -= speed;

                    if (wait <= 0)
                    {
                        NextCharacter(true);
                    }

                    nextBlink = 0.0f;

                    if (Input.Tap(Input.Actions.Attack, true) ||
                        Input.Tap(Input.Actions.Jump, true))
                    {
                        Audio.Play("interface_dialogue_end");
                        // A tap reveals the rest at once and silently, because
                        // NextCharacter(false) skips the letter sound.
                        while (!done)
                        {
                            NextCharacter(false);
                        }
                    }
                }
                else
                {
                    if (Input.Tap(Input.Actions.Attack, true) ||
                        Input.Tap(Input.Actions.Jump, true))
                    {
                        Input.DisableFurtherInput();
                        Next();
                    }

                    // nextBlink runs from 0 to 2 over 40 updates. Draw shows the prompt while its
                    // whole part is even, so it is on for 20 updates and off for 20.
                    nextBlink += 0.05f;
                    if (nextBlink > 2.0f)
                        nextBlink = 0.0f;
                }
            }
            else //Closed
            {
                if (lerpIn > 0.0f)
                    lerpIn -= 0.1f;
            }

            if (lastLetterDrop > 0)
                lastLetterDrop -= 0.25f;
        }

        private static void Next()
        {
            Audio.Play("interface_dialogue_end");

            if (chatter.Response == Chatter.Responses.End)
            {
                open = false;
                Interface.SetGameplayMode();
                return;
            }

            if (chatter.Response == Chatter.Responses.Next)
            {
                Begin(chatter.GetFirstOptionChatterId());
                return;
            }
        }

        /// <summary>
        /// Reveals the next visible character and uses up pacing codes on the way, with no delay or
        /// sound for them. characters sits one past the character read, so reaching current.Length
        /// leaves only the trailing space that SetText appended, and the line is done.
        /// </summary>
        private static void NextCharacter(bool withSound)
        {
            bool searching = true;
            lastLetterDrop = 1.0f;

            while (searching)
            {
                characters++;

                if (characters < current.Length)
                {
                    string str = current.Substring(characters - 1, 1);

                    if (str == "<")
                        speed = 0.1f;
                    else if (str == ">")
                        speed = 0.5f;
                    else if (str == "^")
                        speed = Dialogue.defaultSpeed;
                    else if (str == "[")
                        characters += 2;
                    else if (str == "~")
                        wait += 6;
                    else
                    {
                        searching = false;

                        if (str == ",")
                            wait += 3;
                        else if ((str == "." && current.Substring(characters, 1) != ".") || str == "!" || str == "?")
                            wait += 6;
                        else
                            wait += 1;

                        if (withSound && str != " " && str != "\n")
                            Audio.Play("interface_dialogue");
                    }
                }
                else //If you're done
                {
                    searching = false;
                    done = true;
                }
            }
        }

        public static void Draw(SpriteBatch sb, bool graphicsOrWaterMask)
        {
            if (lerpIn > 0.0f)
            {
                // The offset eases from 32 px below when lerpIn is near 0 to nothing when fully
                // open, because SmoothStep is evaluated only from 0.5 to 1.
                Vector2 addY = new Vector2(0, MathHelper.SmoothStep(64, 0, 0.5f + (lerpIn / 2)));
                sb.Draw(Graphics.Textures["a"], new Vector2(64, 170) + addY,
                    new Rectangle(1742, 0, 306, 67), graphicsOrWaterMask ? Color.White : Color.Black);

                // The water-mask pass needs only the panel's shape, drawn in black.
                if (!graphicsOrWaterMask)
                    return;

                // Finds where to wrap: widths are summed up to 270 px, and the last space seen
                // before that becomes the break. Text that never reaches 270 px keeps the trailing
                // space as its break, so it stays on one line.
                float wordMax = 0;
                int wordStart = 0;
                for (int i = 0; i < current.Length; i++)
                {
                    if (current[i] == ' ')
                        wordStart = i;
                    else if (current[i] == '>' || current[i] == '<' ||
                             current[i] == '^' || current[i] == '~')
                    {
                        i += 1;
                    }
                    else if (current[i] == '[')
                        i += 3;
                    wordMax += Graphics.SfClassified.MeasureString(current[i].ToString()).X;

                    if (wordMax >= 270)
                        break;
                }

                Vector2 pos = new Vector2(82, 186);
                int charNum = 0;
                bool waving = false;
                Color textColor = colors['n'];

                while (charNum < characters)
                {
                    if (current[charNum] == '[')
                    {
                        switch (current[charNum + 1])
                        {
                            case 'n':
                            case 'r':
                            case 'g':
                            case 'b':
                                textColor = colors[current[charNum + 1]];
                                break;
                            case 'w':
                                waving = true;
                                break;
                            case 's':
                                waving = false;
                                break;
                        }
                        charNum += 3;
                        continue;
                    }
                    else if (current[charNum] == '<' || current[charNum] == '^' ||
                             current[charNum] == '>' || current[charNum] == '~')
                    {
                        charNum += 1;
                        continue;
                    }

                    // A space at the start of either row is neither drawn nor advanced over.
                    if (!(pos.X == 82 && current[charNum] == ' '))
                    {
                        Vector2 wave = Vector2.Zero;
                        if (waving)
                        {
                            // The rounded sine gives each waving letter a -1, 0 or 1 px offset,
                            // shifted in phase by its index.
                            wave.Y = (float)Math.Round(Math.Sin(GameState.CountFramesAndPaused / 7.0f + charNum));
                        }
                        if (charNum == (characters - 1))
                        {
                            wave.Y -= lastLetterDrop * 4.0f;
                        }
                        Graphics.DrawString(sb, Graphics.SfClassified,
                                            current[charNum].ToString(),
                                            pos + wave + addY, Graphics.TextAlign.Left,
                                            textColor);

                        pos.X += Graphics.SfClassified.MeasureString(current[charNum].ToString()).X;
                    }

                    charNum++;

                    // After the break space, drawing continues on the second row at y 208.
                    if (charNum == wordStart)
                        pos = new Vector2(82, 208);
                }

                if (done)
                {
                    if ((int)nextBlink % 2 == 0)
                    {
                        // The prompt takes the colour of the last tag reached.
                        spriteNext.SetColor(textColor);
                        spriteNext.SetPos(new Vector2(357, 222));
                        spriteNext.Draw(sb, false);
                    }
                }
            }
        }

        private static void SetText(string text)
        {
            // The appended space marks the end and gives room for lookahead, and wait starting at
            // 5 delays the first letter.
            done = false;
            current = text + ' ';
            characters = 0;
            wait = 5;
            speed = Dialogue.defaultSpeed;
        }
    }
}

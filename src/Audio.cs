/*
 * Loads every sound, ambience loop and music track into one static store at startup, then plays
 * them as one-shot or position-tracked instances. Each played sound is wrapped in an Instance and
 * kept in a set, so that the per-frame Update can move the 3D listener to the camera, re-aim
 * positioned sounds and drop finished ones. Init must run before any Play call, and Update must
 * run once per frame. Music is layered as a calm track plus an optional action track: PlaySong
 * starts them, UpdateMusic blends the action layer on the current room's enemy count, and StopSong
 * fades both out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;

namespace Eagle_Island
{
    static class Audio
    {
        /// <summary>
        /// Wraps one playing SoundEffectInstance; it starts playing as soon as it is constructed,
        /// so creating one is the same as playing the sound.
        /// </summary>
        public class Instance
        {
            #region Private Fields

            /// <summary>
            /// Only instances built with a world object get an emitter; hasWorldObject gates every
            /// use of emitter and worldObject.
            /// </summary>
            SoundEffectInstance soundEffectInstance;
            AudioEmitter emitter;
            WorldObject worldObject;
            bool hasWorldObject;
            /// <summary>
            /// Holds the dictionary key the sound was created from, so Audio.Play with ifNotPlaying
            /// can find duplicates by name.
            /// </summary>
            string name;

            #endregion Private Fields

            #region Public Properties

            public string Name
            {
                get { return name; }
            }

            /// <summary>
            /// A non-looped SoundEffectInstance reaches Stopped when it finishes, so Audio.Update
            /// uses this to prune the instance set.
            /// </summary>
            public bool Ended
            {
                get { return soundEffectInstance.State == SoundState.Stopped; }
            }

            #endregion Public Properties

            #region Public Constructors

            /// <summary>
            /// Plays with no position, at pitch 0 and full volume; Update on this instance never
            /// does anything.
            /// </summary>
            public Instance(string soundEffect)
            {
                Init(soundEffect, 0, 1);
            }

            public Instance(string soundEffect, WorldObject worldObject)
            {
                Init(soundEffect, worldObject, 0, 1);
            }

            public Instance(string soundEffect, WorldObject worldObject, float pitch)
            {
                Init(soundEffect, worldObject, pitch, 1);
            }

            public Instance(string soundEffect, WorldObject worldObject, float pitch, float volume)
            {
                Init(soundEffect, worldObject, pitch, volume);
            }

            #endregion Public Constructors


            #region Public Methods

            /// <summary>
            /// Scales a CMath.Random(100) draw into a pitch offset; for example, a draw of 50 with
            /// amount 0.4 gives 50 / 100 * 0.4 = 0.2.
            /// </summary>
            public static float GetRandomPitch(float amount)
            {
                return CMath.Random(100) / 100f * amount;
            }

            /// <summary>
            /// Unpositioned path: pitch is passed through unclamped, volume is clamped to 0..1, and
            /// a missing key in soundEffects throws a KeyNotFoundException.
            /// </summary>
            void Init(string soundEffect, float pitch, float volume)
            {
                name = soundEffect;
                soundEffectInstance = Audio.soundEffects[soundEffect].CreateInstance();
                soundEffectInstance.Pitch = pitch;
                soundEffectInstance.Volume = MathHelper.Clamp(volume, 0, 1);
                soundEffectInstance.Play();
            }

            /// <summary>
            /// Positioned path: it plays first, then creates the emitter and calls Update so the 3D
            /// panning is applied on the first frame.
            /// </summary>
            void Init(string soundEffect, WorldObject worldObject, float pitch, float volume)
            {
                // Negative pitches become 0 here, so random pitch offsets can only raise the
                // sound; for example, -0.3 plays at 0.
                pitch = MathHelper.Clamp(pitch, 0, 1);
                name = soundEffect;
                this.worldObject = worldObject;
                hasWorldObject = true;
                soundEffectInstance = Audio.soundEffects[soundEffect].CreateInstance();
                soundEffectInstance.Pitch = pitch;
                soundEffectInstance.Volume = MathHelper.Clamp(volume, 0, 1);
                soundEffectInstance.Play();
                emitter = new AudioEmitter();
                Update();
            }

            /// <summary>
            /// Re-applies 3D positioning each frame so the sound follows its world object as it
            /// moves; the static listener must already exist, which Audio.Init guarantees.
            /// </summary>
            public void Update()
            {
                if (hasWorldObject)
                {
                    // Emitters sit at depth 0 while the listener is placed at depth 100, so even a
                    // sound at the camera centre has some distance.
                    emitter.Position = new Vector3(worldObject.Pos, 0);
                    soundEffectInstance.Apply3D(listener, emitter);
                }
            }

            #endregion Public Methods

        }

        #region Private Fields

        /// <summary>
        /// Keyed by short names such as "man_jump" or "music_glade_calm"; filled only during Init.
        /// </summary>
        static Dictionary<string, SoundEffect> soundEffects;
        static AudioListener listener;
        /// <summary>
        /// Live sound instances; entries stay here until the first Update after they stop.
        /// </summary>
        static HashSet<Instance> instances;

        /// <summary>
        /// The current music layers; songCalm being null means no song has ever been started, which
        /// disables UpdateMusic.
        /// </summary>
        static SoundEffectInstance songCalm;
        static SoundEffectInstance songAction;
        static SoundEffectInstance water;
        static bool musicPlaying;
        /// <summary>
        /// actionFadeWait is a hold timer that delays the fade-out after enemies clear, and
        /// actionFade is the action layer's volume from 0 to 1.
        /// </summary>
        static float actionFadeWait;
        static float actionFade;

        #endregion Private Fields

        #region Public Properties

        public static bool MusicPlaying { get { return musicPlaying; } }

        #endregion Public Properties

        #region Public Methods
        


        /// <summary>
        /// The order matters: the dictionary must exist before LoadSound, and "water" must be
        /// loaded before PlayWater. Registering the same key twice makes Dictionary.Add throw.
        /// </summary>
        public static void Init()
        {
            instances = new HashSet<Instance>();
            listener = new AudioListener();
            // Sets the global distance scale for 3D attenuation, so world distances in pixels map
            // to audible falloff.
            SoundEffect.DistanceScale = 200;

            soundEffects = new Dictionary<string, SoundEffect>();
            LoadSound("man_grab", "player/grab");
            LoadSound("man_jump", "player/jump");
            LoadSound("man_ready", "player/ready");
            LoadSound("man_swim", "man_swim");
            LoadSound("chest_perk", "player/chest_perk");
            LoadSound("chest_coins", "player/chest_coins");
            LoadSound("chest_big", "player/chest_big");
            LoadSound("item_get", "item_get");
            LoadSound("seed_bounce0", "seed_bounce0");
            LoadSound("seed_bounce1", "seed_bounce1");
            LoadSound("seed_bounce2", "seed_bounce2");
            LoadSound("seed_collect", "seed_collect");
            LoadSound("gem_bounce", "gem_bounce");
            LoadSound("man_footstep_grass", "man_footstep_grass");
            LoadSound("man_footstep_sand", "man_footstep_sand");
            LoadSound("man_footstep_snow", "man_footstep_snow");
            LoadSound("man_footstep_wood", "man_footstep_wood");
            LoadSound("man_footstep_water", "man_footstep_water_recordist_e");
            LoadSound("man_footstep_stone", "man_footstep_stone");
            LoadSound("man_footstep_rock", "man_footstep_rock");
            LoadSound("man_hit", "man_hit");
            LoadSound("bird_fly", "bird_fly");
            LoadSound("bird_return", "bird_return");
            LoadSound("bird_landarm", "bird_landarm");
            LoadSound("bird_hit", "bird_hit");
            LoadSound("bird_ice", "bird_ice");
            LoadSound("bird_electric", "bird_electric");
            LoadSound("bird_explode", "bird_explode");
            LoadSound("bird_explode_small", "bird_explode_small");
            LoadSound("bird_tear", "bird_tear");
            LoadSound("bird_stun", "bird_stun");
            LoadSound("enemy_pop", "enemy_pop");
            LoadSound("enemy_smash", "enemies/enemy_smash");
            LoadSound("enemy_impact", "enemies/enemy_impact");
            LoadSound("combo_1", "enemies/combo_1");
            LoadSound("combo_2", "enemies/combo_2");
            LoadSound("combo_3", "enemies/combo_3");
            LoadSound("combo_4", "enemies/combo_4");
            LoadSound("combo_5", "enemies/combo_5");
            LoadSound("combo_6", "enemies/combo_6");
            LoadSound("combo_7", "enemies/combo_7");
            LoadSound("combo_8", "enemies/combo_8");
            LoadSound("combo_9", "enemies/combo_9");
            LoadSound("player_jump0", "player/jump0");
            LoadSound("player_jump1", "player/jump1");
            LoadSound("player_jump2", "player/jump2");
            LoadSound("player_land0", "player/land0");
            LoadSound("player_land1", "player/land1");
            LoadSound("player_land2", "player/land2");
            LoadSound("splash", "splash");
            LoadSound("splash_small", "splash_small");
            LoadSound("rockbreak", "rockbreak");
            LoadSound("burster_ice_burst", "enemies/burster_ice_burst");
            LoadSound("burster_ice_release", "enemies/burster_ice_release");
            LoadSound("burster_ice_hit", "enemies/burster_ice_hit");
            LoadSound("burster_ice_launch", "enemies/burster_ice_launch");
            LoadSound("burster_ice_explode", "enemies/burster_ice_explode");
            LoadSound("plantsnapper_chomp", "enemies/plantsnapper_chomp");
            LoadSound("mushroom_blow", "enemies/mushroom_blow");
            LoadSound("mushroom_suck", "enemies/mushroom_suck");
            LoadSound("bear_roar", "enemies/bear_roar");
            LoadSound("bear_stomp", "enemies/bear_stomp");
            LoadSound("bear_spike", "enemies/bear_spike");
            LoadSound("mole_dig", "enemies/mole_dig");
            LoadSound("mole_digshort", "enemies/mole_digshort");
            LoadSound("mole_burst", "enemies/mole_burst");
            LoadSound("mole_throw", "enemies/mole_throw");
            LoadSound("mole_rockbreak", "enemies/mole_rockbreak");
            LoadSound("mole_laugh0", "enemies/mole_laugh0");
            LoadSound("mole_laugh1", "enemies/mole_laugh1");
            LoadSound("mole_laugh2", "enemies/mole_laugh2");
            LoadSound("warp_rise", "warp_rise");
            LoadSound("exit_open", "exit_open");
            LoadSound("exit_unlock", "exit_unlock");
            LoadSound("exit_shut", "exit_shut");
            LoadSound("exit_slam", "exit_slam");
            LoadSound("exit_smallslam", "exit_smallslam");
            LoadSound("interface_fadeout", "interface/interface_fadeout");
            LoadSound("interface_fadein", "interface/interface_fadein");
            LoadSound("interface_dialogue", "interface/interface_dialogue");
            LoadSound("interface_dialogue_end", "interface/interface_dialogue_end");
            LoadSound("interface_healthbreak", "interface/interface_healthbreak");
            LoadSound("interface_change", "interface/interface_change");
            LoadSound("interface_gainperk", "interface/interface_gainperk");
            LoadSound("interface_flipperk", "interface/interface_flipperk");
            LoadSound("interface_bin", "interface/interface_bin");
            LoadSound("interface_feather", "interface/interface_feather");
            LoadSound("interface_feathererror", "interface/interface_feathererror");
            LoadSound("interface_feathertick", "interface/interface_feathertick");
            LoadSound("interface_gem", "interface/interface_gem");
            LoadSound("interface_heal", "interface/interface_heal");

            // The looping water bed is loaded like any other sound; PlayWater at the end of Init
            // depends on it.
            LoadSound("water", "ambience/water");

            // Each theme gets an outdoor loop and an indoor loop; several themes reuse one file
            // for both.
            LoadAmbience(Map.Theme.ThemeName.Glade, false, "forest");
            LoadAmbience(Map.Theme.ThemeName.Glade, true, "forest");
            LoadAmbience(Map.Theme.ThemeName.Peak, false, "snow_recordist_a");
            LoadAmbience(Map.Theme.ThemeName.Peak, true, "snow_recordist_a");
            LoadAmbience(Map.Theme.ThemeName.Canyon, false, "desert_recordist_b");
            LoadAmbience(Map.Theme.ThemeName.Canyon, true, "mines_recordist_c");
            LoadAmbience(Map.Theme.ThemeName.Swamp, false, "swamp_recordist_d");
            LoadAmbience(Map.Theme.ThemeName.Swamp, true, "swamp_recordist_d");
            LoadAmbience(Map.Theme.ThemeName.SeaSide, false, "seasideoutside");
            LoadAmbience(Map.Theme.ThemeName.SeaSide, true, "seaside");

            // A true flag stores a calm/action pair under "_calm" and "_action" keys; a false flag
            // stores one track under the plain name.
            LoadSong("music_glade", "bitsomeforest", true);
            LoadSong("music_glade2", "junglefever", true);
            LoadSong("music_canyon", "howling", true);
            LoadSong("music_miniboss", "miniboss", false);
            LoadSong("music_title", "Sunset over Eagle Island", false);

            PlayWater();
        }

        static void LoadSong(string name, string filename, bool complex)
        {
            if (complex)
            {
                soundEffects.Add(name + "_calm", GameState.Content.Load<SoundEffect>("music/" + filename + "_calm"));
                soundEffects.Add(name + "_action", GameState.Content.Load<SoundEffect>("music/" + filename + "_action"));
            }
            else
            {
                soundEffects.Add(name, GameState.Content.Load<SoundEffect>("music/" + filename));
            }
            // Leaves the action layer silent, so the first song starts without its action track
            // audible.
            actionFade = 0;
        }
        

        static void LoadSound(string name, string filename)
        {
            soundEffects.Add(name, GameState.Content.Load<SoundEffect>("sounds/" + filename));
        }

        /// <summary>
        /// Ambience loops are created silent and looped but not played here; the theme receives the
        /// instance and controls its volume and playback.
        /// </summary>
        static void LoadAmbience(Map.Theme.ThemeName theme, bool interior, string filename)
        {
            SoundEffectInstance ambience = GameState.Content.Load<SoundEffect>("sounds/ambience/" + filename).CreateInstance();
            ambience.Volume = 0;
            ambience.IsLooped = true;
            Map.GetTheme(theme).SetAmbience(interior, ambience);
        }

        public static void Reset()
        {
        }

        /// <summary>
        /// Call once per frame; waterVolume is the target loudness for the water bed, clamped to
        /// 0..1.
        /// </summary>
        public static void Update(float waterVolume)
        {
            listener.Position = new Vector3(Camera.DisplayPosCenter, 100);
            foreach (Instance instance in instances)
            {
                instance.Update();
            }
            // Removal happens after the loop, because a HashSet cannot be modified while foreach
            // is enumerating it.
            instances.RemoveWhere(i => i.Ended);

            UpdateMusic();

            // The water volume moves toward the target by 0.01 per call; for example, rising from
            // 0 to a target of 0.5 takes 50 frames.
            float waterV = water.Volume;
            waterVolume = MathHelper.Clamp(waterVolume, 0, 1);
            if (waterV < waterVolume) waterV += 0.01f;
            else if (waterV > waterVolume) waterV -= 0.01f;
            waterV = MathHelper.Clamp(waterV, 0, 1);
            water.Volume = waterV;
        }

        /// <summary>
        /// Fire-and-forget sound with no position; the instance is kept only so it can be pruned
        /// and matched by name.
        /// </summary>
        public static void Play(string soundEffect)
        {
            instances.Add(new Instance(soundEffect));
        }

        /// <summary>
        /// With ifNotPlaying set, an existing instance of the same name suppresses the new one,
        /// including an instance that finished this frame but has not yet been pruned.
        /// </summary>
        public static void Play(string soundEffect, bool ifNotPlaying)
        {
            if (ifNotPlaying)
            {
                foreach (Instance instance in instances)
                    if (instance.Name == soundEffect)
                        return;
            }
            Play(soundEffect);
        }

        /// <summary>
        /// Starts the water loop silent at Init; Update then ramps its volume, so it never needs
        /// restarting.
        /// </summary>
        static void PlayWater()
        {
            water = soundEffects["water"].CreateInstance();
            water.IsLooped = true;
            water.Volume = 0;
            water.Play();
        }

        /// <summary>
        /// Runs only once a song has been started. While music plays, enemies push the action layer
        /// up quickly, and it drops slowly after a hold; when music is stopped, both layers fade
        /// out.
        /// </summary>
        static void UpdateMusic()
        {
            if (songCalm != null)
            {
                if (musicPlaying)
                {
                    if (Map.CurrentRoom.CountEnemies > 0)
                    {
                        // Any enemy refills the hold, and the action layer rises 0.025 per frame,
                        // which reaches full volume in 40 frames.
                        actionFadeWait = 1;
                        if (actionFade < 1) actionFade += 0.025f;
                        if (actionFade > 1) actionFade = 1;
                    }
                    else
                    {
                        // The hold drains 0.003 per frame, so about 334 enemy-free frames pass
                        // before the fade begins.
                        if (actionFadeWait > 0) actionFadeWait -= 0.003f;
                        if (actionFadeWait < 0) actionFadeWait = 0;

                        // The clamp just above sets the hold to exactly 0, which this equality
                        // test relies on. The fade then takes 500 frames to go from 1 to 0.
                        if (actionFadeWait == 0 && actionFade > 0)
                            actionFade -= 0.002f;

                        if (actionFade < 0) actionFade = 0;
                    }
                    // The calm layer's volume is left untouched while playing; only the action
                    // layer is mixed in over it.
                    if (songAction != null)
                        songAction.Volume = actionFade;
                }
                else
                {
                    // Fade-out runs at 0.01 per frame, and each layer is stopped once it reaches
                    // 0.01 or below; from full volume this takes about 99 frames.
                    if (songCalm.Volume > 0.01f) songCalm.Volume -= 0.01f;
                    if (songCalm.Volume <= 0.01f) songCalm.Stop();
                    if (songAction != null)
                    {
                        if (songAction.Volume > 0.01f) songAction.Volume -= 0.01f;
                        if (songAction.Volume <= 0.01f) songAction.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Any current song is cut instantly, not faded. The layered "music_&lt;name&gt;_calm" form
        /// is tried first, then the single "music_&lt;name&gt;" form.
        /// </summary>
        public static void PlaySong(string name)
        {
            // StopSong clears musicPlaying, so the flag has to be set again right after it.
            StopSong(true);
            musicPlaying = true;
            if (soundEffects.ContainsKey(("music_" + name + "_calm")))
            {
                songCalm = soundEffects["music_" + name + "_calm"].CreateInstance();
                songAction = soundEffects["music_" + name + "_action"].CreateInstance();
                songCalm.IsLooped = true;
                songAction.IsLooped = true;
                songCalm.Play();
                songAction.Play();
            }
            else if (soundEffects.ContainsKey(("music_" + name)))
            {
                songCalm = soundEffects["music_" + name].CreateInstance();
                songCalm.IsLooped = true;
                songCalm.Play();
                if (songAction != null) songAction.Stop();
            }
        }

        /// <summary>
        /// Without immediately, this only clears the flag, and UpdateMusic fades both layers out
        /// over the following frames.
        /// </summary>
        public static void StopSong(bool immediately = false)
        {
            musicPlaying = false;
            if (immediately && songCalm != null) songCalm.Stop();
            if (immediately && songAction != null) songAction.Stop();
        }

        /// <summary>
        /// Positioned sound with an exact pitch, which Instance still clamps to 0..1.
        /// </summary>
        public static void PlayPitch(string soundEffect, WorldObject worldObject, float pitch)
        {
            instances.Add(new Instance(soundEffect, worldObject, pitch));
        }

        public static void Play(string soundEffect, WorldObject worldObject)
        {
            instances.Add(new Instance(soundEffect, worldObject));
        }

        /// <summary>
        /// pitchRandom is the maximum random pitch raise, as computed by GetRandomPitch.
        /// </summary>
        public static void Play(string soundEffect, WorldObject worldObject, float pitchRandom)
        {
            instances.Add(new Instance(soundEffect, worldObject, Instance.GetRandomPitch(pitchRandom)));
        }

        public static void Play(string soundEffect, WorldObject worldObject, float pitchRandom, float volume)
        {
            instances.Add(new Instance(soundEffect, worldObject, Instance.GetRandomPitch(pitchRandom), volume));
        }

        #endregion Public Methods
    }
}

using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Eagle_Island {
    public class Quinn : WorldObject {

        /// <summary>
        /// A throw goes through these flags in order: grabbed is set when the bird is summoned,
        /// birdReachMan the first frame it is within reach, and throwing while the throw animation
        /// plays. grabbed and throwing are both cleared when that animation ends.
        /// </summary>
        private bool grabbed, throwing, birdReachMan, gameOvered;
        /// <summary>
        /// 0 means not warping, 1 means rising off the current room, 2 means descending onto the
        /// destination warp pad.
        /// </summary>
        private byte warping;

        /// <summary>
        /// grabbedTimer starts at 60 and counts down only while the bird is in the arms; reaching 0
        /// forces a throw. grabCooldown blocks a new grab for 3 frames after a throw.
        /// </summary>
        private int grabbedTimer, grabCooldown;
        private int maxGrabbedTimer = 100;

        private int coins, score, gems;
        private int perkChestsOpened;
        private int standStillTimer;

        private const float jumpPower = 4.6f;

        private byte keys;
        private Chest chest;

        private Vector2 scrollAheadPos, scrollAheadPosActual;
        private Vector2 hangingPos;

        protected bool facingRight = true;

        private Sprite sprite;

        public bool Grabbed { get { return grabbed; } }
        public bool IsWarping { get { return warping > 0; } }
        public bool GameOvered { get { return gameOvered; } }
        public int Score { get { return score; } }
        public int PerkChestsOpened { get { return perkChestsOpened; } }
        public int Coins { get { return coins; } }
        public int Gems { get { return gems; } set { gems = value; } }
        public Chest Chest { get { return chest; } }
        public Sprite Sprite { get { return sprite; } }
        public byte MaxPerks { get { return maxPerks; } }
        public byte TotalMaxGems { get { return (byte)(maxGems + maxGemsBonus ); } }
        public Perk[] Perks { get { return perks; } }
        public bool Hanging { get { return hanging; } }
        public int StandStillTimer { get { return standStillTimer; } }
        public bool FacingRight { get { return facingRight; } }

        public Vector2 CenterPos { get { return pos + new Vector2(0, -16); } }

        public bool Dead { get { return health <= 0; } }
        public int Health { get { return health; } set { health = value; } }

        private int health;
        private bool hanging;
        private bool chesting;
        private bool gliding, glidingJumped;
        private int hangHoldCounter;
        /// <summary>
        /// forceHoldJump is the number of frames in which letting go of Jump does not cut the rise
        /// short. landSplatTimer keeps the landing "splat" animation from being replaced by idle or
        /// run for 10 frames.
        /// </summary>
        private int forceHoldJump, landSplatTimer;

        public byte Keys { get { return keys; } }

        private byte maxPerks, maxGems, maxGemsBonus;
        private Perk[] perks;

        private int hangCooldown;

        /// <summary>
        /// A fractional frame index into the hanging sprite row. It climbs by 0.3 per frame up to 8
        /// and resets once normal animation resumes.
        /// </summary>
        private float animHang;

        /// <summary>
        /// Frames remaining after a hit; it starts at 120. Above 100, physics is off and normal
        /// animation is suspended. Any nonzero value makes the sprite blink.
        /// </summary>
        private int invulnerable;

        /// <summary>
        /// Reset runs before the sprite exists, which is fine because it only moves the camera.
        /// Only the first maxPerks (4) of the 20 perk slots are searched by RemoveFirstPerk.
        /// </summary>
        public Quinn(Map.Room room) : base(Vector2.Zero, room) {
            this.SetSize(10, 26, 10, true);
            this.SetPhysics(7f);
            this.SetFloats(true);
            waterResistance = true;
            this.SetSplashWeight(3f);
            this.SetWalkSpeed(.018f, 2.4f);
            this.AllowOutsideRoom();
            keys = 0;
            this.Reset(room);
            sprite = new Sprite(this, Graphics.Layer.Enemies, Graphics.Textures["quinn"], new Vector2(24, 46));
            sprite.NormalsShouldInvertR = true;
            sprite.AddAnimation("idle", new Rectangle(0, 0, 48, 48));
            sprite.AddAnimation("run", new Rectangle(0, 96, 48, 48), 8, .25f, true);
            sprite.AddAnimation("fall", new Rectangle(96, 192, 48, 48), 2, .2f, false);
            sprite.AddAnimation("jump", new Rectangle(0, 192, 48, 48), 2, .2f, false);
            sprite.AddAnimation("splat", new Rectangle(192, 192, 48, 48), 3, .5f, false);
            sprite.AddAnimation("chest_part", new Rectangle(0, 768, 48, 48), 15, .15f, false);
            sprite.AddAnimation("chest_full", new Rectangle(0, 768, 48, 48), 17, .15f, false);
            sprite.AddAnimation("ledge", new Rectangle(528, 0, 48, 48), 4, .2f, false);
            sprite.AddAnimation("ledge_drop", new Rectangle(720, 0, 48, 48), 3, .2f, false);
            sprite.AddAnimation("ledge_climb", new Rectangle(864, 0, 48, 48), 3, .2f, false);
            sprite.AddAnimation("throw1", new Rectangle(0, 288, 48, 48), 6, .25f, false);
            sprite.AddAnimation("throw2", new Rectangle(0, 384, 48, 48), 6, .25f, false);
            sprite.AddAnimation("throw3", new Rectangle(0, 480, 48, 48), 6, .2f, false);
            sprite.AddAnimation("throw4", new Rectangle(0, 576, 48, 48), 6, .25f, false);
            sprite.AddAnimation("throw5", new Rectangle(0, 672, 48, 48), 6, .25f, false);
            sprite.AddAnimation("swim", new Rectangle(0, 864, 48, 48), 7, .15f, true);
            sprite.AddAnimation("tread", new Rectangle(336, 864, 48, 48), 6, .1f, true);
            health = 3;
            maxPerks = 4;
            maxGems = 6;
            perks = new Perk[20];
        }

        /// <summary>
        /// Centres the camera on the room. TilesWide * 8 is half the room's pixel width at 16
        /// pixels per tile, and the same holds for height.
        /// </summary>
        public void Reset(Map.Room room) {
            Camera.ForcePos(new Vector2(room.PosX + Map.TilesWide * 8, room.PosY + Map.TilesHigh * 8));
        }

        //World.////////////////////////////////////////////////////////////////////

        public void GetGem(Gem gem) {
            // The gem count is capped at the current capacity, but the 5 points are awarded even
            // when full.
            if (gems < TotalMaxGems)
                gems++;
            score += 5;
            Audio.Play("interface_gem", gem);
        }

        public void GetHealth(PickUp pickup) {
            if (health < 3)
                health++;
            score += 5;
            Audio.Play("interface_gem", pickup);
            Audio.Play("interface_heal", pickup);
        }

        public void GetCoin(GoldSeed seed) {
            Audio.Play("seed_collect", seed);
            // Coins stop at 999; the score point is still added.
            if (coins < 999)
                coins++;
            score++;
        }

        public void GetKey() {
            keys++;
            Audio.Play("interface_gem", this);
        }

        /// <summary>
        /// Returns whether a key was consumed, so callers can gate a locked object on the result.
        /// </summary>
        public bool UseKey() {
            if (keys > 0) {
                keys--;
                return true;
            }
            return false;
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType = AttackType.Normal) {
            // Hits during invulnerability or a warp, or from a frozen attacker, pass through with
            // no effect.
            if (!by.Frozen && invulnerable == 0 && warping == 0) {
                Audio.Play("man_hit", this);
                LongFlash();
                invulnerable = 120;
                health -= damage;
                if (health < 0)
                    health = 0;
                // The knockback velocity replaces the current velocity rather than adding to it.
                this.velocity = velocity;
                Camera.Shake(3);
                Camera.ShakeInterface(5);
                GameState.FreezeAction(10);
                Interface.AddHealthExplosion();
                Input.Vibrate(Input.Vibrates.Both, 350);
                return HitType.Hit;
            }
            return HitType.PassThrough;

        }

        /// <summary>
        /// UpdateI sends every later frame to UpdateWarp until warping returns to 0.
        /// </summary>
        public void Warp() {
            velocity = Vector2.Zero;
            warping = 1;
        }

        ////////////////////////////////////////////////////////////////////////////

        public bool OpenChest(Chest chest) {
            // All of these must hold: the chest is unopened and affordable, the bird is not held,
            // the feather ring is closed, Up was tapped this frame, and the chest is in range.
            // Returns true only when opening starts.
            if (!chest.IsOpen && coins >= chest.GetCost() && !grabbed && !Interface.FeatherRing.Open && Input.Tap(Input.Actions.Up) && chest.InRange()) { 
                velocity.X = 0;
                this.chest = chest;
                // Turns the player to face the chest, which faces the opposite way.
                facingRight = !chest.FacingRight;
                chesting = true;
                // Perks and keys use the longer 17-frame animation, which is followed by an
                // explanation step. Other contents use the 15-frame animation and are handed over
                // mid-animation.
                if (chest.GetContents == Chest.Contents.Perk || chest.GetContents == Chest.Contents.Key) {
                    Audio.Play("chest_perk");
                    sprite.SetAnimation("chest_full");
                } else {
                    Audio.Play("chest_coins");
                    sprite.SetAnimation("chest_part");
                }
                // The cost is taken as opening starts, before the item is given.
                coins -= chest.GetCost();
                if (chest.GetContents == Chest.Contents.Perk)
                    perkChestsOpened++;
                return true;
            }
            return false;
        }

        private void UpdateChesting() {
            // && binds tighter than ||, so this reads as "either chest animation is still
            // running".
            if (sprite.CurrentAnimation.Name == "chest_full" && !sprite.AnimationEnded() || sprite.CurrentAnimation.Name == "chest_part" && !sprite.AnimationEnded()) {
                // Nudges the player 1 pixel per frame into a standing window relative to the
                // chest. Facing right, the window is X+4..X+8; otherwise it is X-4..X.
                if (chest.FacingRight) {
                    if (pos.X < chest.Pos.X + 4)
                        pos.X += 1;
                    else if (pos.X > chest.Pos.X + 8)
                        pos.X -= 1;
                } else {
                    if (pos.X < chest.Pos.X - 4)
                        pos.X += 1;
                    else if (pos.X > chest.Pos.X)
                        pos.X -= 1;
                }
                // Partial chests give their item on frame 13 of the 15-frame animation.
                if (sprite.CurrentAnimation.Name == "chest_part" && sprite.CurrentAnimation.HitFrame(13))
                    chest.GetItem();
            } else {
                if (sprite.CurrentAnimation.Name == "chest_full") {
                    // After the full animation ends, the first update shows the perk choice or the
                    // key message and sets ExplainedPerk. Because chesting stays true, the next
                    // update takes the ExplainedPerk branch, hands over the item and ends chest
                    // mode.
                    if (!chest.ExplainedPerk) {
                        if (chest.GetContents == Chest.Contents.Perk)
                            Interface.NewPerkSelection.SetPerk(chest.Perk);
                        chest.ExplainedPerk = true;
                        if (chest.GetContents == Chest.Contents.Perk)
                            Interface.NewPerkSelection.ExplainPerk(chest.Perk);
                        else
                            Dialogue.SayOnce("It's a [r]key[n]!");
                    } else {
                        chest.GetItem();
                        chesting = false;
                    }
                } else if (sprite.CurrentAnimation.Name == "chest_part"){
                    chesting = false;
                }
            }
        }

        private void UpdateThrow() {
            if (grabCooldown > 0)
                grabCooldown--;
            if (!hanging && !Interface.DisableControls) {
                // Summoning the bird needs Attack held, no throw in progress, the cooldown
                // expired, and the bird in its Free state.
                if (!grabbed && Input.Held(Input.Actions.Attack) && !throwing && grabCooldown == 0 && GameState.Chickie.GetState() == Koji.States.Free)
                    GrabChickie();
                if (grabbed) {
                    // Until the throw starts, the aim pose follows the directional input every
                    // frame.
                    if (!throwing)
                        GetThrowDirection(true);
                    if (ChickieIsCloseEnough()) {
                        if (!birdReachMan) {
                            // Bird lands in arms.
                            Audio.Play("man_grab", this);
                            Audio.Play("bird_landarm", this);
                            Input.Vibrate(Input.Vibrates.Strong, 150);
                            birdReachMan = true;
                        }
                        if (grabbedTimer > 0)
                            grabbedTimer--;
                        // The throw fires when the 60-frame hold runs out or when Attack is
                        // released, but only once the bird has reached the arms.
                        if (grabbedTimer == 0 || !Input.Held(Input.Actions.Attack)) {
                            if (!throwing)
                                ThrowChickie();
                        }
                    }
                }
                if (throwing) {
                    // The bird is actually launched on frame 2 of the throw animation.
                    // ThrowChickie sets frame 1 beforehand so that this frame is reached next.
                    if (sprite.HitAnimationFrame(2))
                        GameState.Chickie.Throw();
                    if (sprite.AnimationEnded()) {
                        grabbed = false;
                        throwing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Measures from the bird's draw position to a point 16 pixels above the player's feet,
        /// within 18 pixels.
        /// </summary>
        private bool ChickieIsCloseEnough() { return Vector2.Distance(GameState.Chickie.DrawPos, GameState.Quinn.CenterPos) < 18; }

        private void GrabChickie() {
            // If the bird is still on its own throw cooldown, the grab attempt does nothing and
            // can be retried on a later frame.
            if (GameState.Chickie.ThrowCooldown == 0) {
                grabbed = true;
                grabbedTimer = 60;
                birdReachMan = false;
                GameState.Chickie.SetState(Koji.States.Held);
            }
        }

        /// <summary>
        /// Right is checked before Left and Up before Down, so opposite inputs held together
        /// resolve to right or up. Diagonals use 5.6 on each axis, a length of about 7.9, close to
        /// the straight value of 8. After the 1.2 scale, up-right becomes (6.72, -6.72) and a
        /// forward throw becomes (±9.6, 0). Offset 1008 selects the left-facing rows of the sprite
        /// sheet.
        /// </summary>
        public Vector2 GetThrowDirection(bool andSetAnimation) {
            Vector2 vel;
            if (Input.Held(Input.Actions.Up)) {
                if (Input.Held(Input.Actions.Right)) {
                    vel = new Vector2(5.6f, -5.6f);
                    if (andSetAnimation) {
                        sprite.ForceAnimation("throw2");
                        sprite.SetAnimationOffsetY(0);
                    }
                } else if (Input.Held(Input.Actions.Left)) {
                    vel = new Vector2(-5.6f, -5.6f);
                    if (andSetAnimation) {
                        sprite.ForceAnimation("throw2");
                        sprite.SetAnimationOffsetY(1008);
                    }
                } else {
                    vel = new Vector2(0, -8);
                    if (andSetAnimation) {
                        sprite.ForceAnimation("throw1");
                        sprite.SetAnimationOffsetY((facingRight) ? 0 : 1008);
                    }
                }
            } else if (Input.Held(Input.Actions.Down)) {
                if (Input.Held(Input.Actions.Right)) {
                    vel = new Vector2(5.6f, 5.6f);
                    if (andSetAnimation) {
                        sprite.ForceAnimation("throw4");
                        sprite.SetAnimationOffsetY(0);
                    }
                } else if (Input.Held(Input.Actions.Left)) {
                    vel = new Vector2(-5.6f, 5.6f);
                    if (andSetAnimation) {
                        sprite.ForceAnimation("throw4");
                        sprite.SetAnimationOffsetY(1008);
                    }
                } else {
                    vel = new Vector2(0, 8);
                    if (andSetAnimation) {
                        sprite.ForceAnimation("throw5");
                        sprite.SetAnimationOffsetY((facingRight) ? 0 : 1008);
                    }
                }
            } else {
                vel = new Vector2(facingRight ? 8 : -8, 0);
                if (andSetAnimation) {
                    sprite.ForceAnimation("throw3");
                    sprite.SetAnimationOffsetY((facingRight) ? 0 : 1008);
                }
            }
            vel *= 1.2f;
            return vel;
        }

        private void ThrowChickie() {
            sprite.SetAnimationFrame(1);
            throwing = true;
            grabCooldown = 3;
            // The direction is computed with andSetAnimation false so the throw animation just
            // started is not replaced.
            GameState.Chickie.SetThrowDirection(GetThrowDirection(false));
        }

        private void UpdateWarp() {
            switch (warping) {
                case 1:
                    // Rising: physics is off and upward speed grows by 0.1 per frame. Once the
                    // player is 128 pixels above the top of the camera view, Map.Warp runs and the
                    // descent begins.
                    DisablePhysics = true;
                    velocity.X = 0;
                    velocity.Y -= .1f;
                    pos.Y += velocity.Y;
                    if (pos.Y <= Camera.DisplayPos.Y - 128) {
                        Map.Warp(Map.CurrentRoom.WarpPad);
                        warping = 2;
                    }
                    Camera.ForcePos(Map.CurrentRoom.WarpPad.Pos);
                    Camera.ForceInRoom();
                    break;
                case 2:
                    velocity.X = 0;
                    // Descending: speed is the distance above the point 32 pixels over the pad,
                    // divided by 10 and clamped to 0..5. At 82 pixels above the pad it is 5; at 40
                    // pixels above it is 0.8. The warp ends once speed falls below 0.1, which is
                    // about 33 pixels above the pad.
                    velocity.Y = Math.Max(0, Math.Min(5, (Map.CurrentRoom.WarpPad.Pos.Y - pos.Y - 32) / 10));
                    pos.Y += velocity.Y;
                    if (velocity.Y < .1f) {
                        warping = 0;
                        DisablePhysics = false;
                    }
                    Camera.ForcePos(Map.CurrentRoom.WarpPad.Pos);
                    Camera.ForceInRoom();
                    break;
            }
        }

        private void StartGliding() {
            gliding = true;
            glidingJumped = false;
            // The bird is only switched from Free, so a Held bird is left alone. StopGliding
            // likewise only reverts a bird that is Gliding.
            if (GameState.Chickie.GetState() == Koji.States.Free)
                GameState.Chickie.SetState(Koji.States.Gliding);
        }

        private void StopGliding() {
            gliding = false;
            glidingJumped = false;
            if (GameState.Chickie.GetState() == Koji.States.Gliding)
                GameState.Chickie.SetState(Koji.States.Free);
        }

        private void UpdateGliding() {
            // The first time the bird comes within 50 pixels during a glide, vertical speed is
            // zeroed once, halting the fall or rise at that moment.
            if (!glidingJumped && Vector2.Distance(GameState.Chickie.Pos, pos) < 50) {
                glidingJumped = true;
                velocity.Y = 0;
            }
            // Caps the downward speed while gliding.
            if (velocity.Y > .75f && gliding)
                velocity.Y = .75f;
        }

        protected override void UpdateI() {
            if (health > 0) {
                // Perks update every frame, including during warps and chest opening.
                foreach (Perk p in perks) {
                    if (p != null)
                        p.Update();
                }
                if (IsWarping)
                    UpdateWarp();
                else if (chesting)
                    UpdateChesting();
                else
                    UpdateMain();
                // Checked every 10th frame: at 1 health, one Phoenix Tear is used up and the
                // bird's effect is triggered.
                if (GameState.CountFrames % 10 == 0 && health == 1 && HasPerk(Perk.Names.PhoenixTear)) {
                    RemoveFirstPerk(Perk.Names.PhoenixTear);
                    GameState.Chickie.PhoenixTear();
                }
            } else {
                // The game-over flag and the song stop happen only on the first frame at 0 health.
                if (!gameOvered) {
                    gameOvered = true;
                    Audio.StopSong(true);
                }
            }
            // The facing row offset is reapplied after every mode, so it replaces any offset set
            // during the update.
            sprite.SetAnimationOffsetY((facingRight) ? 0 : 1008);
            sprite.Update(Frozen);
        }

        private void UpdateMain() {
            if (forceHoldJump > 0)
                forceHoldJump--;
            if (landSplatTimer > 0)
                landSplatTimer--;
            // Gliding only lasts while Jumping is set, so it ends on landing.
            if (!Jumping)
                StopGliding();
            if (invulnerable > 0)
                invulnerable--;
            if (invulnerable < 0)
                invulnerable = 0;
            // Keeps the bird, and the second bird if present, in the player's current room.
            room = Map.CurrentRoom;
            GameState.Chickie.Room = room;
            if (GameState.Chickie2 != null)
                GameState.Chickie2.Room = room;
            UpdateHang();
            UpdateThrow();
            // Physics is off while the bird is held and during the first 20 frames after a hit
            // (invulnerable 120 down to 101).
            DisablePhysics = grabbed || invulnerable > 100;
            if (OnGround) {
                if (velocity.X == 0)
                    standStillTimer++;
                else
                    standStillTimer = 0;
                if (HitFloor) {
                    // A landing splat plays only when the fall speed on the previous frame was
                    // above 2.5.
                    if (velocity.Y >= 0 && LastVelocity.Y > 2.5f) {
                        sprite.SetAnimation("splat");
                        landSplatTimer = 10;
                    }
                    // The tile 16 pixels below pos is the one under the feet. A splash plays only
                    // on a water surface platform, meaning the tile above it is not water.
                    var tile = room.GetTileFromPos(pos + new Vector2(0, 16));
                    tile.FootstepSound(this);
                    tile.FootStepDust(this, pos);
                    if (tile.Water && tile.Platform && !tile.upTile.Water) {
                        Splash(25, LastVelocity.Y * 1.5f, new Vector2(0, 1));
                        tile.Splash(3);
                    }
                }
            }
            if (!Interface.DisableControls) {
                if (Underwater) {
                    // Underwater, tapping Jump leaves the water with a weaker 2.4 jump and stops
                    // horizontal motion.
                    if (Input.Tap(Input.Actions.Down)) {
                        velocity.Y += .005f;
                    } else if (Input.Tap(Input.Actions.Jump, true)) {
                        Jump(2.4f, true);
                        room.GetTileFromPos(pos).Splash(-5);
                        velocity.X = 0;
                        underwater = false;
                    }
                }
                if (!hanging) {
                    // While the bird sits in the arms, walking and jumping are replaced by
                    // Walk(0).
                    if (!grabbed || !ChickieIsCloseEnough()) {
                        if (Input.Tap(Input.Actions.Jump, true)) {
                            if (!Underwater) {
                                // A second Jump tap while already airborne starts a glide instead
                                // of jumping again.
                                if (!Jumping && OnGround)
                                    Jump(jumpPower, true);
                                else if (Jumping)
                                    StartGliding();
                            }
                        } else if (!Underwater) {
                            // Variable jump height: releasing Jump while rising adds 0.2 per frame
                            // of downward pull, unless forceHoldJump is counting down.
                            if (velocity.Y < 0 && !Input.Held(Input.Actions.Jump) && forceHoldJump == 0)
                                velocity.Y += .2f;
                            if (gliding)
                                UpdateGliding();
                        }
                        if (gliding && !Input.Held(Input.Actions.Jump))
                            StopGliding();
                        if (Input.Held(Input.Actions.Right) && !Input.Held(Input.Actions.Left)) {
                            if (Underwater) {
                                // Underwater, thrust applies only on frames 1 to 5 of the swim
                                // cycle, so movement comes in strokes.
                                if (sprite.CurrentAnimation.CurrentFrame() > 0 && sprite.CurrentAnimation.CurrentFrame() < 6)
                                    Walk(10f);
                            } else {
                                Walk(10f);
                            }
                            facingRight = true;
                        } else if (Input.Held(Input.Actions.Left) && !Input.Held(Input.Actions.Right)) {
                            if (Underwater) {
                                if (sprite.CurrentAnimation.CurrentFrame() > 0 && sprite.CurrentAnimation.CurrentFrame() < 6)
                                    Walk(-10f);
                            } else {
                                Walk(-10f);
                            }
                            facingRight = false;
                        } else {
                            Walk(0f);
                        }
                    } else {
                        Walk(0f);
                    }
                } else {
                    Walk(0f);
                }
                if (grabbed && ChickieIsCloseEnough()) {
                    // Holding the bird keeps the player hovering in place, and facing can still be
                    // turned.
                    velocity.Y = 0;
                    if (Input.Held(Input.Actions.Left))
                        facingRight = false;
                    if (Input.Held(Input.Actions.Right))
                        facingRight = true;
                }
            } else {
                Walk(0f);
            }
            if (hanging) {
                if (animHang < 8)
                    animHang += .3f;
                // Hanging frames are 48 pixels wide from x 384. For example, animHang 4.5 selects
                // x = 384 + 4 * 48 = 576.
                sprite.SetSpriteRectX(384 + ((int)animHang * 48));
                sprite.SetSpriteRectY(96);
            } else if (grabbed) {
                // While the bird is held, aiming up or down shows a fixed pose: column 624 for up
                // and 816 for down, with row 480 for diagonal and 384 for straight. Sideways aim
                // leaves the current frame as it is.
                if (Input.Held(Input.Actions.Up)) {
                    if (Input.Held(Input.Actions.Left) || Input.Held(Input.Actions.Right)) {
                        sprite.SetSpriteRectX(624);
                        sprite.SetSpriteRectY(480);
                    } else {
                        sprite.SetSpriteRectX(624);
                        sprite.SetSpriteRectY(384);
                    }
                } else if (Input.Held(Input.Actions.Down)) {
                    if (Input.Held(Input.Actions.Left) || Input.Held(Input.Actions.Right)) {
                        sprite.SetSpriteRectX(816);
                        sprite.SetSpriteRectY(480);
                    } else {
                        sprite.SetSpriteRectX(816);
                        sprite.SetSpriteRectY(384);
                    }
                }
            } else if (invulnerable < 100) {
                animHang = 0;
                if (OnGround) {
                    if (velocity.X == 0) {
                        if (landSplatTimer == 0)
                            sprite.SetAnimation("idle");
                    } else {
                        if (landSplatTimer == 0)
                            sprite.SetAnimation("run");
                        Map.Room.Tile tile = room.GetTileFromPos(pos + new Vector2(0, 16));
                        // Footsteps and puddle splashes play on run frames 3 and 7.
                        if (sprite.HitAnimationFrame("run", 3) || sprite.HitAnimationFrame("run", 7)) {
                            tile.FootstepSound(this);
                            tile.FootStepDust(this, pos);
                            if (tile.Water && tile.Platform) {
                                Splash(6, 3.5f, new Vector2(0, 1));
                                tile.Splash(2);
                            }
                        }
                    }
                } else if (Underwater) {
                    if (velocity.X != 0) {
                        sprite.SetAnimation("swim");
                        if (sprite.HitAnimationFrame(4)) {
                            // Each swim stroke splashes the tile 16 pixels ahead on frame 4.
                            room.GetTileFromPos(pos + new Vector2((facingRight) ? 16 : -16, 0)).Splash(4);
                            Audio.Play("man_swim", this);
                        }
                    } else {
                        sprite.SetAnimation("tread");
                    }
                } else {
                    if (velocity.Y < -.05)
                        sprite.SetAnimation("jump");
                    else
                        sprite.SetAnimation("fall");
                }
            }
            CheckExit();
        }

        /// <summary>
        /// Hanging is skipped while the bird is held and in the top 32 pixels of the room.
        /// </summary>
        private void UpdateHang() {
            if (!grabbed && pos.Y > room.PosY + 32) {
                if (hanging) {
                    if (!Input.Held(Input.Actions.Left) && !Input.Held(Input.Actions.Right))
                        hangHoldCounter = 0;
                    // The player is pinned to the ledge position every frame while hanging.
                    SetPosStopVelocity(hangingPos);
                    if (Input.Tap(Input.Actions.Jump, true)) {
                        Jump(jumpPower * .8f, true);
                        hanging = false;
                    } else if (Input.Tap(Input.Actions.Down))
                        hanging = false;
                    // Holding away from the wall adds 2 per frame to the counter, so after 10
                    // frames (20) the player drops. Holding toward the wall for 10 frames climbs
                    // with a jump, and forceHoldJump keeps that jump at full height for 18 frames.
                    if ((facingRight && Input.Held(Input.Actions.Left) || !facingRight && Input.Held(Input.Actions.Right))) {
                        hangHoldCounter += 2;
                        if (sprite.AnimationEnded("ledge") || sprite.CurrentAnimation.Name == "ledge_climb" || sprite.CurrentAnimation.Name == "ledge_drop")
                            sprite.SetAnimation("ledge_drop");
                        if (hangHoldCounter >= 20)
                            hanging = false;
                    } else if (facingRight && Input.Held(Input.Actions.Right) || !facingRight && Input.Held(Input.Actions.Left)) {
                        hangHoldCounter += 2;
                        if (sprite.AnimationEnded("ledge") || sprite.CurrentAnimation.Name == "ledge_climb" || sprite.CurrentAnimation.Name == "ledge_drop")
                            sprite.SetAnimation("ledge_climb");
                        if (hangHoldCounter >= 20) {
                            hanging = false;
                            Jump(3, true);
                            forceHoldJump = 18;
                        }
                    } else {
                        hangHoldCounter = 0;
                        if (sprite.CurrentAnimation.Name == "ledge_drop")
                            sprite.SetAnimationReverse("ledge_drop");
                        if (sprite.CurrentAnimation.Name == "ledge_climb")
                            sprite.SetAnimationReverse("ledge_climb");
                    }
                } else {
                    if (!OnGround && hangCooldown == 0 && velocity.Y > 0) {
                        // Ledge grabs are checked only while falling, outside water and off
                        // cooldown. The probe tile sits 12 pixels ahead of and 12 pixels above
                        // pos. It must be solid and not a top slope, the tile on the player's side
                        // of it must be open, and the tile above it must be space or slope.
                        Map.Room.Tile tile = room.GetTileFromPos(pos + new Vector2((facingRight ? 1 : -1) * 12, -12));
                        if (tile != null) {
                            Map.Room.Tile oppTile = ((facingRight) ? tile.leftTile : tile.rightTile);
                            if (!Underwater && tile.SolidButNotTopSlope && !oppTile.Solid && ((tile.upTile.SpaceOrSlope))) {
                                sprite.SetAnimation("ledge");
                                Audio.Play("player_land" + CMath.Random(3));
                                room.GetTileFromPos(pos + new Vector2(0, 16)).FootstepSound(this);
                                Hang(tile);
                            }
                        }
                    } else if (hangCooldown > 0) {
                        // After letting go, the cooldown counts down 20 frames before another grab
                        // is possible.
                        hangCooldown--;
                    }
                }
            }
        }

        private void Hang(Map.Room.Tile tile) {
            hangHoldCounter = 0;
            hanging = true;
            StopGliding();
            // Places the player just outside the tile edge on the side they came from, 22 pixels
            // below the tile's top. The tile is treated as 16 pixels wide. If the tile above is
            // also solid, the position is raised 8 pixels.
            hangingPos = tile.Pos + new Vector2((facingRight) ? -Width / 2 - 1 : 16 + Width / 2 + 1, 22);
            if (tile.upTile.Solid)
                hangingPos.Y -= 8;
            hangCooldown = 20;
            Input.Vibrate(Input.Vibrates.Strong, 120);
        }

        private void CheckExit() {
            // Within 4 pixels of either room edge, the code tries the room 64 pixels beyond. Only
            // if the change succeeds does it place the player 4 pixels inside the opposite edge of
            // the new room, whose pixel width is Width * TilesWide * 16.
            if (pos.X < Map.CurrentRoom.PosX + 4) {
                if (Map.ChangeRoom(pos + new Vector2(-64, 0))) {
                    pos.X = Map.CurrentRoom.PosX + (Map.CurrentRoom.Width * Map.TilesWide * 16) - 4;
                }
            } else if (pos.X > Map.CurrentRoom.PosX + Map.CurrentRoom.Width * Map.TilesWide * 16 - 4) {
                if (Map.ChangeRoom(pos + new Vector2(64, 0))) {
                    pos.X = Map.CurrentRoom.PosX + 4;
                }
            }
        }

        public void RemoveFirstPerk(Perk.Names perk) {
            // Only the first maxPerks slots are searched. HowManyPerk and HasPerk scan all 20.
            for (int i = 0; i < maxPerks; i++) {
                if (perks[i] != null && perks[i].Name == perk) {
                    perks[i] = null;
                    break;
                }
            }
        }
        public int HowManyPerk(Perk.Names perk) { return perks.Count(p => p != null && p.Name == perk); }
        public bool HasPerk(Perk.Names perk) { return perks.Count(p => p != null && p.Name == perk) > 0; }
        public void GainPerk(Perk perk, int slot) {
            perk.SetAnimationEmbeddedAndBounceDown();
            perk.Update();
            // A negative slot discards the perk, so only the bin sound plays.
            if (slot >= 0) {
                perks[slot] = perk;
                Audio.Play("interface_gainperk");
            } else {
                Audio.Play("interface_bin");
            }
            // The gem bonus is recomputed from scratch at 2 per GemSlots perk, so two such perks
            // give 6 + 4 = 10. Gems above the new capacity are then cut down to it.
            maxGemsBonus = 0;
            for (int i = 0; i < perks.Length; i++) {
                if (perks[i] != null && perks[i].Name == Perk.Names.GemSlots)
                    maxGemsBonus += 2;
            }
            if (gems > TotalMaxGems)
                gems = TotalMaxGems;
        }

        protected override void DrawI() {
            // During invulnerability the sprite shows for 3 frames and hides for 3 (invulnerable /
            // 3 even or odd). Flashing forces it to draw anyway.
            if ((int)(invulnerable / 3f) % 2 == 0 || Flashing) {
                if (GameState.Chickie.FlashingPink) {
                    sprite.SetColor(Color.Pink);
                    sprite.AddToQueue(Graphics.DrawMode.Flash);
                } else {
                    sprite.SetColor(Color.White);
                    sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
                }
            }
        }
    }

}

/*
 * Three burrowing moles that pop out of platform tiles near Quinn, throw a rock diagonally
 * downward toward her, then dig back in. MoleTrio owns the moles as Children, updates and draws
 * them, and removes itself once none are left; the trio itself can't be hit. The moles share one
 * list of candidate tiles and read each other's hill tiles and the child count. Because of this,
 * their spacing and wait times depend on how many moles are still alive. Each Mole in turn owns
 * and updates the MoleRocks it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class MoleTrio : WorldObject
    {
        /// <summary>
        /// A new list is built on each read, and it holds only Platform.
        /// </summary>
        public static List<TilePositionType> PositionTypes {
            get { return new List<TilePositionType>() { TilePositionType.Platform }; }   
        }

        public MoleTrio(Vector2 pos, Map.Room room) : base(pos, room)
        {
            // Candidates are dry platform tiles more than 4 tiles in from both room edges. If
            // fewer than 4 are found, the trio removes itself before any mole is made.
            List<Map.Room.Tile> platformTiles = room.Tiles.Values.Where(t => t.Platform 
            && t.TilePos.X > room.TilePosX + 4
            && t.TilePos.X < room.TilePosXRight - 4
            && !t.Water).ToList();
            if (platformTiles.Count < 4)
                ReadyToRemove(false);
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    // The index picks each mole's sprite row. Each mole is built before it is
                    // added to Children, so its first tile search only avoids the moles made
                    // before it, and its first wait scales with the count so far.
                    Mole m = new Mole(Vector2.Zero, room, platformTiles, i, this);
                    Children.Add(m);
                }
            }
            SetEnemy();
        }

        protected override void UpdateI()
        {
            foreach (WorldObject wo in Children)
            {
                wo.Update();
            }
            // Moles that flagged themselves for removal are dropped here. This also stops the
            // update and draw of any rocks they still own.
            Children.RemoveAll(c => c.ToRemove);
            if (Children.Count == 0)
                ReadyToRemove(false);
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            return HitType.PassThrough;
        }

        protected override void DrawI()
        {
            foreach (WorldObject wo in Children)
            {
                wo.Draw();
            }
        }

        public class Mole : WorldObject
        {
            /// <summary>
            /// Cycle: Waiting (underground, hidden and unhittable), then Jumping, Throwing,
            /// Falling, and back to Waiting.
            /// </summary>
            enum Action
            {
                Waiting,
                Jumping,
                Throwing,
                Falling,
            }
            Map.Room.Tile hillTile;
            public Map.Room.Tile HillTile { get { return hillTile; } }
            Action action;
            MoleTrio moleTrio;
            Sprite sprite;
            float anim;
            int timer;
            int health;
            bool thrown;
            bool facingRight;
            bool dead;
            List<MoleRock> moleRocks;

            /// <summary>
            /// All three moles hold the same list object, and FindNewTile shuffles it in place.
            /// </summary>
            protected List<Map.Room.Tile> platformTiles;
            public Mole(Vector2 pos, Map.Room room, List<Map.Room.Tile> platformTiles, int yOffset, MoleTrio moleTrio) : base(pos, room)
            {
                sprite = new Sprite(new Rectangle(1024, 1552, 32, 32), true, Graphics.Layer.Enemies);
                // yOffset 0, 1 and 2 pass 0, 64 and 128 to SetSpriteRectY.
                sprite.SetSpriteRectY(yOffset * 64);
                moleRocks = new List<MoleRock>();
                this.platformTiles = platformTiles;
                this.moleTrio = moleTrio;
                SetEnemy();
                // action still holds its default Waiting here, so Wait plays no dig sound. With r
                // from CMath.Random(50), mole 0 waits (60+r)*2 updates, mole 1 (60+r)*3 and mole 2
                // (60+r)*4, because Children.Count is 0, 1 and 2 when each is built.
                Wait(true);
                FindNewTile();
                health = 1;
                SetHitBox(-12, -12, 16, 20);
            }

            protected override void UpdateI()
            {
                if (NoControl) { }
                else
                {
                    if (dead)
                    {
                        room.AddWorldObjectWithDelay(new Explosion(Explosion.Type.Explosion, pos, room));
                        room.AddPickUp(3, PickUp.Types.Seed, pos);
                        ReadyToRemove();
                    }
                    else
                    {
                        switch (action)
                        {
                            case Action.Waiting:
                                // The short dig sound plays 18 updates before the jump.
                                timer--;
                                if (timer == 18)
                                    Audio.Play("mole_digshort", this);
                                if (timer <= 0)
                                    Jump();
                                break;
                            case Action.Jumping:
                                // The mole moves itself here rather than through physics. Starting
                                // at -4 with 0.15 gravity, it rises for about 27 updates, or stops
                                // at once if its position is solid, and then starts throwing.
                                pos.Y += velocity.Y;
                                velocity.Y += 0.15f;
                                if (room.IsPosSolid(pos))
                                {
                                    velocity.Y = 0;
                                }
                                if (velocity.Y >= 0)
                                    Throw();
                                anim = 0;
                                break;
                            case Action.Falling:
                                pos.Y += velocity.Y;
                                velocity.Y += 0.1f;
                                // Lands once its Y passes the hill tile's Y, then throws up mud
                                // and starts a short wait.
                                if (pos.Y > hillTile.Pos.Y)
                                {
                                    CreateParticles();
                                    Wait(false);
                                }
                                // Frame 19 (x 608) is the falling pose; Jumping holds frame 0.
                                anim = 19;
                                break;
                            case Action.Throwing:
                                // At 0.15 per update, the rock leaves at anim 4, about 27 updates
                                // in. The mole starts sinking slowly after anim 5 and falls at
                                // anim 9, about 60 updates after Throw.
                                anim += 0.15f;
                                if (anim >= 4 && !thrown)
                                    ThrowRock();
                                if (anim > 5)
                                    velocity.Y += 0.002f;
                                pos.Y += velocity.Y;
                                if (anim >= 9)
                                    Fall();
                                break;
                        }
                    }
                }
                sprite.SetPos(pos);
                sprite.SetSpriteRectX((int)anim * 32);
                sprite.SetSpriteEffect(facingRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None);

                // Rocks are updated on every frame, including while the mole is hidden or under
                // NoControl.
                foreach (MoleRock mr in moleRocks)
                {
                    mr.Update();
                }
                moleRocks.RemoveAll(mr => mr.ToRemove);

                // Touching the mole hurts Quinn for 1 in every state except Waiting.
                if (action != Action.Waiting && GameState.Quinn.Collision(HitBoxFromPos))
                    GameState.Quinn.Hit(this, Vector2.Zero, 1);
            }

            void Jump()
            {
                // If no tile passes FindNewTile, the mole stays underground and tries again after
                // a short wait.
                if (FindNewTile())
                {
                    velocity.Y = -4;
                    action = Action.Jumping;
                    CreateParticles();
                    Audio.Play("mole_burst", this);
                    Audio.Play("mole_laugh" + CMath.Random(3).ToString(), this);
                    // Facing is fixed toward Quinn at jump time, and it decides which way the rock
                    // is thrown.
                    facingRight = pos.X < GameState.Quinn.Pos.X;
                }
                else
                    Wait(false);
            }
            void Throw()
            {
                action = Action.Throwing;
                thrown = false;
            }
            void CreateParticles()
            {
                // Scans upward from the mole's position for the first non-solid point, checking up
                // to 63 px above. If all 64 checked points are solid, no burst or particles are
                // made.
                Vector2 blockedPos = pos;
                for (int i = 0; i <= 64; i++)
                {
                    if (i == 64) //if stuck in a wall
                        return;
                    if (!room.IsPosSolid(blockedPos)) 
                        break;
                    blockedPos.Y--;
                }
                room.AddWorldObjectWithDelay(new EnemyBurst(pos, room, 24, false, EnemyBurst.Speeds.Medium, 0.5f, new Color(230, 149, 78)));
                for (int i = 0; i < 50; i++)
                {
                    ParticleManager.Create(blockedPos, Particle.Type.Mud, room);
                    ParticleManager.LaunchCurrent(5f);
                }
            }
            void ThrowRock()
            {
                if (facingRight)
                {
                    // Rocks spawn 16 px to the facing side and 16 px below the mole.
                    moleRocks.Add(new MoleRock(pos + new Vector2(16, 16), room, facingRight));
                }
                else
                {
                    moleRocks.Add(new MoleRock(pos + new Vector2(-16, 16), room, facingRight));
                }
                Audio.Play("mole_throw", this);
                thrown = true;
            }
            void Fall()
            {
                action = Action.Falling;
            }
            void Wait(bool longTime)
            {
                if(action == Action.Falling)
                    Audio.Play("mole_dig", this);
                action = Action.Waiting;
                if (longTime)
                    timer = (60 + CMath.Random(50)) * (moleTrio.Children.Count + 2);
                else
                    timer = (70 + CMath.Random(30)) * (moleTrio.Children.Count);
            }
            bool FindNewTile()
            {
                // Tiles are tried in random order and the first that passes is taken. With Quinn
                // at x 200, a tile at x 100 gives |108 - 200| = 92 and passes the 48 to 128 band,
                // while a tile at x 180 gives 12 and fails. Tiles more than 64 px below Quinn
                // fail, and so do tiles within 16 px of another mole's hill tile.
                CMath.Shuffle(platformTiles);
                foreach(Map.Room.Tile t in platformTiles)
                {
                    // hillTile is written before the checks, so after a search with no valid tile
                    // it holds the last tile tried.
                    hillTile = t;
                    bool valid = true;
                    int distanceToX = (int)Math.Abs(t.Pos.X + 8 - GameState.Quinn.Pos.X);
                    if (distanceToX < 48)
                        valid = false;
                    if (distanceToX > 128)
                        valid = false;
                    if (t.Pos.Y > GameState.Quinn.Pos.Y + 64)
                        valid = false;
                    foreach (WorldObject m in moleTrio.Children.Where(m => m != this).ToList())
                    {
                        if (Vector2.Distance(((Mole)m).HillTile.Pos, t.Pos) < 16)
                            valid = false;
                    }
                    if (valid)
                    {
                        // The mole sits 8 px right of the tile's position and 4 px above it.
                        pos = hillTile.Pos + new Vector2(8, -4);
                        return true;
                    }
                }
                return false;
            }

            public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
            {
                // A mole can only be hit above ground and when not already under NoControl. With
                // health 1, any positive damage kills it.
                if (!NoControl && action != Action.Waiting)
                {
                    Flash();
                    SetNoControl();
                    health -= damage;
                    if (health <= 0)
                        dead = true;
                    return HitType.Hit;
                }
                return HitType.PassThrough;
            }

            protected override void DrawI()
            {
                if (action != Action.Waiting)
                {
                    sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
                }
                foreach (MoleRock mr in moleRocks)
                {
                    mr.Draw();
                }
            }
        }

        private class MoleRock : WorldObject
        {
            Sprite sprite;
            private bool alreadyOnSolid;
            private bool facingRight;

            /// <summary>
            /// A rock spawned inside solid ground is flagged so it can pass out of the ground
            /// before terrain contact counts.
            /// </summary>
            public MoleRock(Vector2 pos, Map.Room room, bool facingRight) : base(pos, room)
            {
                sprite = new Sprite(new Rectangle(1664, 1680, 24, 24), true, Graphics.Layer.Enemies);
                this.facingRight = facingRight;
                if (room.IsPosSolid(pos))
                    alreadyOnSolid = true;
                if (facingRight)
                {
                    sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
                    sprite.SetOriginBottomRight();
                }
                else
                    sprite.SetOriginBottomLeft();
                SetHitBox(-3, -3, 6, 6);
            }

            protected override void UpdateI()
            {
	            // The sprite takes the position from before this update's move, so it is drawn one
	            // step behind. Each update moves the rock 3.5 px sideways and 3.5 px down.
	            sprite.SetPos(pos);
	            if (facingRight)
		            pos += new Vector2(3.5f, 3.5f);
	            else
		            pos += new Vector2(-3.5f, 3.5f);

	            if (!room.IsPosSolid(pos))
		            alreadyOnSolid = false;

	            // Terrain contact takes priority: a rock that explodes on ground in this update
	            // doesn't also hit Quinn.
	            if (!alreadyOnSolid && room.IsPosSolid(pos))
		            Explode();

	            else if (GameState.Quinn.Collision(HitBoxFromPos))
                {
                    GameState.Quinn.Hit(this, Vector2.Zero, 1);
		            Explode();
	            }
            }

            void Explode()
            {
	            // Makes 25 blue mud particles just above the impact point, a small burst and a
	            // sound, then removes the rock.
	            for (int i = 0; i < 25; i++)
	            {
                    ParticleManager.Create(pos + new Vector2(0, -2), Particle.Type.BlueMud, room);
		            ParticleManager.LaunchCurrent(8);
	            }
                room.AddWorldObjectWithDelay(new EnemyBurst(pos, room, 16, false, EnemyBurst.Speeds.Medium, 0.5f, new Color(230, 149, 78)));
	            Audio.Play("mole_rockbreak", this);
	            ReadyToRemove(false);
            }

            protected override void DrawI()
            {
                sprite.AddToQueue();
            }
        }
    }
}

/*
 * A buried enemy that stays hidden until Quinn comes within 96 px, then rises, hovers, fires a
 * ring of eight ice projectiles and flies at Quinn until it hits an obstacle and explodes. UpdateI
 * steps through Action as a one-way state machine. The wait counter times both the hover and the
 * delay before launch. Hit only marks the Burster dead and sets NoControl; the explosion and seed
 * drop happen on a later update, once NoControl no longer holds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
    class Burster : WorldObject
    {
        /// <summary>
        /// States only ever advance in the order Wait, Rise, FacePlayer, Launch; no code moves the
        /// Burster back to an earlier state.
        /// </summary>
        enum Action
        {
            Wait,
            Rise,
            FacePlayer,
            Launch
        }
        Sprite sprite;
        Action action;
        bool dead;
        /// <summary>
        /// Frame counter that climbs to 50 while hovering in Rise; FacePlayer then counts it back
        /// down to 0, so the pause before launch also lasts 50 updates.
        /// </summary>
        int wait;

        public Burster(Vector2 pos, Map.Room room) : base(pos, room)
        {            
            sprite = new Sprite(new Rectangle(0, 0, 32, 32), true, Graphics.Layer.Enemies, true);
            SetPhysics();
            SetEnemy();
        }
        protected override void UpdateI()
        {
            if (NoControl) { }
            else
            {
                if (dead)
                {
                    ReadyToRemove();
                    room.AddWorldObjectWithDelay(new Explosion(Explosion.Type.Explosion, pos + new Vector2(0, -16), room));
                    room.AddPickUp(2, PickUp.Types.Seed, pos + PickupCreationOffset);
                }
                switch (action)
                {
                    case Action.Wait:
                        // The trigger radius is 96 px from Quinn. Facing is set once here: the
                        // sprite is flipped when Quinn is to the right.
                        if (Vector2.Distance(pos, GameState.Quinn.Pos) < 96)
                        {
                            Audio.Play("burster_ice_release", this);
                            action = Action.Rise;
                            velocity.Y = -3;
                            if (GameState.Quinn.Pos.X > pos.X)
                                sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
                        }
                        break;
                    case Action.Rise:
                        // The upward speed starts at -3 and loses 0.075 per update, so the rise
                        // lasts about 40 updates before velocity reaches zero and the hover count
                        // begins.
                        if (velocity.Y < 0) velocity.Y += 0.075f;
                        if (velocity.Y >= 0)
                        {
                            velocity.Y = 0;
                            wait++;
                            if (wait == 50)
                            {
                                Shoot();
                                action = Action.FacePlayer;
                            }
                        }
                        break;
                    case Action.FacePlayer:
                        if (wait > 0)
                        {
                            wait--;
                        }
                        else
                        {
                            Audio.Play("burster_ice_launch", this);
                            // The angle to Quinn is read only here, when leaving FacePlayer.
                            // Launch then calls Accelerate each update until an obstacle is hit.
                            velocity = CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(pos, GameState.Quinn.Pos), 1);
                            action = Action.Launch;
                        }
                        break;
                    case Action.Launch:
                        Accelerate(0.08f);
                        if (HitObstacle)
                        {
                            room.AddWorldObjectWithDelay(new Explosion(Explosion.Type.Explosion, pos, room));
                            Audio.Play("burster_ice_explode", this);
                            ReadyToRemove();
                        }
                        break;
                }
            }
            sprite.SetPos(pos);
        }

        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            if (!dead)
            {
                Flash();
                SetNoControl();
                dead = true;
                return HitType.Hit;
            }
            else return HitType.PassThrough;
        }
        /// <summary>
        /// Fires eight projectiles from the Burster's position: the four axis directions at speed
        /// 2, and the four diagonals at 1.5 per axis, which is about 2.12 overall.
        /// </summary>
        void Shoot()
        {
            Audio.Play("burster_ice_burst", this);
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(0, -2)));
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(0, 2)));
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(2, 0)));
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(-2, 0)));
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(1.5f, 1.5f)));
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(-1.5f, 1.5f)));
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(1.5f, -1.5f)));
            room.AddWorldObjectWithDelay(new IceProjectile(pos, room, new Vector2(-1.5f, -1.5f)));
        }

        protected override void DrawI()
        {
            // Nothing is drawn while the Burster is in Wait, so Quinn only sees it once it has
            // been triggered.
            if (action != Action.Wait)
            {
                sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
            }
        }
    }
}

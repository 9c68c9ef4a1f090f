/*
 * Shared base for collectible drops. The constructor moves the spawn point to a nearby clear
 * position, can launch it, and sets a short delay before it can be collected. Each update slows
 * horizontal motion and counts down that delay. After that, a collected pickup is pulled toward
 * its collector until destroy is set. Otherwise it is collected when Quinn, or Chickie with the
 * Satchel perk, comes within 32 px. The subclass UpdateMethod runs on every update. Subclasses
 * supply the sprite and Collect, which must set collected, or the proximity check would call it
 * again next update.
 */
using Microsoft.Xna.Framework;
using static Eagle_Island.Map;

namespace Eagle_Island
{
    public abstract class PickUp : WorldObject
    {
        #region Enums

        public enum Types
        {
            Seed, Gem, Health, HealthTear
        };

        #endregion

        #region Fields

        /// <summary>
        /// hoverOverHead makes the pickup rise above the collector and linger before destroy;
        /// without it, destroy is set as soon as the pickup arrives.
        /// </summary>
        protected bool collected, destroy, hoverOverHead;
        private float collectedLerp, hoverLerp;
        private int readyToCollect;
        private Vector2 collectedPos;
        private WorldObject collectedBy;
        protected Sprite sprite;

        #endregion

        #region Properties

        public bool ToDestroy
        {
            get { return destroy; }
        }

        #endregion

        #region Construct
        public PickUp(Vector2 pos, Room room, Vector2 velocity, bool bigDelay, bool hoverOverHead, bool launch)
            : base(pos, room)
        {
            //Look for a nearby non-solid position
            this.pos = room.FindNearestClearPos(pos, 8);

            //Create a random velocity
            if (launch)
            {
                // A zero velocity means choose a random one; e.g. random values 157 and 60 give an
                // angle of 4.711991 and a speed of 1.7, and the vertical part is then scaled by
                // 1.5.
                if (velocity == Vector2.Zero)
                {
                    SetVelocity(CMath.SinCosPos(Vector2.Zero, CMath.Random(314) / 200f + 3.926991f, 0.7f + CMath.Random(100) / 60f));
                    this.velocity.Y *= 1.5f;
                }
                else
                    this.velocity = velocity;
            }

            this.hoverOverHead = hoverOverHead;
            if (bigDelay)
            {
                // A big delay waits at least 30 updates instead of 8 and speeds the launch up by
                // 1.5.
                readyToCollect = 30 + CMath.Random(10);
                this.velocity *= 1.5f;
            }
            else
                readyToCollect = 8 + CMath.Random(10);

            SetFloats(true);
            splashType = SplashTypes.Small;
            SetSplashWeight(1);
        }

        #endregion



        #region VirtualMethods

        protected override void UpdateI()
        {
            //Slide along on the ground
            if (OnGround)
                velocity.X *= 0.9f;
            else
                velocity.X *= .999f;


            //Check if we should collect
            if (readyToCollect > 0)
                readyToCollect--;
            else if (collected)
            {
                // collectedLerp rises 0.1 per update, so the pull takes about ten updates. The
                // target is read from the collector every update, so the pickup follows a moving
                // collector.
                if (collectedLerp < 1)
                    collectedLerp += 0.1f;

                if (hoverOverHead)
                {
                    // Hovering pickups aim 48 px above Quinn or 24 px above any other collector;
                    // the others aim 16 px above Quinn or at the collector itself.
                    int yOffset = collectedBy.GetType() == typeof(Quinn) ? -48 : -24;
                    SetPos(Vector2.Lerp(collectedPos, collectedBy.Pos + new Vector2(0, yOffset), collectedLerp));
                }
                else
                {
                    int yOffset = collectedBy.GetType() == typeof(Quinn) ? -16 : 0;
                    SetPos(Vector2.Lerp(collectedPos, collectedBy.Pos + new Vector2(0, yOffset), collectedLerp));
                }

                if (collectedLerp >= 1)
                {
                    if (hoverOverHead)
                    {
                        // The hover lingers about 34 more updates, rising 0.03 per update to 1,
                        // before destroy.
                        hoverLerp += 0.03f;
                        if (hoverLerp >= 1)
                            destroy = true;
                    }
                    else
                        destroy = true;
                }
            }
            else if (Vector2.Distance(pos, GameState.Quinn.CenterPos) < 32)
            {
                // Quinn is checked first, so he wins when both characters are in range.
                collectedPos = this.pos;
                collectedBy = GameState.Quinn;
                Collect();
            }
            else if (GameState.Quinn.HasPerk(Perk.Names.Satchel) && Vector2.Distance(pos, GameState.Chickie.Pos) < 32)
            {
                collectedPos = this.pos;
                collectedBy = GameState.Chickie;
                Collect();
            }

            UpdateMethod();
        }
        /// <summary>
        /// Pickups ignore attacks; every hit passes through.
        /// </summary>
        public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
        {
            return HitType.PassThrough;
        }
        protected override void DrawI()
        {
            sprite.SetPos(pos);
            sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
        }

        #endregion


        #region AbstractMethods

        protected abstract void UpdateMethod();
        protected abstract void Collect();

        #endregion
    }
}

/*
 * A gold seed pickup that launches on spawn but does not hover. It animates by hand: animate grows
 * by 0.15 per update and wraps at 6, and its whole part picks one of six 16-px frames, so each
 * frame shows for six or seven updates. Floor hits play a randomly chosen seed bounce sound, and
 * collecting calls GetCoin.
 */
using Microsoft.Xna.Framework;

namespace Eagle_Island
{
    public class GoldSeed : PickUp
    {
        #region Fields

        private float animate;

        #endregion

        public GoldSeed(Vector2 pos, Map.Room room, Vector2 velocity, bool bigDelay) :
            base(pos, room, velocity, bigDelay, false, true)
        {
            sprite = new Sprite(new Rectangle(0, 416, 16, 16), true, Graphics.Layer.Enemies);
            animate = CMath.Random(60) / 10f;
            SetPhysics(5);
            SetBounce(0.66f);
            SetSize(5, 5);
        }



        protected override void UpdateMethod()
        {
            animate += 0.15f;
            if (animate >= 6)
                animate -= 6;

            sprite.SetSpriteRectX((int)animate * 16);


            if (HitFloor)
                Audio.Play("seed_bounce" + CMath.Random(3).ToString(), this, 0, LastVelocity.Y * 3);
        }
        protected override void Collect()
        {
            collected = true;
            Flash();
            GameState.Quinn.GetCoin(this);
        }
    }
}

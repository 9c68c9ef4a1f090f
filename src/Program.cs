/*
 * Declares the shared attack, hit-result and tile-placement enums and a boss contract, then starts
 * the game. Main creates the game object and runs its loop. The using block disposes the game once
 * Run returns, and the thread is marked as a single-threaded apartment.
 */
using System;

namespace Eagle_Island
{
    public enum AttackType { Normal, Lightning, Fire, Ice }
    public enum AttackMode { Normal, Charge }
    public enum HitType { Hit, NeutralHit, Stun, PassThrough }
    internal interface Boss
    {
        void Activate();
        void Update();
        void Draw();
    }

    public enum TilePositionType
    {
        Platform, PlatformWide, PlatformLong, PlatformPinnacle, PlatformEdge, PlatformTunnel, PlatformShallows,
        LeftNarrow, LeftMedium, LeftWide,
        CeilingTunnel, CeilingHigh,
        BigOpenSpace, BigOpenWater
    }

    public static class Program
    {
        [STAThread]
        static void Main()
        {
            using (EagleIsland game = new EagleIsland())
            {
                game.Run();
            }
        }
    }
}

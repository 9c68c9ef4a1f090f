// Stand-in for SelveNor.Coord, a small outside library that can't be had here: an integer tile
// coordinate with value equality, written from the game's own calls (a Dictionary key, == and !=).
using System;
using Microsoft.Xna.Framework;

namespace SelveNor
{
    public struct Coord : IEquatable<Coord>
    {
        public int X;
        public int Y;

        public Coord(int x, int y)
        {
            X = x;
            Y = y;
        }

        public Coord(float x, float y) : this((int)Math.Floor(x), (int)Math.Floor(y)) { }

        public Coord(Vector2 v) : this(v.X, v.Y) { }

        public bool Equals(Coord other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Coord c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => X + "," + Y;

        public static bool operator ==(Coord a, Coord b) => a.Equals(b);
        public static bool operator !=(Coord a, Coord b) => !a.Equals(b);
    }
}

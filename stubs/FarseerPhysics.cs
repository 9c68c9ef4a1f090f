// Stand-in for the FarseerPhysics library, which can't be had here: only the members that the game
// calls (Physics.cs), each handed on to Aether.Physics2D, the physics engine of the same model.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using Aether = nkast.Aether.Physics2D.Dynamics;

namespace FarseerPhysics.Dynamics
{
    public enum BodyType { Static, Kinematic, Dynamic }

    public class World : Aether.World
    {
        public World(Vector2 gravity) : base(gravity) { }
    }

    public class Body : Aether.Body
    {
        private readonly HashSet<Body> ignored = new HashSet<Body>();

        public new BodyType BodyType
        {
            get { return (BodyType)base.BodyType; }
            set { base.BodyType = (Aether.BodyType)value; }
        }

        /// <summary>
        /// Contacts between this body and the other one are dropped from now on.
        /// </summary>
        public void IgnoreCollisionWith(Body other)
        {
            ignored.Add(other);
            other.ignored.Add(this);
        }

        internal bool Collides(Aether.Fixture sender, Aether.Fixture other, nkast.Aether.Physics2D.Dynamics.Contacts.Contact contact)
        {
            return !(other.Body is Body b && ignored.Contains(b));
        }
    }
}

namespace FarseerPhysics.Dynamics.Joints
{
    public class RevoluteJoint : Aether.Joints.RevoluteJoint
    {
        public RevoluteJoint(Body a, Body b, Vector2 anchorA, Vector2 anchorB) : base(a, b, anchorA, anchorB) { }
    }
}

namespace FarseerPhysics.Factories
{
    public static class BodyFactory
    {
        public static Body CreateBody(World world, Vector2 position)
        {
            Body body = new Body();
            body.Position = position;
            world.Add(body);
            return body;
        }

        public static Body CreateRectangle(World world, float width, float height, float density)
        {
            Body body = CreateBody(world, Vector2.Zero);
            body.CreateRectangle(width, height, density, Vector2.Zero).OnCollision += body.Collides;
            return body;
        }
    }

    public static class JointFactory
    {
        /// <summary>
        /// Pins bodyB to bodyA at the anchor, given in bodyB's local space.
        /// </summary>
        public static RevoluteJoint CreateRevoluteJoint(World world, Body bodyA, Body bodyB, Vector2 anchor)
        {
            RevoluteJoint joint = new RevoluteJoint(bodyA, bodyB, bodyA.GetLocalPoint(bodyB.GetWorldPoint(anchor)), anchor);
            world.Add(joint);
            return joint;
        }
    }
}

namespace FarseerPhysics.Common
{
    public static class PathManager
    {
        /// <summary>
        /// Joins each body to the next (and the last to the first when asked).
        /// </summary>
        public static void AttachBodiesWithRevoluteJoint(World world, List<Body> bodies, Vector2 localAnchorA, Vector2 localAnchorB, bool connectFirstAndLast, bool collideConnected)
        {
            for (int i = 1; i < bodies.Count + (connectFirstAndLast ? 1 : 0); i++)
            {
                RevoluteJoint joint = new RevoluteJoint(bodies[i - 1], bodies[i % bodies.Count], localAnchorA, localAnchorB);
                joint.CollideConnected = collideConnected;
                world.Add(joint);
            }
        }
    }
}

/*
 * Gives each room its own Farseer world, with gravity (0, 10) and a hidden body that serves as a
 * fixed anchor for joints. Ropes store bodies in coordinates relative to the room's position, held
 * in worldOffset, and convert back to screen space when placing their sprites. Axis adds a single
 * bar pinned to the anchor by a revolute joint. Rope adds a chain of small segments with an
 * optional end weight. Update advances the world by GameState.UpdateSpeed / 10 on each call.
 */
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FarseerPhysics.Dynamics.Joints;
using System.Collections.Generic;
using FarseerPhysics.Common;
using System.Linq;

namespace Eagle_Island
{
	public class Physics
	{
		private World world;
		private Body hiddenBody;

		private Vector2 worldOffset;

		public Vector2 WorldOffset { get { return worldOffset; } }
		public World World { get { return world; } }
		public Body HiddenBody { get { return hiddenBody; } }

		public Physics(Map.Room room)
		{
			world = new World(new Vector2(0.0f, 10.0f));
			// CreateBody makes a static body, so anything jointed to it stays pinned in place.
			hiddenBody = BodyFactory.CreateBody(world, Vector2.Zero);
			worldOffset = room.Pos;
		}

		public void Update()
		{
			world.Step(GameState.UpdateSpeed / 10);
		}

		public class Axis
		{
			private Body body;

			private Vector2 pos;

			private RevoluteJoint joint;

			private int height;

			public float Rotate { get { return body.Rotation; } }
			public Vector2 Pos { get { return pos; } }
			/// <summary>
			/// Computed from the stored pos rather than the body's position: a point half the
			/// height away, in the direction of the rotation plus π/2.
			/// </summary>
			public Vector2 EndPos { get { return CMath.SinCosPos(pos, Rotate + MathHelper.PiOver2, height / 2); } }

			public Axis(Map.Room room, Vector2 pos, int width, int height, float density, Vector2 anchor)
			{
				this.pos = pos;

				this.height = height;

				// Uses pos as given, with no worldOffset subtracted, and pins the bar to the
				// hidden body at the anchor.
				body = BodyFactory.CreateRectangle(room.Physics.world, width, height, density);
				body.BodyType = BodyType.Dynamic;
				body.LinearDamping = 0.2f;
				body.Position = pos;

				joint = JointFactory.CreateRevoluteJoint(room.Physics.world, room.Physics.HiddenBody, body, anchor);
			}

			public void Push(Vector2 force)
			{
				body.ApplyForce(force);
			}
		}

		public class Rope
		{
			private Vector2 pos;
			private List<Body> bodies;
			private List<Sprite> sprites;

			private Physics physics;

			public Vector2 Pos { get { return pos; } }
			public List<Body> Bodies { get { return bodies; } }
			public Vector2 EndPos { get { return bodies.Last().Position + physics.worldOffset; } }
			public float EndAngle { get { return bodies.Last().Rotation; } }

			public Rope(Map.Room room, Vector2 pos, int segmentsOf8Px, Rectangle spriteRect)
			{
				this.pos = pos;
				physics = room.Physics;

				// Converts from room coordinates into world coordinates and moves the start 8
				// units in on each axis.
				pos -= physics.WorldOffset + new Vector2(0.5f);
				pos += new Vector2(8);

				bodies = new List<Body>();

				for (int i = 0; i < segmentsOf8Px; i++)
				{
					// Each segment is 2×6 and placed 8 units below the previous one. The very low
					// density keeps the chain light.
					Body b = BodyFactory.CreateRectangle(physics.world, 2, 6, 0.0001f);
					b.BodyType = BodyType.Dynamic;
					b.Position = pos + new Vector2(0, i * 8);
					bodies.Add(b);
				}

				// With zero segments, no joints are made.
				if (bodies.Count > 0)
				{
					// Pins the top of the first segment (4 above its centre) to the hidden body,
					// then links each neighbouring pair top to bottom without closing the loop.
					JointFactory.CreateRevoluteJoint(physics.world, physics.HiddenBody, bodies[0], new Vector2(0, -4));
					PathManager.AttachBodiesWithRevoluteJoint(physics.World, bodies, new Vector2(0, -4), new Vector2(0, 4), false, true);
				}

				sprites = new List<Sprite>();

				foreach (Body b in bodies)
				{
					b.LinearDamping = 0.2f;
					// Only segments get sprites, so a weight added later is simulated but not
					// drawn.
					sprites.Add(new Sprite(spriteRect, true, Graphics.Layer.Explosions));
				}
			}

			public void AddEndWeight(int width, int height, float density)
			{
				Body weight = BodyFactory.CreateRectangle(physics.world, width, height, density);
				weight.BodyType = BodyType.Dynamic;

				// Places the weight height + 4 below the last segment and makes it ignore
				// collisions with every segment.
				weight.Position = bodies.Last().Position + new Vector2(0, height + 4);
				weight.LinearDamping = 0.2f;

				List<Body> pathBodies = new List<Body>();
				pathBodies.Add(bodies.Last());
				pathBodies.Add(weight);

				foreach (Body body in bodies)
					weight.IgnoreCollisionWith(body);

				PathManager.AttachBodiesWithRevoluteJoint(physics.World, pathBodies, new Vector2(0, -height), Vector2.Zero, false, true);

				// Adding the weight to bodies makes EndPos, EndAngle and Push refer to it instead
				// of the last segment.
				bodies.Add(weight);
			}

			public void Push(Vector2 force)
			{
				bodies[bodies.Count - 1].ApplyForce(force);
			}

			public void Update()
			{
				for (int i = 0; i < sprites.Count; i++)
				{
					// Adds worldOffset back and rounds, so sprites sit on whole pixels in room
					// space.
					sprites[i].SetPos(CMath.RoundVector(bodies[i].Position + physics.WorldOffset));
					sprites[i].SetRotate(bodies[i].Rotation);
				}
			}

			public void Draw()
			{
				foreach (Sprite s in sprites)
					s.AddToQueue();
			}
		}
	}
}

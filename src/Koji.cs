/*
 * Runs a companion that flies after Quinn, is held, thrown as an attack and then returns, with
 * small nested objects for its trail, shed feathers and ice and fire effects. Each frame UpdateI
 * keeps the bird near the camera view, ticks the cooldown, light and combo timers, then acts on
 * the current state. Free follows pathfound waypoints toward a random offset from Quinn. Held pins
 * the bird to Quinn according to the input direction. Thrown flies along velocity, laying
 * chemtrail segments and checking hits, until range runs out or Impact or EndThrow returns it to
 * Free. The attack type changes sprite rows, throw speed and hit effects, and a throw with any
 * type other than Normal uses up one gem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Eagle_Island
{
	internal class Koji : WorldObject
	{
		public enum States
		{
			Free,
			Held,
			Gliding,
			Thrown,
			Transforming,
			WarpingUp,
			WarpingDown,
			Captured,
			Stunned
		}

		/// <summary>
		/// Picked anew each frame by SetFreeMode from velocity; it only selects the animation used
		/// while Free.
		/// </summary>
		private enum FreeMode
		{
			Flapping,
			FlappingFast,
			GlidingSide,
			GlidingDown
		}

		/// <summary>
		/// One rung of the ribbon left behind a thrown bird. Each instance draws two lines, one
		/// from each edge point of the previous rung to its own edge points.
		/// </summary>
		public class Chemtrail
		{
			private Sprite sprite0;

			private Sprite sprite1;

			private Vector2 pos0;

			private Vector2 pos1;

			private float life;

			public Vector2 Pos0
			{
				get
				{
					return pos0;
				}
			}

			public Vector2 Pos1
			{
				get
				{
					return pos1;
				}
			}

			public bool Dead
			{
				get
				{
					return life <= 0f;
				}
			}

			/// <summary>
			/// The edge points sit across the flight direction, at a distance of sin(phase)*11, and
			/// 16 px behind pos. With anim 2.5 the phase is π/2, so the edges are a full 11 px out.
			/// As anim runs from 0 to 8 the ribbon widens and narrows. Each sprite is a 1x1 pixel
			/// stretched to the gap and rotated to match.
			/// </summary>
			public Chemtrail(Vector2 pos, Chemtrail lastTrail, float angle, float anim, Graphics.Layer layer)
			{
				life = 1f;
				sprite0 = new Sprite(new Rectangle(23, 1, 1, 1), true, layer, true);
				sprite1 = new Sprite(new Rectangle(23, 1, 1, 1), true, layer, true);
				float phase = (anim - 0.5f) / 4f * (float)Math.PI;
				for (int i = 0; i < 2; i++)
				{
					Vector2 edgeOffset;
					if (i == 0)
					{
						edgeOffset = CMath.SinCosPos(Vector2.Zero, angle + MathHelper.PiOver2, (float)Math.Sin(phase) * 11f);
					}
					else
					{
						edgeOffset = CMath.SinCosPos(Vector2.Zero, angle - MathHelper.PiOver2, (float)Math.Sin(phase) * 11f);
					}
					edgeOffset += CMath.SinCosPos(Vector2.Zero, angle, -16f);
					Vector2 edgePos = pos + edgeOffset;
					if (lastTrail != null)
					{
						Vector2 lastEdgePos = ((i == 0) ? lastTrail.Pos0 : lastTrail.Pos1);
						// A gap over 16 px collapses the segment to zero length, so a jump in
						// position never draws a long streak.
						if (Vector2.Distance(lastEdgePos, edgePos) > 16f)
						{
							lastEdgePos = edgePos;
						}
						Sprite sprite = ((i == 0) ? sprite0 : sprite1);
						sprite.SetPos(lastEdgePos);
						sprite.SetScale(new Vector2(Vector2.Distance(lastEdgePos, edgePos), 1f));
						sprite.SetRotate(CMath.AngleVectors(lastEdgePos, edgePos));
					}
					if (i == 0)
					{
						pos0 = edgePos;
					}
					if (i == 1)
					{
						pos1 = edgePos;
					}
				}
			}

			public void Update()
			{
				// Starting from 1, life is at or below 0 after 7 updates, and the owner then
				// removes the rung.
				life -= 0.15f;
			}

			public void Draw()
			{
				Color color = new Color(246, 210, 156);
				// The alpha fades together with life, so the rung thins out over its short
				// lifetime.
				sprite0.SetColor(Color.Lerp(Color.Transparent, color, life));
				sprite1.SetColor(Color.Lerp(Color.Transparent, color, life));
				sprite0.AddToQueue();
				sprite1.AddToQueue();
			}
		}

		public class Feather : WorldObject
		{
			private int life;

			private float anim;

			private Sprite sprite;

			/// <summary>
			/// type picks the sprite row, 192 px per attack type. The optional velocity has a
			/// random direction and a speed of about 0.2 to 0.53.
			/// </summary>
			public Feather(Vector2 pos, Map.Room room, AttackType type, bool withVelocity)
				: base(pos, room)
			{
				sprite = new Sprite(new Rectangle(1728, 64 + (int)type * 192, 16, 16), true, Graphics.Layer.Explosions, Graphics.Textures["b"]);
				if (withVelocity)
				{
					velocity = CMath.SinCosPos(Vector2.Zero, CMath.Random(628) / 100f, 0.2f + CMath.Random(100) / 300f);
				}
				anim = CMath.Random(100) / 10f;
				splashType = SplashTypes.None;
			}

			protected override void UpdateI()
			{
				life++;
				// For 25 frames the feather only slows down, and after that it drifts downward,
				// gaining speed up to 0.3.
				if (life < 25)
				{
					Slow(0.005f);
				}
				else if (velocity.Y < 0.3f)
				{
					velocity.Y += 0.01f;
				}
				pos += velocity;
				anim += 0.15f;
				// anim cycles through ten 16 px frames.
				if (anim >= 10f)
				{
					anim -= 10f;
				}
				sprite.SetPos(pos);
				sprite.SetSpriteRectX((int)anim * 16);
				// Removed after 120 frames.
				if (life >= 120)
				{
					ReadyToRemove(false);
				}
			}

			protected override void DrawI()
			{
				// From frame 80 the feather blinks, shown for 5 frames and hidden for the next 5.
				if (life < 80 || life / 5 % 2 == 0)
				{
					sprite.AddToQueue();
				}
			}
		}

		public class IceAttack : WorldObject
		{
			private Sprite sprite;

			private Rectangle rect;

			/// <summary>
			/// A small projectile thrown upward at 1.5 px sideways and 3 up, pulled down by gravity
			/// of 0.15 per frame.
			/// </summary>
			public IceAttack(Vector2 pos, Map.Room room, bool right)
				: base(pos, room)
			{
				velocity = new Vector2(right ? 1.5f : (-1.5f), -3f);
				sprite = new Sprite(new Rectangle(0, 0, 12, 12), true, Graphics.Layer.Enemies, Graphics.Textures["a"]);
			}

			protected override void UpdateI()
			{
				pos += velocity;
				velocity.Y += 0.15f;
				sprite.Update(pos, false);
				rect = new Rectangle((int)pos.X - 4, (int)pos.Y - 4, 8, 8);
				// The 8x8 box centred on pos ends the shot when it touches solid ground, and the
				// enemy checks still run on that frame.
				if (room.IsRectSolid(rect))
				{
					ReadyToRemove(false);
				}
				CheckHits(room.WorldObjects);
			}

			/// <summary>
			/// Walks the object tree depth first so that enemies held as children are also hit.
			/// </summary>
			private void CheckHits(List<WorldObject> worldObjects)
			{
				foreach (WorldObject wo in worldObjects)
				{
					CheckHit(wo);
					CheckHits(wo.Children);
				}
			}

			private void CheckHit(WorldObject wo)
			{
				// The first hit counts toward the combo and removes the shot, so one shot scores
				// at most once.
				if (wo.Enemy && wo.Collision(rect) && wo.Hit(this, wo.Pos - pos, 1, AttackType.Ice) == HitType.Hit)
				{
					GameState.Chickie.IncreaseCombo(wo);
					ReadyToRemove(false);
					Audio.Play("bird_ice", this);
				}
			}

			protected override void DrawI()
			{
				sprite.AddToQueue();
			}
		}

		public class FireAttack : WorldObject
		{
			public enum Size
			{
				Small,
				Large
			}

			private bool hasPoopedParticles;

			private float life;

			private int radius;

			private Sprite sprite;

			private Light light;

			/// <summary>
			/// Large gives radius 42 and small gives 32. At spawn, nearby scenery is pushed away
			/// within twice the radius.
			/// </summary>
			public FireAttack(Vector2 pos, Map.Room room, Size size)
				: base(pos, room)
			{
				light = new Light(8f, pos, Color.Orange);
				light.Pos = pos;
				if (size == Size.Large)
				{
					sprite = new Sprite(new Rectangle(1472, 352, 80, 80), true, Graphics.Layer.Explosions, Graphics.Textures["b"], true);
					radius = 42;
				}
				else
				{
					sprite = new Sprite(new Rectangle(1280, 224, 64, 64), true, Graphics.Layer.Explosions, Graphics.Textures["b"], true);
					radius = 32;
				}
				sprite.SetPos(pos);
				foreach (Scenery scenery in room.Scenery)
				{
					scenery.CollisionPush(pos, radius * 2, 0.025f);
				}
			}

			protected override void UpdateI()
			{
				// life grows by 0.1 per frame. Particles appear once it reaches 0.6, and the blast
				// is removed at 1, so it lasts about ten frames.
				life += 0.1f;
				if (!hasPoopedParticles && life >= 0.6)
				{
					CreateParticles();
				}
				if (life >= 1f)
				{
					ReadyToRemove(false);
				}
				CheckHits(room.WorldObjects);
			}

			private void CheckHits(List<WorldObject> worldObjects)
			{
				foreach (WorldObject wo in worldObjects)
				{
					CheckHit(wo);
					CheckHits(wo.Children);
				}
			}

			private void CheckHit(WorldObject wo)
			{
				// Enemies are tested within 1.5 times the radius on every frame the blast exists.
				// A hit also resets the bird's throw cooldown to 0.
				if (wo.Enemy && wo.Collision(pos, (int)(radius * 1.5f)) && wo.Hit(this, wo.Pos - pos, 1, AttackType.Fire) == HitType.Hit)
				{
					GameState.Chickie.IncreaseCombo(wo);
					GameState.Chickie.SetThrowCooldown(0);
				}
			}

			/// <summary>
			/// Spawns radius*25 particles, which is 1050 for Large and 800 for Small. SmoothStep
			/// clamps amounts above 1, and spread runs from 0.33 to 3.33, so most particles start
			/// on the rim. Particles that would start inside solid ground are skipped, and
			/// particles in water use the Fire_F type.
			/// </summary>
			private void CreateParticles()
			{
				for (int i = 0; i < radius * 25; i++)
				{
					float spread = 0.33f + CMath.Random(3000) / 1000f;
					Vector2 particleOffset = CMath.SinCosPos(Vector2.Zero, CMath.Random(628) / 100f, MathHelper.SmoothStep(0f, radius, spread));
					if (!room.IsPosSolid(pos + particleOffset))
					{
						ParticleManager.Create(pos + particleOffset, room.IsPosWater(pos + particleOffset) ? Particle.Type.Fire_F : Particle.Type.Fire_A, room);
						ParticleManager.LaunchCurrent(particleOffset / 100f);
					}
				}
				hasPoopedParticles = true;
			}

			protected override void DrawI()
			{
				sprite.AddToQueue();
				Graphics.AddLight(light);
			}
		}

		private FreeMode freeMode;

		private Sprite sprite;

		private Sprite spriteEffect;

		/// <summary>
		/// combo counts hits within the current combo window. lastCombo keeps the last non-zero
		/// value after combo has reset.
		/// </summary>
		private int combo;

		private int lastCombo;

		private float comboTimer;

		private AttackMode attackMode;

		private bool successfulHit;

		/// <summary>
		/// Enemies chained by lightning during one throw, in the order they were hit. A bolt is
		/// drawn between the last two, and the list clears in EndThrow.
		/// </summary>
		private List<WorldObject> comboObjects;

		private List<WorldObject> lightningChainObjects;

		private States state;

		private int index;

		/// <summary>
		/// throwCooldown only counts down while the bird is not Thrown. maxThrowCooldown keeps the
		/// value it started from.
		/// </summary>
		private int throwTimer;

		private int maxThrowCooldown;

		private int throwCooldown;

		private int stunTimer;

		private int transformTimer;

		/// <summary>
		/// Frames left before the next pathfind is allowed. PathfindIdealPos sets it to 60.
		/// </summary>
		private int timeSincePathfind;

		/// <summary>
		/// While this is above zero, solid collisions stay off, so a bird that drifted into a wall
		/// or out of the room can fly back out.
		/// </summary>
		private int outsideRoomNoCollisionTimer;

		private Vector2 drawPos;

		/// <summary>
		/// Waypoints from pathfinding. The first entry is the current steering target, and
		/// UpdateIdlePos keeps at least one entry.
		/// </summary>
		private Vector2 lastClearPos;

		private List<Vector2> idlePos;

		private float animFly;

		private float animGlide;

		private float animThrow;

		private float light;

		/// <summary>
		/// Goes from 0, facing left, to 1, facing right, in steps of 0.04, so a full turn takes 25
		/// frames.
		/// </summary>
		private float turnLerp;

		private bool facingRight;

		private bool overlappingSolid;

		/// <summary>
		/// Range left for the current throw. Each Thrown frame subtracts twice the speed.
		/// </summary>
		private float throwCountdown;

		private int flashingPink;

		private AttackType type;

		private AttackType nextType;

		public List<Chemtrail> chemtrails;

		/// <summary>
		/// Target position relative to Quinn while following, chosen by FindTrackingPos.
		/// </summary>
		private Vector2 offset;

		private float maxSpeed = 2.5f;

		public int LastCombo
		{
			get
			{
				return lastCombo;
			}
		}

		public float ComboTimer
		{
			get
			{
				return comboTimer;
			}
		}

		public States State
		{
			get
			{
				return state;
			}
		}

		public int ThrowCooldown
		{
			get
			{
				return throwCooldown;
			}
		}

		public int MaxThrowCooldown
		{
			get
			{
				return maxThrowCooldown;
			}
		}

		public bool FlashingPink
		{
			get
			{
				return flashingPink > 0;
			}
		}

		public bool Throwing
		{
			get
			{
				if (state != States.Thrown)
				{
					return state == States.Held;
				}
				return true;
			}
		}

		public Vector2 DrawPos
		{
			get
			{
				return drawPos;
			}
		}

		public int Index
		{
			get
			{
				return index;
			}
			set
			{
				index = value;
			}
		}

		/// <summary>
		/// FindTrackingPos reads Quinn's position and the room, so Quinn must exist before a bird
		/// is built.
		/// </summary>
		public Koji(Vector2 pos, Map.Room room, States state, string texture)
			: base(pos, room)
		{
			SetPhysics(0f);
			SetBounce(0.2f);
			AllowOutsideRoom();
			CanUseSlopes = false;
			this.pos = pos;
			drawPos = pos;
			sprite = new Sprite(new Rectangle(0, 0, 48, 48), true, Graphics.Layer.Enemies, Graphics.Textures[texture]);
			spriteEffect = new Sprite(new Rectangle(1792, 0, 32, 32), true, Graphics.Layer.Enemies, Graphics.Textures["b"]);
			sprite.NormalsShouldInvertR = true;
			SetSize(8, 8);
			this.state = state;
			FindTrackingPos();
			SetSplashWeight(3f);
			IgnoreCorners(true);
			// A cooldown of 1 makes the first update reach 0 and play the ready cue.
			throwCooldown = maxThrowCooldown = 1;
			idlePos = new List<Vector2>();
			comboObjects = new List<WorldObject>();
			lightningChainObjects = new List<WorldObject>();
			chemtrails = new List<Chemtrail>();
		}

		public void SetState(States state)
		{
			// The return sound only plays on a change into Held. Throw and EndThrow assign the
			// state directly and play no sound.
			if (this.state != States.Held && state == States.Held)
			{
				Audio.Play("bird_return", this);
			}
			this.state = state;
		}

		public States GetState()
		{
			return state;
		}

		/// <summary>
		/// Moving both together keeps the draw position from sliding over from the old spot through
		/// ComeToQuinn.
		/// </summary>
		public void SetPosAndDrawPos(Vector2 pos)
		{
			this.pos = pos;
			drawPos = pos;
		}

		/// <summary>
		/// Starts a transformation: the Free branch of UpdateI sees the timer and switches to
		/// Transforming, and SetType applies nextType when the timer reaches 1.
		/// </summary>
		public void SetNextType(AttackType type)
		{
			room.WorldObjects.Add(new Explosion(Explosion.Type.Transform, pos, room));
			nextType = type;
			transformTimer = 25;
			velocity = Vector2.Zero;
		}

		public void Capture()
		{
			SetState(States.Captured);
		}

		private void SetType()
		{
			// Ten feathers of the old type burst out before the type changes.
			for (int i = 0; i < 10; i++)
			{
				room.AddWorldObjectWithDelay(new Feather(drawPos, room, type, true));
			}
			type = nextType;
			sprite.SetBaseSpriteRect(new Rectangle(0, (int)type * 192, 48, 48));
			transformTimer = 0;
			SetState(States.Free);
			Audio.Play("interface_feather");
		}

		protected override void UpdateI()
		{
			switch (type)
			{
			case AttackType.Normal:
				sprite.SetBaseSpriteRect(new Rectangle(0, 0, 48, 48));
				break;
			case AttackType.Ice:
				sprite.SetBaseSpriteRect(new Rectangle(512, 0, 48, 48));
				break;
			case AttackType.Fire:
				sprite.SetBaseSpriteRect(new Rectangle(512, 512, 48, 48));
				break;
			case AttackType.Lightning:
				sprite.SetBaseSpriteRect(new Rectangle(0, 512, 48, 48));
				break;
			}
			// Clamps pos to the span from DisplayPos to DisplayPos plus 432 by 240, widened by 16
			// px on each side and 32 px above and below. Horizontal velocity into the edge is
			// zeroed, so the bird stays near the screen.
			if (pos.X > Camera.DisplayPos.X + 432f + 16f)
			{
				pos.X = Camera.DisplayPos.X + 432f + 16f;
				if (velocity.X > 0f)
				{
					velocity.X = 0f;
				}
			}
			if (pos.X < Camera.DisplayPos.X - 16f)
			{
				pos.X = Camera.DisplayPos.X - 16f;
				if (velocity.X < 0f)
				{
					velocity.X = 0f;
				}
			}
			if (pos.Y > Camera.DisplayPos.Y + 240f + 32f)
			{
				pos.Y = Camera.DisplayPos.Y + 240f + 32f;
			}
			if (pos.Y < Camera.DisplayPos.Y - 32f)
			{
				pos.Y = Camera.DisplayPos.Y - 32f;
			}
			// Being inside solid ground or outside the room re-arms the 10-frame collision
			// holiday.
			if (room.IsPosSolid(pos) || room.IsPosOutside(pos))
			{
				outsideRoomNoCollisionTimer = 10;
			}
			if (outsideRoomNoCollisionTimer > 0)
			{
				outsideRoomNoCollisionTimer--;
			}
			disableSolidCollisions = outsideRoomNoCollisionTimer > 0;
			if (timeSincePathfind > 0)
			{
				timeSincePathfind--;
			}
			// The cooldown is frozen while Thrown, so the 100 set in Throw only starts counting
			// after the throw ends.
			if (state != States.Thrown && throwCooldown > 0)
			{
				throwCooldown--;
				if (throwCooldown == 0)
				{
					Audio.Play("man_ready", this);
					flashingPink = 5;
				}
			}
			if (flashingPink > 0)
			{
				flashingPink--;
			}
			if (light > 0f)
			{
				light -= 0.1f;
			}
			UpdateCombo();
			switch (state)
			{
			case States.Stunned:
				UpdateStunned();
				break;
			case States.Free:
				sprite.Rotate = 0f;
				TrackPlayer();
				if (transformTimer > 0)
				{
					SetState(States.Transforming);
				}
				break;
			case States.Transforming:
				// With the 25 from SetNextType, the type swaps after 24 frames in Transforming.
				// The light stays at 3 meanwhile and fades once the transformation ends.
				transformTimer--;
				light = 3f;
				if (transformTimer == 1)
				{
					SetType();
				}
				break;
			case States.Gliding:
				UpdateGliding();
				break;
			case States.Captured:
				sprite.SetSpriteRectX(144);
				sprite.SetSpriteRectY(0);
				sprite.SetPos(pos);
				break;
			case States.Held:
				disableSolidCollisions = true;
				Held();
				break;
			case States.Thrown:
			{
				disableSolidCollisions = false;
				throwTimer++;
				// Example: at speed 5 the range drops by 10 per frame, so a range of 250 lasts 25
				// frames.
				throwCountdown -= velocity.Length() * 2f;
				animThrow += 0.32f;
				if (animThrow >= 8f)
				{
					animThrow -= 8f;
				}
				sprite.SetSpriteRectX((int)animThrow * 48);
				sprite.SetSpriteRectY(288);
				// Each frame adds a rung joined to the previous one. The rung angle follows
				// velocity and its width follows the throw animation.
				chemtrails.Add(new Chemtrail(pos, chemtrails.Count > 0 ? chemtrails.Last() : null, CMath.AngleVectors(Vector2.Zero, velocity), animThrow, sprite.Layer));
				SetSpriteRotate();
				// After 8 frames the thrown bird moves back to the Enemies layer.
				if (throwTimer > 8)
				{
					sprite.SetLayer(Graphics.Layer.Enemies);
				}
				if (throwCountdown <= 0f || velocity.Length() == 0f)
				{
					// Running out of range or stopping gives no cooldown after a hit and 30 after
					// a miss.
					EndThrow(successfulHit ? 0 : 30, false);
				}
				// Otherwise a wall, floor or ceiling impact ends the throw through Impact, with a
				// cooldown of 60 on a miss. Enemies are only checked while the throw goes on and no
				// wall was hit this frame.
				else if (HitWall || HitFloor || HitCeiling)
				{
					Impact(true);
				}
				else
				{
					// Only enemies or hittable objects are tested, and CheckHits stops at the
					// first one that reacts.
					CheckHits(room.WorldObjects.Where(wo => wo.Enemy || wo.Hittable).ToList());
					Scenery.CollisionPush(room, pos, 8, velocity / 60f);
				}
				break;
			}
			}
			if (state == States.Thrown)
			{
				sprite.SetPos(pos);
				spriteEffect.SetPos(pos);
				if (type == AttackType.Fire && throwTimer > 2)
				{
					ParticleManager.Create(pos, Particle.Type.Ember, room, 8);
					ParticleManager.LaunchCurrent(velocity / 8f);
				}
				// The effect sprite uses its horizontal frame whenever there is any sideways
				// speed. A straight vertical throw uses frame 0, flipped for downward travel.
				if (velocity.X != 0f)
				{
					spriteEffect.SetSpriteRectX(48);
					spriteEffect.SetSpriteEffect(velocity.X < 0f ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
				}
				else
				{
					spriteEffect.SetSpriteRectX(0);
					spriteEffect.SetSpriteEffect(velocity.Y > 0f ? SpriteEffects.FlipVertically : SpriteEffects.None);
				}
			}
			// Used by the ice burst in Impact so that particles never start inside a wall.
			if (!room.IsPosSolid(pos))
			{
				lastClearPos = pos;
			}
			foreach (Chemtrail chemtrail in chemtrails)
			{
				chemtrail.Update();
			}
			chemtrails.RemoveAll(c => c.Dead);
		}

		/// <summary>
		/// When travel is mostly vertical (|vx| &lt; |vy|/2) the bird turns 90° up or down. A
		/// diagonal gets 45°, mirrored when facing right, and mostly horizontal travel gets no
		/// rotation. Example: velocity (1, -3) gives 1 &lt; 1.5, so it turns -π/2.
		/// </summary>
		private void SetSpriteRotate()
		{
			sprite.Rotate = 0f;
			if (Math.Abs(velocity.X) < Math.Abs(velocity.Y) * 0.5f)
			{
				sprite.SetSpriteEffect(SpriteEffects.None);
				facingRight = false;
				if (velocity.Y < 0f)
				{
					sprite.Rotate = -(float)Math.PI / 2f;
				}
				else
				{
					sprite.Rotate = (float)Math.PI / 2f;
				}
			}
			else if (Math.Abs(velocity.Y) >= Math.Abs(velocity.X) * 0.5f)
			{
				if (velocity.Y < 0f)
				{
					sprite.Rotate = (float)Math.PI / 4f;
				}
				else
				{
					sprite.Rotate = -(float)Math.PI / 4f;
				}
				if (facingRight)
				{
					sprite.Rotate *= -1f;
				}
			}
		}

		public void IncreaseCombo(WorldObject obj)
		{
			combo++;
			comboTimer = 1f;
			comboObjects.Add(obj);
			obj.SetLastCombo(combo);
			// The combo sound number stops at 9.
			Audio.Play("combo_" + Math.Min(combo, 9), obj);
		}

		private void UpdateCombo()
		{
			if (combo > 0)
			{
				lastCombo = combo;
			}
			if (comboTimer > 0f)
			{
				// The window shrinks faster as the combo grows. With combo 5 and a bonus of 1 it
				// loses 0.0135 per frame, about 74 frames. When it runs out, combo and its object
				// list reset.
				comboTimer -= 0.009f / Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.ComboTimer) * (1f + combo / 10f);
				return;
			}
			combo = 0;
			comboObjects.Clear();
		}

		private bool CheckHits(List<WorldObject> worldObjects)
		{
			foreach (WorldObject wo in worldObjects)
			{
				if (CheckHit(wo))
				{
					return true;
				}
				if (CheckHits(wo.Children))
				{
					return true;
				}
			}
			return false;
		}

		private bool CheckHit(WorldObject enemy)
		{
			Rectangle hitBoxFromPos = HitBoxFromPos;
			AttackType attackType = AttackType.Normal;
			switch (type)
			{
			case AttackType.Fire:
				attackType = AttackType.Fire;
				break;
			case AttackType.Lightning:
				attackType = AttackType.Lightning;
				break;
			case AttackType.Ice:
				attackType = AttackType.Ice;
				break;
			default:
				attackType = AttackType.Normal;
				break;
			}
			// The bird's hitbox is widened by 8 px on each side for enemy tests.
			hitBoxFromPos.Inflate(8, 8);
			if (enemy.Collision(hitBoxFromPos))
			{
				Vector2 collisionPos = enemy.GetCollisionPos(hitBoxFromPos);
				// Points back against the travel direction, so ice particles spray back toward the
				// thrower's side.
				float angle = CMath.AngleVectors(Vector2.Zero, velocity) + (float)Math.PI;
				HitType hitType = enemy.Hit(this, velocity, 1, attackType);
				switch (hitType)
				{
				// A NeutralHit bounces the bird off and ends the throw without adding to the
				// combo.
				case HitType.NeutralHit:
					Camera.Shake(3);
					Impact(true);
					RecoilFromEnemy(collisionPos);
					ImpactExplosion(collisionPos);
					return true;
				case HitType.Hit:
				{
					successfulHit = true;
					// A lightning hit does not end the throw. It renews the range to at least 140
					// (times the Range perk bonus), adds a chain bolt from the previous hit enemy,
					// and in Charge mode turns toward the nearest enemy within 96 px that is not
					// already electrified, at speed 7.
					if (type == AttackType.Lightning)
					{
						if (attackMode == AttackMode.Charge)
						{
							List<WorldObject> targets = (from wo in Map.CurrentRoom.WorldObjects
								where wo.Enemy && !wo.Electricing && Vector2.Distance(pos, wo.Pos) < 96f
								orderby Vector2.Distance(pos, wo.Pos)
								select wo).ToList();
							if (targets.Count > 0)
							{
								velocity = CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(pos, targets.First().Pos), 7f);
								SetSpriteRotate();
							}
							Camera.Shake(4);
						}
						else
						{
							Camera.Shake(3);
						}
						GameState.FreezeAction(6);
						if (throwCountdown < 140f)
						{
							throwCountdown = 140f * Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.Range);
						}
						IncreaseCombo(enemy);
						lightningChainObjects.Add(enemy);
						if (lightningChainObjects.Count > 1)
						{
							Explosion explosion = new Explosion(Explosion.Type.LightningBolt, pos, room);
							room.WorldObjects.Add(explosion);
							explosion.LinkBetweenObjects(lightningChainObjects[lightningChainObjects.Count - 2], lightningChainObjects.Last());
						}
						Audio.Play("bird_electric", this);
					}
					else
					{
						Impact(true);
						IncreaseCombo(enemy);
						RecoilFromEnemy(collisionPos);
					}
					ImpactExplosion(collisionPos);
					if (type == AttackType.Ice)
					{
						for (int i = 0; i < 15; i++)
						{
							ParticleManager.Create(collisionPos, Particle.Type.Ice, room);
							ParticleManager.LaunchCurrent(3f, angle);
						}
					}
					return true;
				}
				// A Stun reaction ends the throw with recoil but scores nothing.
				case HitType.Stun:
					Impact(true);
					RecoilFromEnemy(collisionPos);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The reach radius is 6 per waypoint, clamped between 20 and 64. Example: 5 waypoints give
		/// 30 px. Everything up to the last waypoint in reach is dropped, which lets the bird cut
		/// corners. An empty list gets the current position, so First() in TrackPlayer always has
		/// an entry.
		/// </summary>
		private void UpdateIdlePos()
		{
			int lastInReach = -1;
			for (int i = 0; i < idlePos.Count; i++)
			{
				if (Vector2.Distance(pos, idlePos[i]) < Math.Min(64, Math.Max(20, 6 * idlePos.Count)))
				{
					lastInReach = i;
				}
			}
			if (lastInReach >= 0)
			{
				idlePos.RemoveRange(0, lastInReach + 1);
			}
			if (idlePos.Count == 0)
			{
				idlePos.Add(pos);
			}
		}

		private void RecoilFromEnemy(Vector2 collisionPoint)
		{
			// The bird recoils away from the contact point at speed 1.
			velocity = CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(collisionPoint, pos), 1f);
		}

		private void ImpactExplosion(Vector2 explosionPos)
		{
			room.WorldObjects.Add(new Explosion(Explosion.Type.BirdHit, explosionPos, room));
		}

		private void SetThrowCooldown(int value)
		{
			throwCooldown = value;
			maxThrowCooldown = value;
		}

		public void PhoenixTear()
		{
			room.AddPickUp(1, PickUp.Types.HealthTear, pos, false);
			Audio.Play("bird_tear", this);
		}

		public void Stun()
		{
			SetState(States.Stunned);
			stunTimer = 120;
		}

		public void Impact(bool feathers)
		{
			Audio.Play("bird_hit", this);
			// Fire throws rumble 1.5 times longer. A successful hit adds a freeze and a shake, and
			// both are fed to the vibration length.
			float vibrationScale = ((type != AttackType.Fire) ? 1f : 1.5f);
			if (successfulHit)
			{
				GameState.FreezeAction(6);
				Camera.Shake(2);
				Input.Vibrate(Input.Vibrates.Both, 250f * vibrationScale);
			}
			else
			{
				Input.Vibrate(Input.Vibrates.Both, 150f * vibrationScale);
			}
			if (feathers)
			{
				for (int i = 0; i < 8; i++)
				{
					room.AddWorldObjectWithDelay(new Feather(pos + new Vector2(0f, -8f), room, type, true));
				}
				Camera.Shake(3);
			}
			switch (type)
			{
			case AttackType.Fire:
				// A fire impact always leaves a large blast. A fire throw that ends without impact
				// leaves a small one in EndThrow.
				room.AddWorldObjectWithDelay(new FireAttack(pos, room, FireAttack.Size.Large));
				Camera.Shake(8);
				GameState.FreezeAction(6);
				Audio.Play("bird_explode", this);
				break;
			case AttackType.Ice:
				Audio.Play("bird_ice", this);
				for (int j = 0; j < 15; j++)
				{
					ParticleManager.Create(lastClearPos, Particle.Type.Ice, room);
					ParticleManager.LaunchCircleCurrent(3f);
				}
				break;
			}
			// The cooldown is 0 after a hit and 60 after a miss.
			EndThrow(successfulHit ? 0 : 60, true);
		}

		private void EndThrow(int cooldown, bool wasImpact)
		{
			SetThrowCooldown(cooldown);
			state = States.Free;
			// The return path aims 32 px above Quinn, and drawPos snaps to pos so the sprite
			// starts from the real position.
			PathfindIdealPos(GameState.Quinn.Pos + new Vector2(0f, -32f));
			drawPos = pos;
			lightningChainObjects.Clear();
			// Any non-Normal throw uses up one gem. At zero gems the type reverts to Normal at
			// once: SetNextType then SetType, so the 25-frame transformation is skipped.
			if (type != AttackType.Normal)
			{
				if (!wasImpact && type == AttackType.Fire)
				{
					room.AddWorldObjectWithDelay(new FireAttack(pos, room, FireAttack.Size.Small));
					Camera.Shake(5);
					Audio.Play("bird_explode_small", this);
				}
				GameState.Quinn.Gems--;
				if (GameState.Quinn.Gems <= 0)
				{
					SetNextType(AttackType.Normal);
					SetType();
					Interface.FeatherRing.ResetToDefault();
				}
			}
			Flash();
		}

		/// <summary>
		/// Moves drawPos toward the target and copies it into pos. Within 12 px it snaps, within 24
		/// it halves the gap, and beyond that it moves speed times the Recall bonus. Example: a 20
		/// px gap closes by 10.
		/// </summary>
		private void ComeToQuinn(Vector2 pos, float speed)
		{
			if (Vector2.Distance(pos, drawPos) < 12f)
			{
				drawPos = pos;
			}
			else if (Vector2.Distance(pos, drawPos) < 24f)
			{
				drawPos += (pos - drawPos) / 2f;
			}
			else
			{
				drawPos += CMath.SinCosPos(Vector2.Zero, CMath.AngleVectors(drawPos, pos), speed * Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.Recall));
			}
			this.pos = drawPos;
		}

		private void UpdateStunned()
		{
			if (stunTimer > 0)
			{
				stunTimer--;
			}
			// Mirroring the stun timer into the cooldown blocks throws for the whole stun, 120
			// frames from Stun.
			throwCooldown = stunTimer;
			if (stunTimer == 0)
			{
				SetState(States.Free);
			}
		}

		private void UpdateGliding()
		{
			ComeToQuinn(GameState.Quinn.Pos + new Vector2(0f, -40f), 20f);
			facingRight = GameState.Quinn.FacingRight;
			sprite.SetPos(drawPos);
			sprite.SetSpriteRectX(384);
			sprite.SetSpriteRectY(0);
			sprite.SetSpriteEffect(facingRight ? SpriteEffects.None : SpriteEffects.FlipHorizontally);
		}

		/// <summary>
		/// The hand position starts at Quinn's centre and is shifted by fixed offsets for up, down
		/// and neutral aim. Left or right only counts when the other is not held.
		/// </summary>
		private void Held()
		{
			pos = GameState.Quinn.CenterPos;
			bool quinnOnFrame1 = GameState.Quinn.Sprite.IsAnimationFrame(1);
			if (Input.Held(Input.Actions.Up))
			{
				if (Input.Held(Input.Actions.Left) && !Input.Held(Input.Actions.Right))
				{
					facingRight = false;
					pos += new Vector2(3f, -2f);
				}
				else if (Input.Held(Input.Actions.Right) && !Input.Held(Input.Actions.Left))
				{
					facingRight = true;
					pos += new Vector2(-13f, -2f);
				}
				else if (!GameState.Quinn.FacingRight)
				{
					facingRight = false;
					pos += new Vector2(1f, -1f);
				}
				else
				{
					facingRight = true;
					pos += new Vector2(-11f, -1f);
				}
			}
			else if (Input.Held(Input.Actions.Down))
			{
				if (Input.Held(Input.Actions.Left) && !Input.Held(Input.Actions.Right))
				{
					facingRight = false;
					pos += new Vector2(2f, -10f);
				}
				else if (Input.Held(Input.Actions.Right) && !Input.Held(Input.Actions.Left))
				{
					facingRight = true;
					pos += new Vector2(-12f, -10f);
				}
				else if (!GameState.Quinn.FacingRight)
				{
					facingRight = false;
					pos += new Vector2(0f, -12f);
				}
				else
				{
					facingRight = true;
					pos += new Vector2(-10f, -12f);
				}
			}
			else if (!GameState.Quinn.FacingRight)
			{
				facingRight = false;
				pos += new Vector2(2f, -5f);
			}
			else
			{
				facingRight = true;
				pos += new Vector2(-12f, -5f);
				if (quinnOnFrame1)
				{
					pos.X -= 5f;
				}
			}
			// The facing chosen from input above is replaced by Quinn's own facing. Only the
			// offsets depend on input.
			facingRight = GameState.Quinn.FacingRight;
			if (Vector2.Distance(drawPos, GameState.Quinn.Pos) < 32f)
			{
				// The Enemies and Scenery layers draw the held bird in front of or behind Quinn
				// depending on facing.
				sprite.SetLayer(facingRight ? Graphics.Layer.Enemies : Graphics.Layer.Scenery);
			}
			sprite.SetSpriteEffect(facingRight ? SpriteEffects.None : SpriteEffects.FlipHorizontally);
			// The held sprite frame follows Quinn's animation frame 1, matching the extra 5 px
			// shift used when facing right.
			if (quinnOnFrame1)
			{
				sprite.SetSpriteRectX(48);
				sprite.SetSpriteRectY(0);
			}
			else
			{
				sprite.SetSpriteRectX(240);
				sprite.SetSpriteRectY(96);
			}
			ComeToQuinn(pos, 18f);
			overlappingSolid = room.IsRectSolid(HitBoxFromPos);
			sprite.SetPos(drawPos);
		}

		/// <summary>
		/// Example: a direction of length 10 gives speed 5 for Normal, 6 for Fire, 4 for Ice and 8
		/// for Lightning, before the Speed perk bonus.
		/// </summary>
		public void SetThrowDirection(Vector2 direction)
		{
			float speedScale = 0.5f;
			switch (type)
			{
			case AttackType.Fire:
				speedScale = 0.6f;
				break;
			case AttackType.Ice:
				speedScale = 0.4f;
				break;
			case AttackType.Lightning:
				speedScale = 0.8f;
				break;
			}
			velocity = direction * speedScale * Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.Speed);
		}

		/// <summary>
		/// Throw reads the current velocity for facing and never changes it, so the direction from
		/// SetThrowDirection must already be in place. The throw starts 20 px above Quinn with a
		/// range of 250 times the Range bonus.
		/// </summary>
		public void Throw()
		{
			sprite.SetSpriteEffect(velocity.X < 0f ? SpriteEffects.FlipHorizontally : SpriteEffects.None);
			SetThrowCooldown(100);
			Audio.Play("bird_fly", this);
			animThrow = 0f;
			pos = GameState.Quinn.Pos + new Vector2(0f, -20f);
			throwCountdown = 250f * Perk.GetBonus(GameState.Quinn.Perks, Perk.Bonuses.Range);
			state = States.Thrown;
			throwTimer = 0;
			successfulHit = false;
		}

		private bool FindSeeds()
		{
			if (Room.PickUps.Count > 0)
			{
				// Ordering by distance and taking Last selects the pickup farthest from Quinn.
				PickUp pickUp = (from wo in Room.PickUps
					orderby Vector2.Distance(GameState.Quinn.Pos, wo.Pos)
					select wo).Last();
				Vector2 pickUpPos = pickUp.Pos;
				// A new path is only taken when the 60-frame timer has run out and the bird is on
				// its last waypoint or its path ends more than 16 px from the pickup. The method
				// returns true whenever any pickup exists.
				if (timeSincePathfind == 0 && (idlePos.Count == 1 || Vector2.Distance(idlePos.Last(), pickUpPos) > 16f))
				{
					PathfindIdealPos(pickUpPos);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Tries up to 100 random offsets in widening bands. The first 40 are 32 to 64 px above
		/// Quinn and the next 30 are 0 to 64 px above, both within about 64 px sideways. The last
		/// 30 are about 96 px sideways and from 16 below to 80 above. The first offset that is not
		/// solid wins, and (0, -32) is the fallback.
		/// </summary>
		public void FindTrackingPos()
		{
			for (int i = 0; i < 100; i++)
			{
				Vector2 candidate;
				if (i < 40)
				{
					candidate = new Vector2(-64 + CMath.Random(128), -32 - CMath.Random(32));
				}
				else if (i < 70)
				{
					candidate = new Vector2(-64 + CMath.Random(128), -CMath.Random(64));
				}
				else
				{
					candidate = new Vector2(-96 + CMath.Random(192), 16 - CMath.Random(96));
				}
				if (!room.IsPosSolid(GameState.Quinn.Pos + candidate))
				{
					offset = candidate;
					return;
				}
			}
			offset = new Vector2(0f, -32f);
		}

		public void SetTrackingOffset(Vector2 newOffset)
		{
			offset = newOffset;
		}

		private void TrackPlayer()
		{
			disableSolidCollisions = true;
			UpdateIdlePos();
			bool followQuinn = true;
			if (GameState.Quinn.HasPerk(Perk.Names.Satchel))
			{
				followQuinn = !FindSeeds();
			}
			if (facingRight)
			{
				if (turnLerp < 1f)
				{
					turnLerp += 0.04f;
				}
			}
			else if (turnLerp > 0f)
			{
				turnLerp -= 0.04f;
			}
			if (followQuinn)
			{
				// A rare random re-roll keeps the idle spot from staying fixed.
				if (CMath.ChanceIn(600))
				{
					FindTrackingPos();
				}
				int tries = 0;
				// The offset is re-rolled while it lands outside the room, with at most 100 rounds
				// of FindTrackingPos.
				while (room.IsPosOutside(GameState.Quinn.Pos + offset))
				{
					FindTrackingPos();
					tries++;
					if (tries == 100)
					{
						break;
					}
				}
				Vector2 target = GameState.Quinn.Pos + offset;
				// In effect the bird re-paths whenever the 60-frame timer has run out.
				if (timeSincePathfind == 0 || (timeSincePathfind == 0 && !room.IsPosOutside(pos) && Vector2.Distance(pos, target) > 48f && idlePos.Count == 1))
				{
					PathfindIdealPos(target);
				}
			}
			float accelX = 0.05f;
			float accelY = 0.04f;
			if (Underwater)
			{
				accelX /= 2f;
				accelY /= 2f;
			}
			// Horizontal steering uses full acceleration beyond 16 px from the first waypoint,
			// half between 6 and 16, and a braking of accel/1.5 within 6.
			if (pos.X < idlePos.First().X - 16f)
			{
				velocity.X += accelX;
			}
			else if (pos.X < idlePos.First().X - 6f)
			{
				velocity.X += accelX / 2f;
			}
			else if (pos.X > idlePos.First().X + 16f)
			{
				velocity.X -= accelX;
			}
			else if (pos.X > idlePos.First().X + 6f)
			{
				velocity.X -= accelX / 2f;
			}
			else
			{
				if (velocity.X > 0f)
				{
					velocity.X -= accelX / 1.5f;
				}
				if (velocity.X < 0f)
				{
					velocity.X += accelX / 1.5f;
				}
			}
			// Speed toward solid ground 32 px ahead is damped by 0.8 each frame.
			if (velocity.X < 0f && Map.CurrentRoom.IsPosSolid(pos + new Vector2(-32f, 0f)))
			{
				velocity.X *= 0.8f;
			}
			if (velocity.X > 0f && Map.CurrentRoom.IsPosSolid(pos + new Vector2(32f, 0f)))
			{
				velocity.X *= 0.8f;
			}
			// Tiny drift is cut to zero once the bird sits within 4 px of the final waypoint.
			if (idlePos.Count == 1 && pos.X <= idlePos.First().X + 4f && pos.X >= idlePos.First().X - 4f && velocity.X > -0.005f && velocity.X < 0.005f)
			{
				velocity.X = 0f;
			}
			// Vertical steering: upward corrections use half acceleration beyond 16 px and full
			// between 4 and 16, while downward corrections use full beyond 16 and half between 4
			// and 16.
			if (pos.Y < idlePos.First().Y - 16f)
			{
				velocity.Y += accelY;
			}
			else if (pos.Y < idlePos.First().Y - 4f)
			{
				velocity.Y += accelY / 2f;
			}
			else if (pos.Y > idlePos.First().Y + 16f)
			{
				velocity.Y -= accelY / 2f;
			}
			else if (pos.Y > idlePos.First().Y + 4f)
			{
				velocity.Y -= accelY;
			}
			else
			{
				if (velocity.Y > 0f)
				{
					velocity.Y -= accelY / 2f;
				}
				if (velocity.Y < 0f)
				{
					velocity.Y += accelY / 2f;
				}
			}
			if (velocity.Y < 0f && Map.CurrentRoom.IsPosSolid(pos + new Vector2(0f, -16f)))
			{
				velocity.Y *= 0.9f;
			}
			if (velocity.Y > 0f && Map.CurrentRoom.IsPosSolid(pos + new Vector2(0f, 16f)))
			{
				velocity.Y *= 0.9f;
			}
			if (idlePos.Count == 1 && pos.Y <= idlePos.First().Y + 4f && pos.Y >= idlePos.First().Y - 4f && velocity.Y > -0.005f && velocity.Y < 0.005f)
			{
				velocity.Y = 0f;
			}
			// Underwater the acceleration is halved and speed is clamped to a slow crawl. In the
			// air it is limited to maxSpeed sideways and between -1 and 1.5 vertically.
			if (Underwater)
			{
				velocity.X = MathHelper.Clamp(velocity.X, -0.1f, 0.1f);
				velocity.Y = MathHelper.Clamp(velocity.Y, -0.05f, 0.075f);
			}
			else
			{
				velocity.X = MathHelper.Clamp(velocity.X, -maxSpeed, maxSpeed);
				velocity.Y = MathHelper.Clamp(velocity.Y, -1f, 1.5f);
			}
			SetFreeMode();
			switch (freeMode)
			{
			case FreeMode.Flapping:
				animFly += 0.18f;
				break;
			case FreeMode.FlappingFast:
				animFly += 0.25f;
				break;
			case FreeMode.GlidingSide:
				animGlide += 0.1f;
				break;
			}
			switch (freeMode)
			{
			case FreeMode.Flapping:
			case FreeMode.FlappingFast:
				if (animFly >= 7f)
				{
					animFly -= 7f;
				}
				sprite.SetSpriteRectX((int)animFly * 48);
				sprite.SetSpriteRectY(0);
				break;
			case FreeMode.GlidingSide:
				if (animGlide >= 4f)
				{
					animGlide -= 4f;
				}
				sprite.SetSpriteRectX((int)animGlide * 48);
				sprite.SetSpriteRectY(96);
				break;
			case FreeMode.GlidingDown:
				sprite.SetSpriteRectX(192);
				sprite.SetSpriteRectY(96);
				break;
			}
			sprite.SetPos(drawPos);
			// Facing only updates once the cooldown is over. A turnLerp between 0.33 and 0.66
			// shows the turning row 192.
			if (throwCooldown == 0)
			{
				if (turnLerp <= 0.33f)
				{
					sprite.SetSpriteEffect(SpriteEffects.FlipHorizontally);
				}
				else
				{
					sprite.SetSpriteEffect(SpriteEffects.None);
					if (turnLerp < 0.66f)
					{
						sprite.SetSpriteRectY(192);
					}
				}
			}
			drawPos = pos;
		}

		private void SetFreeMode()
		{
			// Gliding can only start while the flap animation is on frame 2. Since gliding stops
			// animFly from advancing, the glide lasts as long as the speed conditions hold: level
			// or falling, and either near top speed sideways (0.9 × maxSpeed) or falling faster
			// than 1.
			if (velocity.Y >= 0f && (Math.Abs(velocity.X) >= maxSpeed * 0.9f || velocity.Y > 1f) && animFly >= 2f && animFly < 3f)
			{
				if (velocity.Y > 1f)
				{
					freeMode = FreeMode.GlidingDown;
				}
				else
				{
					freeMode = FreeMode.GlidingSide;
				}
			}
			else if (velocity.Y < -1f)
			{
				freeMode = FreeMode.FlappingFast;
			}
			else
			{
				freeMode = FreeMode.Flapping;
			}
		}

		public override HitType Hit(WorldObject by, Vector2 velocity, int damage, AttackType attackType)
		{
			return base.Hit(by, velocity, damage, attackType);
		}

		/// <summary>
		/// Replaces the whole waypoint list and blocks another pathfind for 60 frames.
		/// </summary>
		public void PathfindIdealPos(Vector2 idealPos)
		{
			idlePos = PathFinding.PathFind(room, pos, idealPos);
			timeSincePathfind = 60;
		}

		protected override void DrawI()
		{
			// Facing follows the sign of the horizontal velocity, and zero velocity keeps the last
			// facing.
			if (facingRight && velocity.X < 0f)
			{
				facingRight = false;
			}
			if (!facingRight && velocity.X > 0f)
			{
				facingRight = true;
			}
			// During a cooldown the sprite blinks: it is hidden when cooldown/2 is a multiple of 4
			// and stunTimer/2 is too. Example: cooldown 8 or 9 hides it and 10 shows it. Pink
			// overrides the normal draw mode for the 5 ready frames.
			if (throwCooldown == 0 || throwCooldown / 2 % 4 != 0 || stunTimer / 2 % 4 != 0)
			{
				if (FlashingPink)
				{
					sprite.SetColor(Color.Pink);
					sprite.AddToQueue(Graphics.DrawMode.Flash);
				}
				else
				{
					sprite.SetColor(Color.White);
					sprite.AddToQueue(Graphics.GetDrawMode(Flashing, FrozenForEffect, Electricing));
				}
			}
			// The glow takes the type colour, and its strength is the fading light value, which
			// starts at 3 during a transformation and loses 0.1 per frame.
			if (light > 0f)
			{
				Color color = Color.White;
				switch (type)
				{
				case AttackType.Normal:
					color = Color.White;
					break;
				case AttackType.Lightning:
					color = Color.Green;
					break;
				case AttackType.Fire:
					color = Color.Red;
					break;
				case AttackType.Ice:
					color = Color.Aqua;
					break;
				}
				Graphics.AddLight(new Light(light, drawPos, color));
			}
			foreach (Chemtrail chemtrail in chemtrails)
			{
				chemtrail.Draw();
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    [Collection("Game")]
    public class EnemyTests : IDisposable
    {
        private readonly GameFixture game;

        public EnemyTests(GameFixture game) { this.game = game; MapPlay.Play(game); }

        public void Dispose() { MapPlay.Leave(game); }

        /// <summary>
        /// Long flat platforms with open air above, in plain rooms; the one taken is cleared of its
        /// own enemies.
        /// </summary>
        private static System.Collections.Generic.List<(Map.Room room, Map.Room.Tile tile)> Platforms()
        {
            return Map.Rooms.Where(MapPlay.IsQuiet)
                .SelectMany(r => r.PositionTiles[TilePositionType.PlatformLong].Select(t => (r, t)))
                .Where(x => Enumerable.Range(-10, 21).All(i => !x.r.IsPosSolid(x.t.Pos + new Vector2(8 + i * 4, -20)) && !x.r.IsPosSolid(x.t.Pos + new Vector2(8 + i * 4, -4))))
                .ToList();
        }

        /// <summary>
        /// Whether the object's sprite is among those queued in the frame last drawn.
        /// </summary>
        private static bool Queued(WorldObject wo)
        {
            object sprite = wo.GetType().GetField("sprite", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wo);
            var queued = (Dictionary<Graphics.Layer, List<Sprite>>)typeof(Graphics).GetField("spritesToDraw", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return queued.Values.Any(l => l.Contains(sprite));
        }

        [Fact]
        public void ThrownKojiKillsMushroomsAndSnappersWhichDropSeeds()
        {
            foreach (Type kind in new[] { typeof(Mushroom), typeof(PlantSnapper) })
            {
                // Quinn stands at one end of the platform and the enemy is set 80 away at the
                // other, out of reach of its gas or bite. A spot the camera can't reach keeps
                // Koji away, so that platform is passed over.
                var (room, tile) = game.Do(Platforms).First(p =>
                {
                    MapPlay.Calm(game, p.room);
                    MapPlay.Put(game, p.tile.Pos + new Vector2(-32, -1));
                    game.Do(() => GameState.Quinn.Health = 3);
                    MapPlay.Run(game, 30);
                    return MapPlay.Until(game, () => GameState.Chickie.State == Koji.States.Free && GameState.Chickie.ThrowCooldown == 0
                        && Vector2.Distance(GameState.Chickie.Pos, GameState.Quinn.Pos) < 64 && GameState.Chickie.ComboTimer <= 0, 200);
                });
                var (enemy, before) = game.Do(() =>
                {
                    var e = (WorldObject)Activator.CreateInstance(kind, tile.Pos + new Vector2(48, -16), room);
                    room.WorldObjects.Add(e);
                    return (e, room.PickUps.ToList());
                });
                MapPlay.Run(game, 10, Keys.C, Keys.Right);
                Assert.True(MapPlay.Until(game, () => enemy.ToRemove, 60, Keys.Right), kind.Name);
                // A combo of one gives no seeds of its own, so these are the enemy's own drop.
                Assert.Equal(1, game.Do(() => GameState.Chickie.LastCombo));
                Assert.Equal(kind == typeof(Mushroom) ? 3 : 2, game.Do(() => room.PickUps.Except(before).OfType<GoldSeed>().Count()));
            }
        }

        [Fact]
        public void AttackTypesFreezeShockOrKillAndArmouredEnemiesStunKoji()
        {
            game.Do(() =>
            {
                Map.Room room = Map.CurrentRoom;
                Vector2 pos = room.CenterPos;
                foreach (Func<WorldObject> make in new Func<WorldObject>[] { () => new Mushroom(pos, room), () => new PlantSnapper(pos, room), () => new ForestFlyer(pos, room) })
                {
                    WorldObject ice = make(), lightning = make(), fire = make();
                    Assert.Equal(HitType.Hit, ice.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Ice));
                    Assert.True(ice.Frozen);
                    Assert.Equal(HitType.Hit, lightning.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Lightning));
                    Assert.True(lightning.Electricing && !lightning.Frozen);
                    Assert.Equal(HitType.Hit, fire.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Fire));
                    // A second hit while it dies passes through.
                    Assert.Equal(HitType.PassThrough, fire.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Fire));
                }

                // A bear that is not stomping turns the hit into a stun, and still freezes.
                WorldObject bear = new StompBear(pos, room);
                Assert.Equal(HitType.Stun, bear.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Ice));
                Assert.True(bear.Frozen);

                // A SkullMan is out of reach underground, and a mole trio only through its moles.
                Assert.Equal(HitType.PassThrough, new SkullMan(pos, room, false).Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Normal));
                WorldObject trio = new MoleTrio(pos, room);
                Assert.Equal(HitType.PassThrough, trio.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Normal));
            });
        }

        [Fact]
        public void ComboRewardsSeedsAGemAboveOneAndHealthOnEveryThird()
        {
            // (combo, scavenger perk) -> (seeds, gems, health); the mushroom adds 3 seeds of its own.
            var cases = new[] { (1, false, 3, 0, 0), (2, false, 4, 1, 0), (3, false, 5, 1, 1), (2, true, 5, 1, 0) };
            foreach (var (combo, scavenger, seeds, gems, health) in cases)
            {
                var (mushroom, before) = game.Do(() =>
                {
                    Map.Room room = Map.CurrentRoom;
                    GameState.Quinn.Perks[0] = scavenger ? new Perk(Perk.Names.Scavenger) : null;
                    var m = new Mushroom(GameState.Quinn.Pos + new Vector2(0, -40), room);
                    room.WorldObjects.Add(m);
                    m.SetLastCombo(combo);
                    m.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Normal);
                    return (m, room.PickUps.ToList());
                });
                Assert.True(MapPlay.Until(game, () => mushroom.ToRemove, 40));
                var after = game.Do(() => Map.CurrentRoom.PickUps.Except(before).ToList());
                Func<Type, int> added = t => after.Count(a => a.GetType() == t);
                Assert.Equal((seeds, gems, health), (added(typeof(GoldSeed)), added(typeof(Gem)), added(typeof(Health))));
            }
            game.Do(() => GameState.Quinn.Perks[0] = null);
        }

        [Fact]
        public void PlantWallSinksWhileQuinnIsNearAndHoldsHerOnHerSideOfTheStalk()
        {
            // A wall on flat ground, open and dry 40 high from 128 left of it to 56 right within
            // its room, where Quinn can stand out of its reach or within 64 of it.
            var (room, tile) = game.Do(() => Map.Rooms.Where(MapPlay.IsQuiet).SelectMany(r => r.PositionTiles[TilePositionType.Platform].Select(t => (r, t)))
                .First(x => x.t.PassageHeight >= 3 && Enumerable.Range(-16, 24).Select(i => x.t.Pos + new Vector2(i * 8, 0)).All(p => Map.GetRoomAtPos(p) == x.r
                    && x.r.IsPosSolid(p + new Vector2(0, 4)) && !x.r.IsPosSolid(p + new Vector2(0, -4), false, true) && !x.r.IsPosSolid(p + new Vector2(0, -40), false, true))));
            MapPlay.Calm(game, room);
            MapPlay.Put(game, tile.Pos + new Vector2(-120, -1), room);
            var wall = game.Do(() => { var w = new PlantWall(tile, room); room.WorldObjects.Add(w); return w; });
            var lerpDown = typeof(PlantWall).GetField("lerpDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Func<float> down = () => (float)lerpDown.GetValue(wall);

            // It stands while she is away, sinks in about 20 updates once she is near and grows
            // back in about 50 after she leaves.
            MapPlay.Run(game, 30);
            Assert.Equal(0f, game.Do(down));
            MapPlay.Put(game, tile.Pos + new Vector2(-40, -1));
            Assert.True(MapPlay.Until(game, () => down() == 1, 25));
            MapPlay.Put(game, tile.Pos + new Vector2(-120, -1));
            MapPlay.Run(game, 25);
            Assert.True(game.Do(down) > 0);
            Assert.True(MapPlay.Until(game, () => down() == 0, 40));

            // Walking into the stalk from either side hurts her once and puts her back clear of
            // it on the side she came from, so standing there hurts no more.
            foreach (bool fromRight in new[] { false, true })
            {
                MapPlay.Put(game, tile.Pos + new Vector2(fromRight ? 48 : -32, -1));
                game.Do(() => GameState.Quinn.Health = 3);
                MapPlay.Run(game, 90, fromRight ? Keys.Left : Keys.Right);
                MapPlay.Run(game, 150);
                float x = game.Do(() => GameState.Quinn.Pos.X) - tile.Pos.X;
                Assert.True(fromRight ? x >= 21 : x <= -5, $"{x} from the wall");
                Assert.Equal(2, game.Do(() => GameState.Quinn.Health));
            }
        }

        [Fact]
        public void LockInAndBossRoomsShutTheirExitsUntilNoEnemyIsLeft()
        {
            foreach (bool boss in new[] { false, true })
            {
                // Bears only take damage mid-stomp, and moles only once up near Quinn, so a lock-in
                // room without either is taken first.
                Map.Room room = game.Do(() => Map.Rooms.OrderBy(r => r.WorldObjects.Count(w => w is StompBear || w is MoleTrio)).First(r => boss ? r.RoomEvent == Map.Room.Events.Boss
                    : MapPlay.LockIn(r) && r.CountEnemies > 0 && !(bool)typeof(Map.Room).GetField("lockInBegun", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(r)));
                Vector2 spot = room.CenterPos;
                if (boss)
                {
                    // A SkullMan only comes up more than 64 from Quinn.
                    WorldObject skull = game.Do(() => room.WorldObjects.OfType<SkullMan>().Single());
                    spot = skull.Pos + new Vector2(skull.Pos.X < spot.X ? 128 : -128, -16);
                }
                MapPlay.Put(game, game.Do(() => MapPlay.GroundNear(room, spot)), room);
                Assert.True(MapPlay.Until(game, () => room.Exits.All(e => e.Closed), 120));
                MapPlay.Run(game, 60);
                Assert.True(game.Do(() => room.Exits.All(e => e.Closed)));

                // Buried SkullMen and moles can't be hit, so the hits go on until each has come up.
                for (int i = 0; i < 30 && game.Do(() => room.CountEnemies > 0); i++)
                {
                    game.Do(() =>
                    {
                        foreach (WorldObject enemy in room.WorldObjects.Where(w => w.Enemy).ToList())
                        {
                            enemy.Hit(GameState.Chickie, Vector2.UnitX, 8, AttackType.Normal);
                            enemy.Hit(GameState.Chickie, -Vector2.UnitX, 8, AttackType.Normal);
                            foreach (WorldObject child in enemy.Children.ToList())
                                child.Hit(GameState.Chickie, Vector2.UnitX, 8, AttackType.Normal);
                        }
                    });
                    MapPlay.Run(game, 30);
                    Assert.True(game.Do(() => room.CountEnemies == 0 || room.Exits.All(e => e.Closed)));
                }
                Assert.Equal("", game.Do(() => string.Join(",", room.WorldObjects.Where(w => w.Enemy).Select(w => w.GetType().Name))));
                Assert.True(MapPlay.Until(game, () => room.Exits.All(e => !e.Closed), 120));
            }
        }

        [Fact]
        public void FishAndPigsAreDrawnPigsRunFromQuinnAndDieOnAHitAndRabbitsKeepTheirGround()
        {
            var (room, tile) = game.Do(Platforms).First();
            MapPlay.Calm(game, room);
            MapPlay.Put(game, tile.Pos + new Vector2(-24, -1));
            var (pig, fish, x) = game.Do(() =>
            {
                var p = new Pig(tile.Pos + new Vector2(8, -1), room);
                var f = new Fish(tile.Pos + new Vector2(8, -24), room, Fish.NewShoal(), true, Fish.Type.Yellow, true);
                room.WorldObjects.Add(p);
                room.AddScenery(f);
                return (p, f, p.Pos.X);
            });
            // A pig within 64 of Quinn runs away from her.
            MapPlay.Run(game, 60);
            Assert.True(game.Do(() => pig.Velocity.X > 0 && pig.Pos.X > x && Queued(pig) && Queued(fish)));
            Assert.Equal(HitType.Hit, game.Do(() => pig.Hit(GameState.Chickie, Vector2.UnitX, 1, AttackType.Normal)));
            Assert.True(MapPlay.Until(game, () => pig.ToRemove, 40));

            // Rabbits are reset to the ground each chose when Quinn comes into the room again.
            var (rabbits, spots) = game.Do(() =>
            {
                var r = Enumerable.Range(0, 3).Select(_ => new Rabbit(tile.Pos, room)).ToList();
                room.Scenery.AddRange(r);
                return (r, r.Select(b => b.Pos).ToList());
            });
            game.Do(() => room.EnterRoom());
            Assert.Equal(spots, game.Do(() => rabbits.Select(b => b.Pos).ToList()));
            game.Do(() => room.Scenery.RemoveAll(s => s == fish || rabbits.Contains(s)));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Eagle_Island.Tests
{
    [Collection("Game")]
    public class ChestPerkTests : IDisposable
    {
        private readonly GameFixture game;

        public ChestPerkTests(GameFixture game) { this.game = game; MapPlay.Play(game); }

        public void Dispose() { MapPlay.Leave(game); }

        private Chest ClosedChest(Func<Chest, bool> which)
        {
            return game.Do(() => Map.Rooms.SelectMany(r => r.WorldObjects).OfType<Chest>().First(c => !c.IsOpen && which(c)));
        }

        /// <summary>
        /// Stands Quinn on the ground in front of the chest, in its room cleared of enemies. A chest
        /// sits 2 into the ground and Quinn rests 1 above it, so she is put there: on the way down
        /// she could catch a ledge. The pickups that earlier tests left in the chest's room, and in
        /// the room she came from, which goes on updating, are cleared too: Quinn collects any
        /// that come within her reach, which would change her seed count under the checks.
        /// </summary>
        private void GoTo(Chest chest)
        {
            MapPlay.Calm(game, chest.Room);
            MapPlay.Put(game, chest.Pos + new Vector2(0, -3), chest.Room);
            game.Do(() => { chest.Room.PickUps.Clear(); Map.LastRoom?.PickUps.Clear(); });
            Assert.True(MapPlay.Until(game, () => chest.InRange(), 100), game.Do(() => $"quinn {GameState.Quinn.Pos} {GameState.Quinn.OnGround} {GameState.Quinn.Velocity} {GameState.Quinn.Grabbed} {Interface.Mode} chest {chest.Pos}"));
            MapPlay.Run(game, 10);
        }

        /// <summary>
        /// Hands Quinn seeds until she has at least this many.
        /// </summary>
        private void Earn(int coins)
        {
            // One a frame: a frame has only so many sound instances to play them with.
            while (game.Do(() => GameState.Quinn.Coins) < coins)
            {
                game.Do(() => GameState.Quinn.GetCoin(new GoldSeed(GameState.Quinn.Pos, Map.CurrentRoom, Vector2.Zero, false)));
                MapPlay.Run(game, 1);
            }
        }

        private static List<PickUp> NewPickUps(Map.Room room, List<PickUp> before)
        {
            return room.PickUps.Except(before).ToList();
        }

        [Fact]
        public void UpOpensAFreeChestForItsSeedsAndAPerkChestOnlyWhenItsPriceIsPaid()
        {
            Chest free = ClosedChest(c => c.GetContents == Chest.Contents.Coins || c.GetContents == Chest.Contents.SuperCoins);
            GoTo(free);
            int coins = game.Do(() => GameState.Quinn.Coins);
            var before = game.Do(() => free.Room.PickUps.ToList());
            MapPlay.Run(game, 1, Keys.Up);
            Assert.True(MapPlay.Until(game, () => free.IsOpen, 6));
            Assert.True(MapPlay.Until(game, () => NewPickUps(free.Room, before).Count > 0, 200));
            var items = game.Do(() => NewPickUps(free.Room, before));
            bool super = free.GetContents == Chest.Contents.SuperCoins;
            Assert.Equal((super ? 35 : 25, super ? 2 : 0, super ? 1 : 0), (items.OfType<GoldSeed>().Count(), items.OfType<Gem>().Count(), items.OfType<Health>().Count()));
            Assert.Equal(coins, game.Do(() => GameState.Quinn.Coins));

            Chest gold = ClosedChest(c => c.GetContents == Chest.Contents.Perk);
            GoTo(gold);
            int price = game.Do(() => gold.GetCost());
            if (game.Do(() => GameState.Quinn.Coins) < price)
            {
                MapPlay.Run(game, 1, Keys.Up);
                MapPlay.Run(game, 10);
                Assert.False(game.Do(() => gold.IsOpen));
            }
            Earn(price);
            coins = game.Do(() => GameState.Quinn.Coins);
            MapPlay.Run(game, 1, Keys.Up);
            Assert.True(MapPlay.Until(game, () => gold.IsOpen, 6));
            Assert.Equal(coins - price, game.Do(() => GameState.Quinn.Coins));
        }

        [Fact]
        public void APerkChestExplainsItsPerkThenTheSlotChoicePlacesItOrBinsIt()
        {
            foreach (bool bin in new[] { false, true })
            {
                Chest chest = ClosedChest(c => c.GetContents == Chest.Contents.Perk);
                GoTo(chest);
                Earn(game.Do(() => chest.GetCost()));
                MapPlay.Run(game, 1, Keys.Up);
                Assert.True(MapPlay.Until(game, () => chest.IsOpen, 6));
                Assert.True(MapPlay.Until(game, () => Dialogue.Open, 300), game.Do(() => $"open {chest.IsOpen} coins {GameState.Quinn.Coins}/{chest.GetCost()} mode {Interface.Mode} anim {GameState.Quinn.Sprite.CurrentAnimation.Name} ring {Interface.FeatherRing.Open} grabbed {GameState.Quinn.Grabbed} range {chest.InRange()}"));
                Assert.Equal(Interface.Modes.Dialogue, game.Do(() => Interface.Mode));
                MapPlay.Run(game, 1, Keys.C);
                MapPlay.Run(game, 10);
                MapPlay.Run(game, 1, Keys.C);
                Assert.True(MapPlay.Until(game, () => Interface.Mode == Interface.Modes.PlacePerk, 30));

                // The cursor starts on the first free slot. Right moves one slot on; two Lefts
                // from the first slot reach the bin.
                var before = game.Do(() => GameState.Quinn.Perks.ToArray());
                int first = Array.IndexOf(before, null);
                foreach (Keys step in bin ? new[] { Keys.Left, Keys.Left } : new[] { Keys.Right })
                {
                    MapPlay.Run(game, 1, step);
                    MapPlay.Run(game, 2);
                }
                MapPlay.Run(game, 1, Keys.X);
                Assert.True(MapPlay.Until(game, () => Interface.InGameMode, 120));
                var after = game.Do(() => GameState.Quinn.Perks.ToArray());
                if (bin)
                    Assert.Equal(before, after);
                else
                    Assert.Equal(chest.Perk.Name, after[first + 1].Name);
            }
        }

        [Fact]
        public void ChestPriceGrowsWithPerkChestsOpenedAndContentsFollowTheirKind()
        {
            game.Do(() =>
            {
                Map.Room room = Map.CurrentRoom;
                var gold = new Chest(room.CenterPos, Chest.Contents.Perk, room);
                Assert.Equal(0, new Chest(room.CenterPos, Chest.Contents.Coins, room).GetCost());
                // 10, and 5 to 8 more (set per chest) for every perk chest opened so far.
                int opened = GameState.Quinn.PerkChestsOpened;
                Assert.InRange(gold.GetCost(), 10 + 5 * opened, 10 + 8 * opened);

                // TreasureHunter makes coin chests half as rich again: 25 seeds become 37.
                GameState.Quinn.Perks[0] = new Perk(Perk.Names.TreasureHunter);
                foreach (var (contents, seeds, gems, health) in new[] { (Chest.Contents.Coins, 37, 0, 0), (Chest.Contents.SuperCoins, 52, 2, 1) })
                {
                    var before = room.PickUps.ToList();
                    new Chest(room.CenterPos, contents, room).GetItem();
                    var items = room.PickUps.Except(before).ToList();
                    Assert.Equal((seeds, gems, health), (items.OfType<GoldSeed>().Count(), items.OfType<Gem>().Count(), items.OfType<Health>().Count()));
                }
                GameState.Quinn.Perks[0] = null;

                byte keys = GameState.Quinn.Keys;
                new Chest(room.CenterPos, Chest.Contents.Key, room).GetItem();
                Assert.Equal(keys + 1, GameState.Quinn.Keys);

            });
        }

        [Fact]
        public void PerkBonusesAddUpAndChangeThrowsCombosDropsAndGemSlots()
        {
            game.Do(() =>
            {
                Perk[] none = new Perk[4];
                Perk[] two = { new Perk(Perk.Names.TailWind), new Perk(Perk.Names.TailWind), new Perk(Perk.Names.StreamLined), new Perk(Perk.Names.Scavenger) };
                Assert.Equal(1f, Perk.GetBonus(none, Perk.Bonuses.Range));
                Assert.Equal(0f, Perk.GetBonus(none, Perk.Bonuses.CoinEnemy));
                Assert.Equal(1.5f, Perk.GetBonus(two, Perk.Bonuses.Range));
                Assert.Equal(1.33f, Perk.GetBonus(two, Perk.Bonuses.Speed), 3);
                Assert.Equal(1f, Perk.GetBonus(two, Perk.Bonuses.CoinEnemy));
                Assert.Equal(1.025f, Perk.GetBonus(new[] { new Perk(Perk.Names.SlowCombo) }, Perk.Bonuses.ComboTimer), 3);
                Assert.Equal(1f, Perk.GetBonus(new[] { new Perk(Perk.Names.Compass), new Perk(Perk.Names.Map) }, Perk.Bonuses.CoinChest));

                // Each Gem Slots perk carries two more gems; losing them trims what is carried.
                GameState.Quinn.Gems = 6;
                GameState.Quinn.GainPerk(new Perk(Perk.Names.GemSlots), 0);
                GameState.Quinn.GainPerk(new Perk(Perk.Names.GemSlots), 1);
                Assert.Equal(10, GameState.Quinn.TotalMaxGems);
                GameState.Quinn.Gems = 10;
                GameState.Quinn.RemoveFirstPerk(Perk.Names.GemSlots);
                GameState.Quinn.GainPerk(new Perk(Perk.Names.Map), 1);
                Assert.Equal(6, GameState.Quinn.TotalMaxGems);
                Assert.Equal(6, GameState.Quinn.Gems);

                // StreamLined speeds up a throw, TailWind makes it go further.
                GameState.Quinn.Perks[0] = new Perk(Perk.Names.StreamLined);
                GameState.Quinn.Perks[1] = null;
                GameState.Chickie.SetThrowDirection(new Vector2(9.6f, 0));
                Assert.Equal(4.8f * 1.33f, GameState.Chickie.Velocity.X, 3);
                GameState.Quinn.Perks[0] = null;
            });
        }

        [Fact]
        public void PhoenixTearAndSatchelWorkThroughKoji()
        {
            Map.Room room = MapPlay.StandQuiet(game);
            var before = game.Do(() => room.PickUps.ToList());
            game.Do(() =>
            {
                GameState.Quinn.GainPerk(new Perk(Perk.Names.PhoenixTear), 0);
                GameState.Quinn.Health = 1;
            });
            // At one health the tear is used up and Koji drops a healing tear.
            Assert.True(MapPlay.Until(game, () => !GameState.Quinn.HasPerk(Perk.Names.PhoenixTear), 20));
            Assert.Single(game.Do(() => NewPickUps(room, before)).OfType<HealthTear>());

            // With the Satchel Koji fetches seeds out of Quinn's reach.
            game.Do(() =>
            {
                GameState.Quinn.GainPerk(new Perk(Perk.Names.Satchel), 0);
                room.AddPickUp(1, PickUp.Types.Seed, GameState.Quinn.Pos + new Vector2(0, -90));
            });
            int coins = game.Do(() => GameState.Quinn.Coins);
            Assert.True(MapPlay.Until(game, () => GameState.Quinn.Coins > coins, 600), game.Do(() => $"koji {GameState.Chickie.Pos} quinn {GameState.Quinn.Pos} pickups {string.Join(";", room.PickUps.Select(p => p.GetType().Name + p.Pos))}"));
            game.Do(() => GameState.Quinn.Perks[0] = null);
        }

        [Fact]
        public void PickUpsWithinReachAreCollected()
        {
            Map.Room room = MapPlay.StandQuiet(game);
            var (coins, gems) = game.Do(() => (GameState.Quinn.Coins, GameState.Quinn.Gems));
            game.Do(() =>
            {
                GameState.Quinn.Health = 1;
                // Dropped straight onto Quinn; seeds ignore a given velocity, so theirs is set after.
                foreach (PickUp.Types type in new[] { PickUp.Types.Seed, PickUp.Types.Seed, PickUp.Types.Gem, PickUp.Types.Health, PickUp.Types.HealthTear })
                {
                    room.AddPickUp(1, type, GameState.Quinn.CenterPos, new Vector2(0, 0.01f));
                    room.PickUps.Last().SetVelocity(new Vector2(0, 0.01f));
                }
            });
            MapPlay.Run(game, 80);
            Assert.Equal((coins + 2, gems + 1, 3), game.Do(() => (GameState.Quinn.Coins, GameState.Quinn.Gems, GameState.Quinn.Health)));

            // Further than 32 from Quinn's centre a pickup stays where it is.
            PickUp far = game.Do(() =>
            {
                room.AddPickUp(1, PickUp.Types.HealthTear, GameState.Quinn.CenterPos + new Vector2(40, 0), false);
                return room.PickUps.Last();
            });
            MapPlay.Run(game, 60);
            Assert.Contains(far, game.Do(() => room.PickUps.ToList()));
            // Left there, a tear bursts and goes 600 frames after it fell.
            Assert.True(MapPlay.Until(game, () => !room.PickUps.Contains(far), 560));
        }
    }
}

using System;
using System.IO;
using Example;
using HarmonyLib;
using UnityEngine;
using VikingRevival;
using VikingRevival.Core;
using VikingRevivalExtras;
using Xunit;

// The plug-ins, Harmony and the game keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class ExtrasTests : IDisposable
    {
        /// <summary>
        /// Receives every Console write during a test, including MessageHud text and log lines,
        /// which the stubs print to the console.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty buffer from
        /// Start onward.
        /// </summary>
        public ExtrasTests() { Console.SetOut(output); }

        /// <summary>
        /// Unloading here undoes the Harmony patches and plug-in state even when an assertion
        /// failed, so the next test starts from nothing.
        /// </summary>
        public void Dispose()
        {
            Host.Unload();
            Console.SetOut(console);
        }

        private static RevivalEngine Engine { get { return Plugin.Instance.Engine; } }

        // A hosted world, the plug-ins loaded with this cfg text, one frame run and the caster (player 1) in.
        private static ZDO Start(string cfg, bool withAoePrefab = true)
        {
            // The file must exist before Load, because the plug-in's config is read when the
            // plug-in is constructed; an empty cfg has no entries, so every setting keeps its
            // default.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/" + ExtrasPlugin.Guid + ".cfg", cfg);
            Host.StartWorld(withAoePrefab);
            Host.Load();
            Host.Frame();
            // The caster joins with this process's own uid as peer and player id 1, at the origin.
            return Host.Join(ZNet.GetUID(), 1L, new Vector3(0f, 0f, 0f));
        }

        private static ZDO Victim(long id, float distance, double secondsLeft)
        {
            // Victim 2, for example, joins as peer 1002 and player 2 at (distance, 0, 0).
            var zdo = Host.Join(1000L + id, id, new Vector3(distance, 0f, 0f));
            Host.Down(id, secondsLeft);
            return zdo;
        }

        private static void AssertLife(Life life, params long[] ids)
        {
            foreach (long id in ids) Assert.Equal(life, Engine.Get(id).Life);
        }

        private static void AssertHeights(float downed, float respawn, float rescuer)
        {
            var ui = Plugin.Instance.nativeUi;
            foreach (var (panel, y) in new[] { (ui.downed, downed), (ui.death, respawn), (ui.rescue, rescuer) })
            {
                var rt = (RectTransform)panel.transform;
                // Precision 4 compares to four decimal places, which is enough for fractions such
                // as 92/1080; equal min and max anchors mean the panel is pinned at a point, not
                // stretched.
                Assert.Equal(y, rt.anchorMin.y, 4);
                Assert.Equal(rt.anchorMin, rt.anchorMax);
            }
        }

        [Fact]
        public void LoadPatchesTheCastAndUnloadUndoesIt()
        {
            Start("");
            Assert.True(Harmony.HasAnyPatches(ExtrasPlugin.Guid));
            Assert.Contains("Viking Revival Extras 1.2.0 loaded", output.ToString());
            Victim(2L, 3f, 60d);
            Host.Unload();
            Assert.False(Harmony.HasAnyPatches(ExtrasPlugin.Guid));
            // With the patch gone the cast does nothing, so victim 2 stays downed.
            Host.Cast();
            AssertLife(Life.Downed, 2L);
        }

        [Fact]
        public void PanelsMoveToTheConfiguredHeights()
        {
            Start("[Presentation]\nDownedPanelHeight = 0.4\n");
            // Only the downed height is configured; 0.15 and 0.3 are what the respawn and rescuer
            // panels get when they are left unset.
            AssertHeights(0.4f, 0.15f, 0.3f);
        }

        // Near an edge a panel stops where all of it (160, 200 and 120 units high) and 12 more stay on screen.
        [Fact]
        public void PanelsStayOnScreen()
        {
            Start("[Presentation]\nDownedPanelHeight = 0\nRespawnPanelHeight = 1\nRescuerPanelHeight = 7\n");
            // Downed 0 is raised to (160/2 + 12)/1080 = 92/1080, respawn 1 is lowered to 1 -
            // (200/2 + 12)/1080, and rescuer 7 is lowered to 1 - (120/2 + 12)/1080.
            AssertHeights(92f / 1080f, 1f - 112f / 1080f, 1f - 72f / 1080f);
        }

        [Fact]
        public void StaffCastRevivesTheDownedInRangeAndTellsTheCaster()
        {
            Start("[Staff of Healing]\nRevivedHealth = 80\n");
            string broadcast = null;
            // Captures the states text sent through the stub RPC, which runs at once on this peer,
            // so it can be compared with the saved file.
            ZRoutedRpc.instance.Register<string>(Plugin.StatesRpc, (sender, states) => broadcast = states);
            Victim(2L, 3f, 60d);
            Victim(3L, 6f, 60d);
            // Victims at 3 m and 6 m are inside the AOE prefab's default 10 m range; the one at 40
            // m is not.
            Victim(4L, 40f, 60d);
            // Taken before the cast so the protection and recovery windows can be measured from
            // it; each range allows up to a second for the cast itself.
            double now = Plugin.Utc;

            Host.Cast();
            AssertLife(Life.Normal, 2L, 3L);
            AssertLife(Life.Downed, 4L);
            var revived = Engine.Get(3L);
            Assert.Equal(80f, revived.Health);
            Assert.InRange(revived.ProtectedUntil - now, 10d, 11d);
            Assert.InRange(revived.RecoveryUntil - now, 60d, 61d);
            Assert.Contains("Your Staff of Healing revived 2 fallen companions!", output.ToString());
            // Player 3 has just been asserted Normal, so Life 0 in the saved JSON is Normal.
            Assert.Contains("\"Id\":3,\"Life\":0", File.ReadAllText(Plugin.StatesFile));
            Assert.Equal(File.ReadAllText(Plugin.StatesFile), broadcast);

            // On the staff's heal cooldown the next cast revives nobody.
            Host.Down(2L, 60d);
            Host.OnCooldown();
            Host.Cast();
            AssertLife(Life.Downed, 2L);
        }

        /// <summary>
        /// Each row changes one gate: ignoring the heal cooldown lets a cast on cooldown revive, a
        /// weapon other than the staff revives nobody, and InstantRevive off stops the revive.
        /// </summary>
        [Theory]
        [InlineData("[Staff of Healing]\nRespectHealCooldown = false", true, Host.Staff, Life.Normal)]
        [InlineData("", false, "$item_club", Life.Downed)]
        [InlineData("[Staff of Healing]\nInstantRevive = false", false, Host.Staff, Life.Downed)]
        public void CastGates(string cfg, bool onCooldown, string weapon, Life victim)
        {
            Start(cfg);
            Victim(2L, 3f, 60d);
            if (onCooldown) Host.OnCooldown();
            Host.Cast(weapon);
            AssertLife(victim, 2L);
        }

        // The server acts only for a registered member, with the matching playerID, who is neither dead nor downed.
        [Theory]
        [InlineData("not a member")]
        [InlineData("another playerID")]
        [InlineData("dead")]
        [InlineData("downed")]
        public void CasterIsChecked(string fault)
        {
            var caster = Start("");
            Victim(2L, 3f, 60d);
            long uid = ZNet.GetUID();
            // Each case breaks one condition: the uid is taken out of members, the uid is mapped
            // to player 9 instead of 1, the caster's ZDO is marked dead, or player 1 is downed in
            // the engine.
            if (fault == "not a member") Plugin.Instance.members.Remove(uid);
            if (fault == "another playerID") Plugin.Instance.members[uid] = 9L;
            if (fault == "dead") caster.Set("dead", true);
            if (fault == "downed") Engine.Get(1L).Life = Life.Downed;
            Host.Cast();
            AssertLife(Life.Downed, 2L);
        }

        [Fact]
        public void VictimNeedsADeadZdoAndTimeLeft()
        {
            Start("");
            // Victim 2's ZDO is marked not dead and victim 3 has -1 s left, so only victim 4 meets
            // both conditions.
            Victim(2L, 3f, 60d).Set("dead", false);
            Victim(3L, 3f, -1d);
            Victim(4L, 3f, 60d);
            Host.Cast();
            AssertLife(Life.Downed, 2L, 3L);
            AssertLife(Life.Normal, 4L);
        }

        // RangeOverride, else the AOE prefab's 10 m, else FallbackRange; a victim counts up to a metre beyond.
        [Theory]
        [InlineData("[Staff of Healing]\nRangeOverride = 20", true, 21f)]
        [InlineData("", true, 11f)]
        [InlineData("[Staff of Healing]\nFallbackRange = 5", false, 6f)]
        public void ReviveRadius(string cfg, bool withAoePrefab, float edge)
        {
            Start(cfg, withAoePrefab);
            // The first victim stands exactly at the range plus 1 m and is revived, while the
            // second, half a metre further, is not; with RangeOverride 20, for example, the edge
            // is 21.
            Victim(2L, edge, 60d);
            Victim(3L, edge + 0.5f, 60d);
            Host.Cast();
            AssertLife(Life.Normal, 2L);
            AssertLife(Life.Downed, 3L);
        }
    }
}

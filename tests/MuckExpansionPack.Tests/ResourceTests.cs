/*
 * Runs the mod's embedded-resource readers through the game paths that use them, then gives each
 * reader a corrupted copy of its resource and checks the error message. Private readers are
 * reached by reflection. ReadBroken invokes them with a MemoryStream plus extra arguments and
 * unwraps the reflection exception, and Member reads a field or property from a returned object.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Steamworks.Data;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>The mod's own readers of its embedded resources (WAV, three GLB readers, gate animation JSON), run from the start on the placeholders.</summary>
    [Collection(GameCollection.Name)]
    public sealed class ResourceTests
    {
        /// <summary>
        /// Resources and private types are all looked up in the plugin's assembly.
        /// </summary>
        private static readonly Assembly Mod = typeof(MuckPackRuntime).Assembly;

        private static byte[] Resource(string name)
        {
            // The manifest stream is copied whole into a byte array, so tests can clone and alter
            // it.
            using (Stream stream = Mod.GetManifestResourceStream(name))
            using (var copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
        }

        /// <summary>Calls a private reader with bytes and returns the exception it throws.</summary>
        private static Exception ReadBroken(string type, string method, byte[] bytes, params object[] more)
        {
            MethodInfo reader = AccessTools.Method(Mod.GetType(type, true), method);
            // Invoke wraps whatever the reader throws in TargetInvocationException, so the inner
            // exception carries the reader's own message.
            var error = Assert.Throws<TargetInvocationException>(() => reader.Invoke(null, new object[] { new MemoryStream(bytes) }.Concat(more).ToArray()));
            return error.InnerException;
        }

        /// <summary>
        /// Falls back to a property when the field lookup gives null.
        /// </summary>
        private static object Member(object owner, string name) => Traverse.Create(owner).Field(name).GetValue() ?? Traverse.Create(owner).Property(name).GetValue();

        /// <summary>
        /// Replaces only the first byte of a clone with 'X', which breaks the magic at the start of
        /// the GLB header and leaves the input array intact.
        /// </summary>
        private static byte[] WithBadMagic(byte[] glb) { byte[] copy = (byte[])glb.Clone(); copy[0] = (byte)'X'; return copy; }

        [Fact]
        public void WavReaderLoadsEveryOtherMuckClipWhenTheLobbyOpens()
        {
            Scene.Clear();
            // The clip cache is released first, so the count of 15 reflects only what opening the
            // lobby loads.
            AccessTools.Method(Mod.GetType("TheOtherMuck.OtherMuckAudio", true), "ReleaseCachedClips").Invoke(null, null);
            var lobby = new GameObject("Lobby").AddComponent<LobbyVisuals>();
            lobby.OpenLobby(Lobby.Create(100UL, 8));

            var cached = (IDictionary)AccessTools.Field(Mod.GetType("TheOtherMuck.OtherMuckAudio", true), "CachedClips").GetValue(null);
            Assert.Equal(15, cached.Count);
            var clip = (AudioClip)cached["bob_fight.wav"];
            // bob_fight.wav must decode to 800 samples, one channel, at 8000 Hz.
            Assert.Equal((800, 1, 8000), (clip.samples, clip.channels, clip.frequency));

            byte[] wav = Resource("TheOtherMuck.Assets.bob_fight.wav");
            // Byte 3 is the last letter of the RIFF tag, so the header check fails. The first 36
            // bytes stop short of the data chunk, which gives the incomplete-data error.
            byte[] noRiff = (byte[])wav.Clone(); noRiff[3] = (byte)'X';
            Assert.Equal("Missing RIFF header.", ReadBroken("TheOtherMuck.OtherMuckAudio+WavUtility", "ToAudioClip", noRiff, "x").Message);
            Assert.Equal("Incomplete WAV data.", ReadBroken("TheOtherMuck.OtherMuckAudio+WavUtility", "ToAudioClip", wav.Take(36).ToArray(), "x").Message);
        }

        [Fact]
        public void DrainToiletGlbReaderBuildsTheMuckshroomToiletAndObelisk()
        {
            ItemManager manager = ItemContent.Init();
            InventoryItem muckshroom = manager.GetItemByName("Muckshroom");
            // The Muckshroom's model comes from the drain toilet GLB, with a three-vertex mesh and
            // a sprite texture 1 pixel wide.
            Assert.Equal(("Drain Toilet Mesh 0", 3), (muckshroom.mesh.name, muckshroom.mesh.vertices.Length));
            Assert.Equal(1, muckshroom.sprite.texture.width);

            var parent = new GameObject("Drain Pillar").transform;
            object[] args = { parent, null };
            // The second argument is an out parameter. Reflection writes it back into args, which
            // is where the result is read from.
            Assert.True((bool)AccessTools.Method(Mod.GetType("TheOtherMuck.OtherMuckDrainToiletGlbLoader", true), "TryInstantiate").Invoke(null, args));
            var root = (GameObject)Member(args[1], "Root");
            var lid = (Transform)Member(args[1], "Lid");
            Assert.Equal(("toilet_root", "lid", parent), (root.name, lid.name, root.transform.parent));

            var totem = new GameObject("Totem").transform;
            // The obelisk reader must attach a Cube whose first material is the glow material.
            Assert.True(TheOtherMuck.OtherMuckObeliskGlbLoader.TryAttachToScaledParent(totem));
            Renderer cube = totem.Find("Cube").GetComponent<Renderer>();
            Assert.Contains("ObeliskGlowMaterial", cube.sharedMaterials[0].name);

            Assert.Equal("Invalid GLB magic.", ReadBroken("TheOtherMuck.OtherMuckDrainToiletGlbLoader", "ReadGlb", WithBadMagic(Resource("TheOtherMuck.Assets.DrainToilet.glb"))).Message);
        }

        [Fact]
        public void ShieldGlbReaderGivesEachShieldItsModel()
        {
            ItemManager manager = ItemContent.Init();
            // Each shield gets a mesh and material named after itself, each mesh with three
            // vertices.
            foreach (string shield in new[] { "Mithril Shield", "Adamantite Shield", "Obamium Shield", "Rune Shield", "Dragon Shield" })
            {
                InventoryItem item = manager.GetItemByName(shield);
                Assert.Equal((shield + " Mesh", 3, shield + " Material"), (item.mesh.name, item.mesh.vertices.Length, item.material.name));
            }

            Assert.Equal("Invalid GLB magic.", ReadBroken("MuckExpansionPack.MuckPackShieldGlbLoader", "ReadGlb", WithBadMagic(Resource("MuckExpansionPack.Assets.Shields.RuneShield.glb")), "Rune Shield").Message);
        }

        [Fact]
        public void GemToolGlbReaderGivesEachGemToolItsModel()
        {
            ItemManager manager = ItemContent.Init();
            foreach (IxdeTia.GemToolDefinition definition in new[] { IxdeTia.GemToolDefinitions.RedSword, IxdeTia.GemToolDefinitions.GreenPickaxe, IxdeTia.GemToolDefinitions.PinkAxe })
            {
                InventoryItem item = manager.GetItemByName(definition.ItemName);
                Assert.Equal((definition.MeshName, 3, definition.MaterialName), (item.mesh.name, item.mesh.vertices.Length, item.material.name));
                Assert.Equal(1, item.sprite.texture.width);
            }

            // The gem tool reader reports its own message, Invalid GLB header, for the same broken
            // magic.
            Assert.Equal("Invalid GLB header.", ReadBroken("IxdeTia.GemToolGlbLoader", "Read", WithBadMagic(Resource("IxdeTia.Assets.axe.glb")), IxdeTia.GemToolDefinitions.PinkAxe).Message);
        }

        [Fact]
        public void GateAnimationReaderTurnsTheLeavesOpen()
        {
            Scene.Clear();
            Type gate = Mod.GetType("TheOtherMuck.OtherMuckTowerGateRuntime", true);
            // The session is reset before the owner applies the Open state, which must return
            // true.
            AccessTools.Method(gate, "ResetSession").Invoke(null, null);
            var owner = (TheOtherMuck.OtherMuckTowerGateOwner)AccessTools.Property(gate, "Owner").GetValue(null);
            Assert.True(owner.Apply(1, 1, TheOtherMuck.OtherMuckTowerGateState.Open, 0, 0));

            Type builder = Mod.GetType("TheOtherMuck.OtherMuckSummonTowerBuilder", true);
            object tower = AccessTools.Method(builder, "Build").Invoke(null, new object[] { new GameObject("Tower Anchor").transform });
            var orb = (GameObject)AccessTools.Method(builder, "CreateOrbInteraction").Invoke(null, new[] { tower, (object)Vector3.zero });
            Transform Get(string name) => (Transform)Member(tower, name);
            Transform left = Get("LeftHinge"), right = Get("RightHinge");
            // The runtime is added by Type and bound to the built root, hinges and orb. Once
            // bound, the leaves should sit at -90 and 90 degrees yaw.
            Component runtime = Get("Root").gameObject.AddComponent(gate);
            AccessTools.Method(gate, "Bind").Invoke(runtime, new object[] { Get("Root"), left, right, orb.transform });

            Assert.Equal(-90f, NormalizedYaw(left.localRotation), 1);
            Assert.Equal(90f, NormalizedYaw(right.localRotation), 1);

            string json = Encoding.UTF8.GetString(Resource("TheOtherMuck.Assets.SummonTowerGateAnimation.json"));
            // Changing the identity quaternion's w from 1 to 2 gives it length 2, which the reader
            // rejects. Changing fps from 24 to 30 fails the header check.
            var unnormalized = new MemoryStream(Encoding.UTF8.GetBytes(json.Replace("\"rotation\":[0,0,0,1]", "\"rotation\":[0,0,0,2]")));
            Assert.Equal("Unnormalized gate quaternion.", Assert.Throws<InvalidDataException>(() => TheOtherMuck.OtherMuckTowerGateAnimationData.Read(unnormalized)).Message);
            var shortened = new MemoryStream(Encoding.UTF8.GetBytes(json.Replace("\"fps\": 24", "\"fps\": 30")));
            Assert.Equal("Invalid tower gate animation header.", Assert.Throws<InvalidDataException>(() => TheOtherMuck.OtherMuckTowerGateAnimationData.Read(shortened)).Message);
        }

        private static float NormalizedYaw(Quaternion rotation)
        {
            // eulerAngles.y lies in 0 to 360, so values above 180 are shifted down; for example,
            // 270 becomes -90.
            float yaw = rotation.eulerAngles.y;
            return yaw > 180f ? yaw - 360f : yaw;
        }
    }
}

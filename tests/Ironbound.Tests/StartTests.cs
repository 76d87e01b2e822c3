// Tests of the start and quit jobs: the plug-in loads through the host as the loader does, and leaves no trace.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Ironbound.Tests
{
    /// <summary>
    /// Every test opens its session with a using declaration, so the session is disposed when the
    /// method returns, even after a failed assertion.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartLoadsWritesSettingsAndPatches()
        {
            using var session = Hosted.Start();
            // The log line is matched whole, so a start with no config text is also checked for
            // its version, the F10 key, the Vanilla HUD style and the 100 m chest range.
            Assert.Contains("[Info: Ironbound] Ironbound 0.5.7 loaded. F10: settings; HUD: Vanilla; nearby chests range 100m.", session.Log);
            Assert.Empty(session.Errors());
            // A config file on disk shows that the settings were written at start; the Jotunn test
            // below checks that a stopped start writes none.
            Assert.True(File.Exists(session.ConfigPath()));
            // OwnPatches lists the methods this plug-in has patched, and Hud.LateUpdate among them
            // shows that patching ran.
            Assert.Contains("Hud.LateUpdate", Hosted.OwnPatches());
        }

        /// <summary>
        /// The null case adds no Jotunn plug-in at all, and "2.30.1" adds a fake one just below the
        /// 2.30.2 minimum named in the expected error.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("2.30.1")]
        public void MissingOrOlderJotunnStopsTheStart(string jotunn)
        {
            using var session = Hosted.Start(setup: o =>
            {
                // With o.Jotunn false, the only Jotunn the loader can see is the fake assembly
                // added next, or none at all when jotunn is null.
                o.Jotunn = false;
                if (jotunn != null) o.Plugins.Add(FakeJotunn(jotunn));
            });
            // Both cases must give the same loader message, so an older version is refused exactly
            // as an absent one is.
            Assert.Contains("[Error: BepInEx] Could not load [Ironbound 0.5.7] because it has missing dependencies: com.jotunn.jotunn (v2.30.2 or newer)", session.Log);
            Assert.DoesNotContain(session.Log, l => l.Contains("Ironbound 0.5.7 loaded"));
            // No patches and no config file show that the plug-in's start code never ran, which is
            // more than an absent log line shows.
            Assert.Empty(Hosted.OwnPatches());
            Assert.False(File.Exists(session.ConfigPath()));
        }

        [Fact]
        public void HeadlessStartsWithoutInterface()
        {
            using var session = Hosted.Start(setup: o => o.Headless = true);
            Assert.Contains(session.Log, l => l.StartsWith("[Info: Ironbound] Ironbound 0.5.7 loaded."));
            Assert.Empty(session.Errors());
            // Passing true to FindObjectsOfType includes inactive objects, so even a hidden Canvas
            // would fail this check.
            Assert.Empty(Object.FindObjectsOfType<Canvas>(true));
        }

        /// <summary>After quit the screen is what it is in a world the plug-in never ran in.</summary>
        [Fact]
        public void QuitRemovesPatchesAndInterface()
        {
            string vanilla;
            // The baseline is a session started without Jotunn, where the plug-in never starts.
            // Its UI dump is the vanilla screen that the dump after quit must equal.
            using (var plain = Hosted.Start(setup: o => o.Jotunn = false)) vanilla = plain.Run("ui");
            // With the Ironbound HUD style the vanilla HealthPanel is replaced, and five frames
            // give the HUD time to be built before the UI is dumped.
            using var session = Hosted.Start("[HUD]\nStyle = Ironbound\n");
            session.Frames(5);
            Assert.DoesNotContain("HealthPanel", session.Run("ui"));
            Assert.Contains("Ironbound", session.Run("ui"));
            session.Run("quit");
            // One frame after quit is enough: by then the patches must be gone and the UI dump
            // must match the baseline character for character.
            session.Frames(1);
            Assert.Empty(Hosted.OwnPatches());
            Assert.Equal(vanilla, session.Run("ui"));
            Assert.Empty(session.Errors());
        }

        /// <summary>A plug-in claiming Jotunn's GUID at an older version, in an assembly of its own.</summary>
        private static Assembly FakeJotunn(string version)
        {
            // A Run-only dynamic assembly exists in memory only, and the loader receives it
            // directly through o.Plugins.
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OldJotunn"), AssemblyBuilderAccess.Run);
            TypeBuilder type = assembly.DefineDynamicModule("OldJotunn").DefineType("OldJotunn.Main", TypeAttributes.Public, typeof(BaseUnityPlugin));
            // BepInPlugin takes the GUID, name and version in that order. The GUID is Jotunn's, so
            // the loader treats this type as Jotunn at the version passed in.
            type.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) }),
                new object[] { "com.jotunn.jotunn", "Jotunn", version }));
            // The public parameterless constructor makes the type creatable, and CreateType
            // finishes the type before the assembly is returned.
            type.DefineDefaultConstructor(MethodAttributes.Public);
            type.CreateType();
            return assembly;
        }
    }
}

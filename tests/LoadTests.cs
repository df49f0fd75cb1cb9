/*
 * Reads the shared boot log for the plugin's version line, a nonzero method count from each part,
 * the menu entry and Harmony patches owned by the plugin's id, then checks that a throwing
 * OnUpdate handler does not stop the one after it. A second test uses Mono.Cecil to build a small
 * assembly whose static constructor calls Chainloader.Initialize and then throws. The test runs
 * that assembly through the preloader's Patcher and loads it in a collectible context, then
 * expects the boot log to name the entry point and the exception.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using HarmonyLib;
using InsideCoop.Boot;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace InsideCoop.Tests
{
    [Collection("game")]
    public class LoadTests
    {
        public LoadTests() => GameFixture.Reset();

        [Fact]
        public void PluginLoadsPatchesStartsItsPartsAndSurvivesAFailingHandler()
        {
            string log = GameFixture.Log;
            Assert.Contains("INSIDE Coop 0.2.3 loaded", log);
            // [1-9]\d* rejects a count of zero, so each part must have patched at least one
            // method.
            Assert.Matches(@"\[Enemies\] [1-9]\d* enemy methods see both boys", log);
            Assert.Matches(@"\[Followers\] [1-9]\d* methods follow the host", log);
            Assert.Matches(@"\[EnemySync\] [1-9]\d* enemy AI methods follow the host", log);
            Assert.Contains("[CoopMenu] co-op entry added", log);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

            int ran = 0;
            // The failing handler is added first, so counting reaches three only if each handler's
            // failure is caught on its own.
            Action failing = () => throw new InvalidOperationException("handler broke"), counting = () => ran++;
            Plugin.OnUpdate += failing;
            Plugin.OnUpdate += counting;
            // The finally block removes both handlers even if a frame throws, because OnUpdate is
            // static and later tests share it.
            try { GameFixture.Frames(3); }
            finally { Plugin.OnUpdate -= failing; Plugin.OnUpdate -= counting; }
            Assert.Equal(3, ran);
        }

        [Fact]
        public void PreloaderPatchLogsTheEntryPointAndCatchesItsException()
        {
            string bootLog = Path.Combine(BepInEx.Paths.BepInExRootPath, "InsideCoop.Boot.log");
            Assert.Contains("entry point: UnityEngine.Application", File.ReadAllText(bootLog));
            Assert.Contains("patched UnityEngine.dll ready", File.ReadAllText(bootLog));

            // An entry type whose static constructor calls Chainloader.Initialize and then throws.
            var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("EntryTest", new Version(1, 0)), "EntryTest.dll", ModuleKind.Dll);
            var module = asm.MainModule;
            var type = new TypeDefinition("", "Entry", TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object);
            var cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
            var il = cctor.Body.GetILProcessor();
            il.Append(il.Create(OpCodes.Call, module.ImportReference(typeof(BepInEx.Bootstrap.Chainloader).GetMethod("Initialize"))));
            il.Append(il.Create(OpCodes.Ldstr, "entry broke"));
            il.Append(il.Create(OpCodes.Newobj, module.ImportReference(typeof(Exception).GetConstructor(new[] { typeof(string) }))));
            il.Append(il.Create(OpCodes.Throw));
            il.Append(il.Create(OpCodes.Ret));
            type.Methods.Add(cctor);
            module.Types.Add(type);

            // Patches the definition in memory; the result is written to a stream and loaded from
            // there, so no file is written.
            Patcher.Patch(asm);
            var bytes = new MemoryStream();
            asm.Write(bytes);
            bytes.Position = 0;
            var context = new AssemblyLoadContext("entry", true);
            try
            {
                var loaded = context.LoadFromStream(bytes);
                // This must not throw, because nothing here catches it: the patched constructor
                // has to catch 'entry broke' and log it.
                RuntimeHelpers.RunClassConstructor(loaded.GetType("Entry").TypeHandle);
            }
            finally { context.Unload(); }
            string text = File.ReadAllText(bootLog);
            Assert.Contains("entry point runs: Entry", text);
            Assert.Contains("System.Exception: entry broke", text);
        }
    }
}

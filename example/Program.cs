/*
 * The host's part and no more. It does what the mod loader's preloader does (Patcher.Initialize;
 * the engine's UnityEngine.dll read with Cecil and given the Chainloader.Initialize call in its
 * entry type's static constructor; Patcher.Patch; Patcher.Finish), starts the game's stand-in,
 * starts the plugin as the loader does (a GameObject with Plugin added, so Awake runs), then runs
 * frames until the process is stopped.
 */
using System;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using InsideCoop.Boot;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;

namespace InsideCoop.Example
{
    public static class Program
    {
        public static void Main()
        {
            Boot();
            bool quit = false;
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit = true; };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => quit = true;
            while (!quit)
            {
                Engine.RunFrame();
                Thread.Sleep(16);
            }
            Engine.Quit();
        }

        /// <summary>The preloader, the game's first scene and the loader's start of the plugin.</summary>
        public static Plugin Boot()
        {
            Preload();
            GameStart.Load();
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public static void Preload()
        {
            System.IO.Directory.CreateDirectory(BepInEx.Paths.BepInExRootPath);
            Patcher.Initialize();
            using (var asm = AssemblyDefinition.ReadAssembly(typeof(GameObject).Assembly.Location))
            {
                AddEntryPoint(asm);
                foreach (var target in Patcher.TargetDLLs)
                    if (asm.MainModule.Name == target) Patcher.Patch(asm);
            }
            Patcher.Finish();
        }

        /// <summary>As the loader's preloader does: the engine's entry type calls Chainloader.Initialize first.</summary>
        public static void AddEntryPoint(AssemblyDefinition asm)
        {
            var module = asm.MainModule;
            var type = module.GetType("UnityEngine.Application");
            var cctor = type.Methods.FirstOrDefault(m => m.Name == ".cctor");
            if (cctor == null)
            {
                cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig
                    | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
                cctor.Body.GetILProcessor().Append(Instruction.Create(OpCodes.Ret));
                type.Methods.Add(cctor);
            }
            var il = cctor.Body.GetILProcessor();
            il.InsertBefore(cctor.Body.Instructions[0], il.Create(OpCodes.Call, module.ImportReference(typeof(Chainloader).GetMethod(nameof(Chainloader.Initialize)))));
        }
    }
}

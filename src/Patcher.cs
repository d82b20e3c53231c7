using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using Mono.Cecil;

namespace ValheimThreeCompatibility {
  /// <summary>
  /// The loader calls this with the game assembly before any plugin loads, so the target is
  /// repaired on disk before the loader reads it.
  /// </summary>
  public static class Patcher {
    public static IEnumerable<string> TargetDLLs { get; } = new[] { "assembly_valheim.dll" };

    public static void Patch(AssemblyDefinition game) {
      foreach (var file in Directory.GetFiles(Paths.PluginPath, BuildTarget.TargetFile, SearchOption.AllDirectories)) {
        var bytes = File.ReadAllBytes(file);
        var hash = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
        if (RepairCatalog.TryGetNativeBuild(Path.GetFileName(file), hash, out var description)) {
          Say(description + " needs no repair: " + file);
        } else if (RepairCatalog.TryGet(Path.GetFileName(file), hash, out var repair)) {
          // The write comes after the repair, so a repair that throws leaves the file as it was.
          var target = AssemblyDefinition.ReadAssembly(new MemoryStream(bytes));
          repair(target, game);
          target.Write(file);
          Say("repaired " + file);
        } else {
          Say("no repair is known for " + file + " with SHA-256 " + hash);
        }
      }
    }

    private static void Say(string message) => Console.WriteLine(BuildTarget.Name + " " + BuildTarget.Version + ": " + message);
  }
}

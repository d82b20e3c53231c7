/*
 * Runs the repair path on assemblies built in memory with Mono.Cecil. Mod calls the game's Damage
 * as the old game declared it, and Game builds the game without Damage, with that old Damage, or
 * with an optional float added. The last test points the shared plugin path at a new temporary
 * folder and captures the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ValheimThreeCompatibility;
using Xunit;

public class RepairTests {
  const string Faulty = "601739B998F956BC49A871A4B0C7761E1F6389E5F8604D3234868F9E92D2761E";

  [Fact]
  public void NativeBuildIsToldApartWhateverTheCase() {
    // The name and hash are in lower case here, while Patcher passes upper-case hex, so the lookup
    // is expected to ignore case in both.
    Assert.True(RepairCatalog.TryGetNativeBuild("creaturelevelcontrol.DLL", "24384969fa3be40dfe71e20b69bfffe162fd4f5864d449f84d830da106eb74e6", out var description));
    Assert.Equal("CreatureLevelAndLootControl 5.0.6", description);
    Assert.False(RepairCatalog.TryGetNativeBuild("CreatureLevelControl.dll", Faulty, out _));
  }

  [Fact]
  public void FaultyBuildLoadsTheNewDefaultAndCallsTheGamesMethod() {
    var mod = Mod();
    // The collection is taken before the repair, which edits it in place: ldc.i4.1, call, ret
    // becomes ldc.i4.1, ldc.r4 1.5, call, ret, because the old call turns into the first load.
    var body = mod.MainModule.Types[0].Methods[0].Body.Instructions;
    Assert.True(RepairCatalog.TryGet("creaturelevelcontrol.dll", Faulty.ToLowerInvariant(), out var repair));
    repair(mod, Game(2));
    Assert.Equal(1.5f, body[1].Operand);
    Assert.Equal("System.Void Character::Damage(System.Int32,System.Single)", ((MethodReference)body[2].Operand).FullName);
  }

  [Fact]
  public void RepairThrowsWhereTheGameHasNoSuchMethod() {
    RepairCatalog.TryGet("CreatureLevelControl.dll", Faulty, out var repair);
    // Game(0) still has Character, so the type is found but no Damage matches, leaving no single
    // candidate.
    Assert.Throws<InvalidOperationException>(() => repair(Mod(), Game(0)));
  }

  [Fact]
  public void PatcherTellsTheHashOfAnUnknownBuildAndLeavesItAlone() {
    Paths.PluginPath = Directory.CreateTempSubdirectory().FullName;
    var file = Directory.CreateDirectory(Paths.PluginPath + "/mod").FullName + "/CreatureLevelControl.dll";
    File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
    var output = new StringWriter();
    // Patch reports only through Console.WriteLine, prefixed with the build's name and version.
    Console.SetOut(output);
    Patcher.Patch(Game(2));
    Assert.Equal("CLLCCompatibility 1.0.3: no repair is known for " + file + " with SHA-256 039058C6F2C0CB492C533B0A4D14EF77CC0F78ABCCCED5287D84A1A2011CFB81" + Environment.NewLine, output.ToString());
    // An unknown build is neither read as an assembly nor written, so bytes that are no assembly
    // survive.
    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
  }

  /// <summary>The game without Damage, as the mod knew it, or with an optional float added.</summary>
  static AssemblyDefinition Game(int damageParameters) {
    var module = ModuleDefinition.CreateModule("assembly_valheim", ModuleKind.Dll);
    var type = new TypeDefinition("", "Character", TypeAttributes.Public, module.TypeSystem.Object);
    module.Types.Add(type);
    if (damageParameters > 0)
      type.Methods.Add(Method(module, "Damage", new[] { module.TypeSystem.Int32, module.TypeSystem.Single }.Take(damageParameters).ToArray()));
    if (damageParameters > 1)
      type.Methods[0].Parameters[1].Constant = 1.5f;
    return module.Assembly;
  }

  /// <summary>The mod as built against the old game: it calls Damage(1).</summary>
  static AssemblyDefinition Mod() {
    var module = ModuleDefinition.CreateModule("Mod", ModuleKind.Dll);
    module.Types[0].Methods.Add(Method(module, "Run"));
    var il = module.Types[0].Methods[0].Body.GetILProcessor();
    il.Emit(OpCodes.Ldc_I4_1);
    // Types[1] is Character, after the module's own <Module> type, and the import scopes the call
    // to assembly_valheim.
    il.Emit(OpCodes.Call, module.ImportReference(Game(1).MainModule.Types[1].Methods[0]));
    il.Emit(OpCodes.Ret);
    return module.Assembly;
  }

  static MethodDefinition Method(ModuleDefinition module, string name, params TypeReference[] parameters) {
    var method = new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
    foreach (var parameter in parameters)
      method.Parameters.Add(new ParameterDefinition(parameter));
    return method;
  }
}

using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ValheimThreeCompatibility;
using Xunit;

public class RepairTests {
  const string Faulty = "601739B998F956BC49A871A4B0C7761E1F6389E5F8604D3234868F9E92D2761E";

  [Fact]
  public void NativeBuildIsToldApartWhateverTheCase() {
    Assert.True(RepairCatalog.TryGetNativeBuild("creaturelevelcontrol.DLL", "24384969fa3be40dfe71e20b69bfffe162fd4f5864d449f84d830da106eb74e6", out var description));
    Assert.Equal("CreatureLevelAndLootControl 5.0.6", description);
    Assert.False(RepairCatalog.TryGetNativeBuild("CreatureLevelControl.dll", Faulty, out _));
  }

  [Fact]
  public void FaultyBuildLoadsTheNewDefaultAndCallsTheGamesMethod() {
    var mod = Mod();
    var body = mod.MainModule.GetType("Mod").Methods[0].Body.Instructions;
    var heal = body[1].Operand;
    Assert.True(RepairCatalog.TryGet("creaturelevelcontrol.dll", Faulty.ToLowerInvariant(), out var repair));
    repair(mod, Game(true));
    Assert.Same(heal, body[1].Operand);
    Assert.Equal(1.5f, body[3].Operand);
    Assert.Equal("System.Void Character::Damage(System.Int32,System.Single)", ((MethodReference)body[4].Operand).FullName);
  }

  [Fact]
  public void RepairThrowsWhereTheGameHasNoSuchMethod() {
    RepairCatalog.TryGet("CreatureLevelControl.dll", Faulty, out var repair);
    Assert.Throws<InvalidOperationException>(() => repair(Mod(), Game(false)));
  }

  /// <summary>The game, where Damage has gained an optional float, or is gone.</summary>
  static AssemblyDefinition Game(bool hasDamage) {
    var module = ModuleDefinition.CreateModule("assembly_valheim", ModuleKind.Dll);
    var type = new TypeDefinition("", "Character", TypeAttributes.Public, module.TypeSystem.Object);
    module.Types.Add(type);
    type.Methods.Add(Method(module, "Heal", module.TypeSystem.Int32));
    if (hasDamage) {
      type.Methods.Add(Method(module, "Damage", module.TypeSystem.Int32, module.TypeSystem.Single));
      type.Methods[1].Parameters[1].Constant = 1.5f;
    }
    return module.Assembly;
  }

  /// <summary>The mod as built against the old game: Run calls Heal(1) and Damage(1).</summary>
  static AssemblyDefinition Mod() {
    var module = ModuleDefinition.CreateModule("Mod", ModuleKind.Dll);
    var game = new AssemblyNameReference("assembly_valheim", new Version());
    module.AssemblyReferences.Add(game);
    var type = new TypeDefinition("", "Mod", TypeAttributes.Public, module.TypeSystem.Object);
    module.Types.Add(type);
    type.Methods.Add(Method(module, "Run"));
    var il = type.Methods[0].Body.GetILProcessor();
    foreach (var name in new[] { "Heal", "Damage" }) {
      var old = new MethodReference(name, module.TypeSystem.Void, new TypeReference("", "Character", module, game));
      old.Parameters.Add(new ParameterDefinition(module.TypeSystem.Int32));
      il.Emit(OpCodes.Ldc_I4_1);
      il.Emit(OpCodes.Call, old);
    }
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

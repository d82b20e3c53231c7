/*
 * Maps a plugin file name plus a hash string to either a known native build description or a
 * repair action that rewrites a Mono.Cecil assembly. Both lookups compare name and hash
 * case-insensitively and report success by whether the out value ends up non-null. The repair
 * implemented here patches TerrainTools IL in place, and only after matching the exact instruction
 * pattern; any other shape throws instead of being edited.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValheimThreeCompatibility {
  public static class RepairCatalog {
    public static bool TryGetNativeBuild(string fileName, string hash, out string description) {
      description = null;
      // Any name other than CreatureLevelControl.dll returns false, with description still null,
      // before a hash is compared.
      if (!String.Equals(fileName, "CreatureLevelControl.dll", StringComparison.OrdinalIgnoreCase))
        return false;
      if (String.Equals(fileName, "QuickTeleport.dll", StringComparison.OrdinalIgnoreCase) && String.Equals(hash, "C975F95FA5DD8634C9D8301070DC098339688A8943ACCD96EB916D65DC1ABEB9", StringComparison.OrdinalIgnoreCase))
        description = "QuickTeleport 2.0.4";
      if (String.Equals(fileName, "CreatureLevelControl.dll", StringComparison.OrdinalIgnoreCase) && String.Equals(hash, "24384969FA3BE40DFE71E20B69BFFFE162FD4F5864D449F84D830DA106EB74E6", StringComparison.OrdinalIgnoreCase))
        description = "CreatureLevelAndLootControl 5.0.6";
      return description != null;
    }
    /// <summary>
    /// The action receives the target assembly and a second assembly; the Repairs lambdas pass both
    /// on, while the description repair ignores the second.
    /// </summary>
    public static bool TryGet(string fileName, string hash, out Action<AssemblyDefinition, AssemblyDefinition> repair) {
      repair = null;
      // Same name guard as the native lookup: other names return false with repair null.
      if (!fileName.Equals("CreatureLevelControl.dll", StringComparison.OrdinalIgnoreCase))
        return false;
      if (fileName.Equals("CreatureLevelControl.dll", StringComparison.OrdinalIgnoreCase) && hash.Equals("601739B998F956BC49A871A4B0C7761E1F6389E5F8604D3234868F9E92D2761E", StringComparison.OrdinalIgnoreCase))
        repair = (a, g) => new Repairs(a, g).Creature();
      if (fileName.Equals("TerrainTools.dll", StringComparison.OrdinalIgnoreCase) && hash.Equals("BE8F51E45BAFA1C6B9BC2587360A22B4D33D69516EDF191A46383DE18E608D15", StringComparison.OrdinalIgnoreCase))
        repair = (a, g) => new Repairs(a, g).Terrain();
      if (fileName.Equals("TerrainTools.dll", StringComparison.OrdinalIgnoreCase) && hash.Equals("E4E790CEE60AEF94B1EA36725BC93F4A1CA98AD52A0BA6038310FE748C86749B", StringComparison.OrdinalIgnoreCase))
        repair = (a, g) => RepairTerrainDescriptions(a);
      if (fileName.Equals("QuickTeleport.dll", StringComparison.OrdinalIgnoreCase) && hash.Equals("25283FA2010A0EE8AD9A1B921FF7F447AE5C63406F46FFAB9F5949E782A318D2", StringComparison.OrdinalIgnoreCase))
        repair = (a, g) => new Repairs(a, g).Teleport();
      return repair != null;
    }
    /// <summary>
    /// Mutates the loaded definition in memory and returns nothing; every mismatch throws
    /// InvalidOperationException before any change.
    /// </summary>
    private static void RepairTerrainDescriptions(AssemblyDefinition target) {
      var type = target.MainModule.GetType("TerrainTools.Core.InitManager");
      var method = type == null ? null : type.Methods.SingleOrDefault(m => m.Name == "SetDescription" && m.IsStatic && m.Parameters.Count == 2 && m.Parameters.All(p => p.ParameterType.FullName == "System.String"));
      if (method == null || !method.HasBody)
        throw new InvalidOperationException("Missing reviewed TerrainTools description method.");
      // Exactly one UnityEngine.Object truthiness conversion must exist, so the branch right after
      // it is unambiguous.
      var tests = method.Body.Instructions.Where(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference && ((MethodReference)i.Operand).FullName == "System.Boolean UnityEngine.Object::op_Implicit(UnityEngine.Object)").ToArray();
      if (tests.Length != 1)
        throw new InvalidOperationException("Unexpected TerrainTools description validity test.");
      var branch = tests[0].Next;
      var warning = branch?.Operand as Instruction;
      // Requires a brtrue.s whose target loads the warning string, with a fall-through of ldloc.0,
      // ldarg.1, stfld Piece::m_description, which stores the second argument into the local's
      // description.
      if (branch == null || branch.OpCode != OpCodes.Brtrue_S || warning == null || warning.OpCode != OpCodes.Ldstr || !Object.Equals(warning.Operand, "Could not set description for: ") || branch.Next.OpCode != OpCodes.Ldloc_0 || branch.Next.Next.OpCode != OpCodes.Ldarg_1 || branch.Next.Next.Next.OpCode != OpCodes.Stfld || !(branch.Next.Next.Next.Operand is FieldReference) || ((FieldReference)branch.Next.Next.Next.Operand).FullName != "System.String Piece::m_description")
        throw new InvalidOperationException("Unexpected TerrainTools description branch layout.");
      // After inversion a true conversion falls through to the stfld and a false one jumps to the
      // warning; no instructions are added or removed, so offsets and the short branch stay valid.
      branch.OpCode = OpCodes.Brfalse_S;
    }
  }
}

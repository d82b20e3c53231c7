using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace ValheimThreeCompatibility {
  /// <summary>
  /// The game has since given methods optional parameters that the mod's build does not pass.
  /// </summary>
  public class Repairs {
    private readonly AssemblyDefinition target, game;

    public Repairs(AssemblyDefinition target, AssemblyDefinition game) {
      this.target = target;
      this.game = game;
    }

    public void Creature() => Retarget();
    public void Terrain() => Retarget();
    public void Teleport() => Retarget();

    /// <summary>
    /// Edits only the method bodies in memory, and writing the assembly out is left to the caller.
    /// </summary>
    private void Retarget() {
      foreach (var method in target.MainModule.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody)) {
        var changed = false;
        foreach (var call in method.Body.Instructions.ToArray()) {
          var old = call.Operand as MethodReference;
          if (old == null || !String.Equals(old.DeclaringType.Scope.Name, game.Name.Name, StringComparison.Ordinal))
            continue;
          var type = game.MainModule.GetType(old.DeclaringType.FullName);
          var matches = type == null ? new MethodDefinition[0] : type.Methods.Where(m => m.Name == old.Name && m.HasThis == old.HasThis && m.ReturnType.FullName == old.ReturnType.FullName && m.Parameters.Count >= old.Parameters.Count && old.Parameters.All(p => m.Parameters[p.Index].ParameterType.FullName == p.ParameterType.FullName)).ToArray();
          if (matches.Any(m => m.Parameters.Count == old.Parameters.Count))
            continue;
          var current = matches.Where(m => m.Parameters.Skip(old.Parameters.Count).All(p => p.HasConstant)).ToArray();
          if (current.Length != 1)
            throw new InvalidOperationException("No single game method takes the call to " + old.FullName + ".");
          if (!changed)
            method.Body.SimplifyMacros();
          changed = true;
          var loads = current[0].Parameters.Skip(old.Parameters.Count).Select(p => Load(p.Constant)).ToList();
          loads.Add(Instruction.Create(call.OpCode, target.MainModule.ImportReference(current[0])));
          // The call becomes the first load, so that branches to the call still reach the loads.
          call.OpCode = loads[0].OpCode;
          call.Operand = loads[0].Operand;
          for (var n = loads.Count - 1; n > 0; n--)
            method.Body.GetILProcessor().InsertAfter(call, loads[n]);
        }
        if (changed)
          method.Body.OptimizeMacros();
      }
    }

    /// <summary>
    /// Loads a default as the compiler would have at a call that left it out.
    /// </summary>
    private static Instruction Load(object value) => value switch {
      null => Instruction.Create(OpCodes.Ldnull),
      string text => Instruction.Create(OpCodes.Ldstr, text),
      float number => Instruction.Create(OpCodes.Ldc_R4, number),
      _ => Instruction.Create(OpCodes.Ldc_I4, Convert.ToInt32(value)),
    };
  }
}

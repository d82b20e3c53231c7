// Does the mod loader's part and no more. Usage: example <plugin folder> <game assembly>
using BepInEx;
using Mono.Cecil;
using ValheimThreeCompatibility;

Paths.PluginPath = args[0];
using var game = AssemblyDefinition.ReadAssembly(args[1]);
Patcher.Patch(game);

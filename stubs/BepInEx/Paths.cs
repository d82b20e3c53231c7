// Stand-in for the mod loader's BepInEx.dll, which no registry serves: only the member the add-on reads.
namespace BepInEx {
  public static class Paths {
    public static string PluginPath { get; set; }
  }
}

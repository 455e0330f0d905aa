using System;

namespace VoidGuns.Content { internal static class GunsLoot {
 public static void AddMirror(GUIDUnion a, GUIDUnion b, string n) => throw new System.NotImplementedException();
 public static void SetWeight(GUIDUnion a, System.Func<float> w) => throw new System.NotImplementedException();
 public static void AddRule(GUIDUnion a, string d, System.Func<GUIDUnion,bool> r) => throw new System.NotImplementedException();
 public static bool IsModuleBox(GUIDUnion a, CG.Ship.Modules.ModuleDef.ModuleCategory c) => throw new System.NotImplementedException();
 public static void MirrorEndlessRewards() => throw new System.NotImplementedException();
 public static string Coverage() => throw new System.NotImplementedException();
} }

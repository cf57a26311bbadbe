/*
 * Stand-in for the Windows host that ProcessStudioClipboard expects, so it runs under Mono here:
 * `mono WindowsHost.exe <ProcessStudioClipboard.exe> <args>`. Install maps the program's
 * ole32/user32/gdi32 imports to libwinhost.so, answers COM activation as Windows would (the
 * PowerPoint.Application ProgID gives the PowerPoint stand-in, GetActiveObject its running
 * instance), and acts as the shell for Process.Start: an .exe runs under this same launcher and a
 * .pptx opens in a window of the PowerPoint stand-in. Main then runs the program in this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace WindowsHost {
  public static class Launcher {
    static bool installed;

    [DllImport("__Internal")] static extern void mono_config_parse_memory(string document);

    [STAThread]
    static int Main(string[] args) {
      if (args.Length == 0) { Console.Error.WriteLine("usage: mono WindowsHost.exe <program.exe> [arguments]"); return 2; }
      Install();
      return AppDomain.CurrentDomain.ExecuteAssembly(Path.GetFullPath(args[0]), args.Skip(1).ToArray());
    }

    public static void Install() {
      if (installed) return;
      installed = true;
      string native = Path.Combine(Path.GetDirectoryName(typeof(Launcher).Assembly.Location), "libwinhost.so");
      mono_config_parse_memory("<configuration><dllmap dll=\"ole32.dll\" target=\"" + native + "\"/><dllmap dll=\"user32.dll\" target=\"" + native + "\"/>" +
        "<dllmap dll=\"gdi32.dll\" target=\"libgdiplus.so.0\"><dllentry dll=\"" + native + "\" name=\"AddFontResourceEx\" target=\"AddFontResourceEx\"/></dllmap></configuration>");
      Harmony harmony = new Harmony("processstudio.windowshost");
      foreach (MethodInfo method in typeof(Type).GetMethods().Where(m => m.Name == "GetTypeFromProgID"))
        harmony.Patch(method, new HarmonyMethod(typeof(Launcher), "TypeFromProgID"));
      harmony.Patch(typeof(Marshal).GetMethod("GetActiveObject"), new HarmonyMethod(typeof(Launcher), "ActiveObject"));
      harmony.Patch(typeof(Marshal).GetMethod("ReleaseComObject"), new HarmonyMethod(typeof(Launcher), "ReleaseObject"));
      harmony.Patch(typeof(Process).GetMethod("Start", Type.EmptyTypes), new HarmonyMethod(typeof(Launcher), "Shell"));
    }

    static bool TypeFromProgID(string __0, ref Type __result) {
      __result = __0 == "PowerPoint.Application" ? typeof(PowerPoint.Application) : null;
      return false;
    }

    static bool ActiveObject(string __0, ref object __result) {
      __result = __0 == "PowerPoint.Application" ? PowerPoint.Application.Running : null;
      if (__result == null) throw new COMException("Operation unavailable", unchecked((int)0x800401E3));
      return false;
    }

    static bool ReleaseObject(object __0, ref int __result) {
      if (__0 == null || __0.GetType().Namespace != typeof(PowerPoint.Application).Namespace) return true;
      __result = 0;
      return false;
    }

    static bool Shell(Process __instance, ref bool __result) {
      ProcessStartInfo start = __instance.StartInfo;
      if (!start.UseShellExecute) return true;
      string extension = Path.GetExtension(start.FileName).ToLowerInvariant();
      if (extension == ".exe") {
        start.Arguments = "\"" + typeof(Launcher).Assembly.Location + "\" \"" + start.FileName + "\" " + start.Arguments;
        start.FileName = "mono";
        start.UseShellExecute = false;
        return true;
      }
      if (extension != ".pptx") return true;
      (PowerPoint.Application.Running ?? new PowerPoint.Application()).Presentations.Open(Path.GetFullPath(start.FileName));
      __result = false;
      return false;
    }
  }
}

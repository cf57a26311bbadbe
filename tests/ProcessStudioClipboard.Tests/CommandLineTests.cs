// The command-line jobs, each run as users do here: ProcessStudioClipboard.exe under the Windows
// host stand-in with HOME in a temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class CommandLineTests {
  static string Registry(string home, string key, string name) {
    // The Mono runtime keeps the registry as files under HOME: each key has a values.xml whose
    // child elements are named by a name attribute. The method returns null when no element has
    // that name.
    XElement value = XDocument.Load(Path.Combine(home, ".mono", "registry", "CurrentUser", key, "values.xml")).Root.Elements().FirstOrDefault(item => (string)item.Attribute("name") == name);
    return value == null ? null : value.Value;
  }

  [Fact]
  public void CheckSetupValidatesManifestAndBuildsStarter() {
    using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + Host.Program + "\" --check-setup") { UseShellExecute = false, RedirectStandardOutput = true })) {
      // The line is read before WaitForExit, which keeps the redirected output pipe drained.
      Dictionary<string, object> result = Host.Parse(process.StandardOutput.ReadLine());
      process.WaitForExit();
      Assert.Equal(0, process.ExitCode);
      Assert.Equal(true, result["ok"]);
      Assert.Equal("0.5.3", result["appVersion"]);
      Assert.Equal("0.5.3.0", result["manifestVersion"]);
      Assert.Equal("https://studio-web.example/addin/taskpane.html", result["sourceLocation"]);
      byte[] starter;
      using (Stream resource = typeof(ProcessStudioPowerPointAddin).Assembly.GetManifestResourceStream("ProcessStudio-Starter.pptx")) using (MemoryStream copy = new MemoryStream()) { resource.CopyTo(copy); starter = copy.ToArray(); }
      // The starter is built again here from the embedded deck and manifest, so its byte length
      // must equal starterBytes.
      starter = ProcessStudioPowerPointAddin.BuildStarterPresentation(starter, Host.Manifest());
      Assert.Equal(starter.Length, result["starterBytes"]);
      Dictionary<string, string> parts = Deck.Read(starter);
      Assert.Contains("webextensiontaskpanes", parts["_rels/.rels"]);
      // The web extension part must carry the add-in id together with the manifest version.
      Assert.Contains("69f4ad5e-5390-4f29-a944-a83eb2459362\" version=\"0.5.3.0\"", parts["ppt/webextensions/webextension.xml"]);
      Assert.Contains("rIdProcessStudio", parts["ppt/webextensions/taskpanes.xml"]);
    }
  }

  [Fact]
  public void InstallFontsCopiesAndRegistersPretendard() {
    string home = Host.NewHome();
    // The fonts go to the per-user fonts folder under HOME/.local/share and are registered under
    // the CurrentUser fonts key.
    Assert.Equal(0, Host.Run(home, "--install-fonts").Item1);
    foreach (string weight in new[] { "Regular", "SemiBold", "Bold" }) {
      string font = Host.LocalData(home, "Microsoft", "Windows", "Fonts", "Pretendard-" + weight + ".otf");
      // Each copied file must have exactly the length of its embedded resource.
      using (Stream resource = typeof(ProcessStudioPowerPointAddin).Assembly.GetManifestResourceStream("Pretendard-" + weight + ".otf")) Assert.Equal(resource.Length, new FileInfo(font).Length);
      // The registry value holds the full path of the copied font.
      Assert.Equal(font, Registry(home, "software/microsoft/windows nt/currentversion/fonts", "Pretendard " + weight + " (OpenType)"));
    }
  }

  /// <summary>
  /// Both a direct --setup and a protocol-link launch through --start must register the add-in and
  /// then run the bridge.
  /// </summary>
  [Theory]
  [InlineData("--setup")]
  [InlineData("--start", "processstudio://install-addin")]
  public void SetupRegistersAddinAndLinksThenRunsBridge(params string[] action) {
    string home = Host.NewHome();
    // Before installation, --status reports the add-in as not registered.
    Dictionary<string, object> before = (Dictionary<string, object>)Host.Parse(Host.Run(home, "--status").Item2)["addin"];
    Assert.Equal(false, before["registered"]);
    Assert.Equal("not-registered", before["error"]);
    string installed = Host.Install(home);
    // --no-open and --quiet are appended, and the first output line holds the registration result.
    using (System.Diagnostics.Process process = Host.Launch(home, installed, action.Concat(new[] { "--no-open", "--quiet" }).ToArray())) {
      try {
        Dictionary<string, object> addin = (Dictionary<string, object>)Host.Parse(process.StandardOutput.ReadLine())["addin"];
        Assert.Equal(true, addin["registered"]);
        Assert.Equal(false, addin["starterOpenDeferred"]);
        Assert.True(File.Exists((string)addin["manifestPath"]));
        Assert.Contains("webextension", Deck.Read(File.ReadAllBytes((string)addin["starterPath"]))["ppt/webextensions/_rels/taskpanes.xml.rels"]);
        // Both protocols must point at the installed path with --start and the quoted link
        // argument. The empty value name reads the key's default value.
        foreach (string protocol in new[] { "processstudio", "processbuilder" })
          Assert.Equal("\"" + installed + "\" --start \"%1\"", Registry(home, "software/classes/" + protocol + "/shell/open/command", ""));
        Assert.Equal(true, Host.WaitForHealth()["addinRegistered"]);
      } finally { Host.Stop(home); }
    }
    // After Stop, --status in the same HOME still reports the add-in as registered, so
    // registration is kept in files under HOME.
    Dictionary<string, object> after = (Dictionary<string, object>)Host.Parse(Host.Run(home, "--status").Item2)["addin"];
    Assert.Equal(true, after["registered"]);
    Assert.Equal("0.5.3.0", after["manifestVersion"]);
  }

  [Fact]
  public void FirstRunInstallsItselfAndRelaunchesSetup() {
    // The program is placed in a Downloads folder rather than at its install path.
    string home = Host.NewHome(), downloads = Path.Combine(home, "Downloads", "ProcessStudioClipboard.exe");
    Directory.CreateDirectory(Path.GetDirectoryName(downloads));
    File.Copy(Host.Program, downloads);
    using (System.Diagnostics.Process process = Host.Launch(home, downloads, "--quiet", "--no-open")) {
      try {
        // The launched process must exit with 0 within 60 seconds. The bridge must still answer
        // after that, and Stop then ends every process started under this HOME.
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(0, process.ExitCode);
        // The relaunched copy writes its registration to the same output.
        Assert.Equal(true, ((Dictionary<string, object>)Host.Parse(process.StandardOutput.ReadLine())["addin"])["registered"]);
        Assert.Equal(true, Host.WaitForHealth()["addinRegistered"]);
        // The installed copy must have the same length as the built program.
        Assert.Equal(new FileInfo(Host.Program).Length, new FileInfo(Host.LocalData(home, "ProcessStudio", "ProcessStudioClipboard.exe")).Length);
      } finally { Host.Stop(home); }
    }
  }

  [Fact]
  public void UnregisterUndoesRegister() {
    string home = Host.NewHome();
    using (System.Diagnostics.Process process = Host.Launch(home, Path.Combine(Host.Folder, "ProcessStudioClipboard.Tests.exe"), "register-unregister")) {
      string[] lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
      Assert.Equal(true, Host.Parse(lines[0])["registered"]);
      Dictionary<string, object> status = Host.Parse(lines[1]);
      Assert.Equal(false, status["registered"]);
      Assert.Equal("not-registered", status["error"]);
      // Unregister leaves the manifest file in place.
      Assert.True(File.Exists((string)status["manifestPath"]));
    }
  }

  /// <summary>Run under the Windows host stand-in by UnregisterUndoesRegister, with its own HOME.</summary>
  static int Main(string[] args) {
    // The bundled manifest is registered first, so that Unregister has something to undo.
    Console.WriteLine(Host.Json.Serialize(ProcessStudioPowerPointAddin.Register(Host.Manifest())));
    Console.WriteLine(Host.Json.Serialize(ProcessStudioPowerPointAddin.Unregister()));
    return 0;
  }
}

// Test helpers: start ProcessStudioClipboard.exe as users do here (through the Windows host
// stand-in, with HOME in a temp folder), talk HTTP to its bridge, and build decks from the starter.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host {
  /// <summary>
  /// CodeBase is a file URI, and LocalPath turns it into the folder holding the built program and
  /// WindowsHost.exe.
  /// </summary>
  public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath);
  /// <summary>
  /// The limit is raised to 64 * 1024 * 1024 = 67,108,864 characters so that whole decks and
  /// rendered slides fit in one JSON body as base64.
  /// </summary>
  public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
  public static readonly string Program = Path.Combine(Folder, "ProcessStudioClipboard.exe");
  /// <summary>
  /// This is the origin the bridge is expected to allow. Send uses it unless a caller passes
  /// another origin or null.
  /// </summary>
  public const string Origin = "http://localhost:4187";

  /// <summary>
  /// Each call gives a new empty folder named by a GUID, so tests never share HOME.
  /// </summary>
  public static string NewHome() { string home = Path.Combine(Path.GetTempPath(), "ps-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(home); return home; }
  /// <summary>
  /// For example, LocalData(h, "ProcessStudio", "x.exe") gives h/.local/share/ProcessStudio/x.exe.
  /// </summary>
  public static string LocalData(string home, params string[] parts) { return Path.Combine(new[] { home, ".local", "share" }.Concat(parts).ToArray()); }

  /// <summary>Puts the built program at its installed path under this HOME.</summary>
  public static string Install(string home) {
    string installed = LocalData(home, "ProcessStudio", "ProcessStudioClipboard.exe");
    Directory.CreateDirectory(Path.GetDirectoryName(installed));
    File.Copy(Program, installed);
    return installed;
  }

  public static Process Launch(string home, string program, params string[] args) {
    ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Folder, "WindowsHost.exe"), program }.Concat(args).Select(item => "\"" + item + "\""))) {
      UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
    };
    start.EnvironmentVariables["HOME"] = home;
    // XDG_DATA_HOME is removed so that per-user data falls back to HOME/.local/share, where
    // LocalData looks.
    start.EnvironmentVariables.Remove("XDG_DATA_HOME");
    return Process.Start(start);
  }

  /// <summary>Runs the program to its end and gives its exit code, standard output and error.</summary>
  public static Tuple<int, string, string> Run(string home, params string[] args) {
    using (Process process = Launch(home, Program, args)) {
      // Standard error is read asynchronously while standard output is read to its end, so neither
      // pipe can fill up and stall the program.
      var error = process.StandardError.ReadToEndAsync();
      string output = process.StandardOutput.ReadToEnd();
      // The test fails if the program has not ended within two minutes.
      Assert.True(process.WaitForExit(120000));
      return Tuple.Create(process.ExitCode, output, error.Result);
    }
  }

  /// <summary>The bundled add-in manifest.</summary>
  public static string Manifest() {
    // This is the same embedded manifest the program carries, so tests can compare against what it
    // registers.
    using (Stream resource = typeof(ProcessStudioPowerPointAddin).Assembly.GetManifestResourceStream("ProcessStudio-addin.xml")) return new StreamReader(resource).ReadToEnd();
  }

  public static Dictionary<string, object> Parse(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }

  /// <summary>One HTTP exchange with the bridge: status code and parsed JSON body.</summary>
  public static Tuple<int, Dictionary<string, object>, string> Send(string method, string path, string origin = Origin, string token = null, string body = null) {
    // Each exchange opens a new connection. Reading to the end relies on the bridge closing the
    // connection after its reply.
    using (TcpClient client = new TcpClient("127.0.0.1", 47739)) {
      byte[] content = Encoding.UTF8.GetBytes(body ?? "");
      StringBuilder head = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n");
      if (origin != null) head.Append("Origin: " + origin + "\r\n");
      // A token also adds the JSON content type. The token header name must match the bridge's
      // header name exactly.
      if (token != null) head.Append("X-Process-Builer-Token: " + token + "\r\nContent-Type: application/json\r\n");
      // Content-Length is sent only when there is a body. An empty string body still sends
      // Content-Length: 0.
      if (body != null) head.Append("Content-Length: " + content.Length + "\r\n");
      // The head is ASCII and ends with the blank line, and the UTF-8 body follows it.
      byte[] request = Encoding.ASCII.GetBytes(head + "\r\n").Concat(content).ToArray();
      NetworkStream stream = client.GetStream();
      stream.Write(request, 0, request.Length);
      string reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
      int split = reply.IndexOf("\r\n\r\n");
      // The status is the second space-separated word, so "HTTP/1.1 200 OK" gives 200. Text after
      // the first blank line is parsed as JSON, and the header block is returned raw for header
      // checks.
      return Tuple.Create(int.Parse(reply.Split(' ')[1]), Parse(reply.Substring(split + 4)), reply.Substring(0, split));
    }
  }

  public static Dictionary<string, object> WaitForHealth() {
    // There are 300 attempts 100 ms apart, so about 30 seconds of sleeping in all.
    for (int attempt = 0; attempt < 300; attempt++) {
      // A refused connection throws SocketException and a dropped one IOException. Any other
      // failure, such as a parse error, stops the wait at once.
      try { return Send("GET", "/health", null).Item2; } catch (IOException) { Thread.Sleep(100); } catch (SocketException) { Thread.Sleep(100); }
    }
    throw new TimeoutException("The bridge did not answer /health.");
  }

  /// <summary>
  /// This uses the default origin, because /session without one is refused.
  /// </summary>
  public static string Token() { return (string)Send("GET", "/session").Item2["token"]; }

  /// <summary>Ends every program process started for this HOME, the relaunched copy included.</summary>
  public static void Stop(string home) {
    // It scans the numbered process folders under /proc.
    foreach (string folder in Directory.GetDirectories("/proc").Where(item => char.IsDigit(Path.GetFileName(item)[0]))) {
      try {
        // Only processes whose environment holds this exact HOME entry are killed, so other runs
        // are left alone. Failures to read or kill, for example from a process that has already
        // exited, are ignored.
        if (File.ReadAllText(Path.Combine(folder, "environ")).Split('\0').Contains("HOME=" + home)) Process.GetProcessById(int.Parse(Path.GetFileName(folder))).Kill();
      } catch (Exception) { }
    }
    // It waits up to 100 tries, 100 ms apart, until the port refuses connections. Any other error
    // means the bridge is still going down, so it keeps waiting.
    for (int attempt = 0; attempt < 100; attempt++) {
      try { Send("GET", "/health", null); Thread.Sleep(100); } catch (SocketException) { return; } catch (Exception) { Thread.Sleep(100); }
    }
  }
}

/// <summary>Decks made from the bundled starter: one slide with the given shapes, and an image part.</summary>
static class Deck {
  /// <summary>
  /// These are the namespace URIs bound to the a, p and r prefixes of the built slide.
  /// </summary>
  const string A = "http://schemas.openxmlformats.org/drawingml/2006/main", P = "http://schemas.openxmlformats.org/presentationml/2006/main", R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  /// <summary>
  /// This becomes ppt/media/image1.png in every built deck.
  /// </summary>
  public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

  /// <summary>
  /// The shape is a text box with a fixed 2540000 by 635000 EMU frame at x, y. latin sets both the
  /// latin and east Asian typefaces, size is in hundredths of a point (2400 means 24 pt), and bold
  /// writes b as 1 or 0.
  /// </summary>
  public static string Text(int id, string name, long x, long y, string text, string latin = "Arial", int size = 2400, bool bold = true) {
    return "<p:sp><p:nvSpPr><p:cNvPr id=\"" + id + "\" name=\"" + name + "\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"" + x + "\" y=\"" + y + "\"/><a:ext cx=\"2540000\" cy=\"635000\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>" +
      "<p:txBody><a:bodyPr/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"" + size + "\" b=\"" + (bold ? 1 : 0) + "\"><a:latin typeface=\"" + latin + "\"/><a:ea typeface=\"" + latin + "\"/></a:rPr><a:t>" + text + "</a:t></a:r></a:p></p:txBody></p:sp>";
  }

  /// <summary>
  /// Its blip refers to rIdImage, the relationship that Build writes into every slide's
  /// relationship part.
  /// </summary>
  public const string Picture = "<p:pic><p:nvPicPr><p:cNvPr id=\"3\" name=\"Logo\"/><p:cNvPicPr/><p:nvPr/></p:nvPicPr><p:blipFill><a:blip r:embed=\"rIdImage\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill><p:spPr><a:xfrm><a:off x=\"6350000\" y=\"1270000\"/><a:ext cx=\"1270000\" cy=\"1270000\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>";

  /// <summary>
  /// The child offset and extent equal the group's own, so children are placed unscaled: Step A at
  /// 1270000 and Step B at 3810000, inside the 5080000-wide group.
  /// </summary>
  public static readonly string Group = "<p:grpSp><p:nvGrpSpPr><p:cNvPr id=\"4\" name=\"Steps\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr><a:xfrm><a:off x=\"1270000\" y=\"3810000\"/><a:ext cx=\"5080000\" cy=\"635000\"/><a:chOff x=\"1270000\" y=\"3810000\"/><a:chExt cx=\"5080000\" cy=\"635000\"/></a:xfrm></p:grpSpPr>" +
    Text(5, "Step A", 1270000, 3810000, "A") + Text(6, "Step B", 3810000, 3810000, "B", bold: false) + "</p:grpSp>";

  /// <summary>A text box, a picture and a group of two text boxes.</summary>
  public static readonly string Shapes = Text(2, "Title", 635000, 635000, "Hello", "Noto Serif", 3200) + Picture + Group;

  /// <summary>
  /// It starts from every part of the embedded starter, writes or adds slide parts, updates the
  /// package files for extra slides, and zips the result.
  /// </summary>
  public static byte[] Build(string shapes, int slides = 1, string relationships = "") {
    Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
    using (Stream resource = typeof(ProcessStudioPowerPointAddin).Assembly.GetManifestResourceStream("ProcessStudio-Starter.pptx"))
    using (ZipArchive zip = new ZipArchive(resource))
      foreach (ZipArchiveEntry entry in zip.Entries) using (StreamReader reader = new StreamReader(entry.Open())) parts[entry.FullName] = Encoding.UTF8.GetBytes(reader.ReadToEnd());
    // The tree's own group properties take id 1, so the shapes use ids 2 to 6.
    string slide = "<p:sld xmlns:a=\"" + A + "\" xmlns:r=\"" + R + "\" xmlns:p=\"" + P + "\"><p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>" + shapes + "</p:spTree></p:cSld></p:sld>";
    // rId1 points at the first layout and rIdImage at the picture. Any extra relationship XML is
    // appended inside the same element.
    string rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + R + "/slideLayout\" Target=\"../slideLayouts/slideLayout1.xml\"/><Relationship Id=\"rIdImage\" Type=\"" + R + "/image\" Target=\"../media/image1.png\"/>" + relationships + "</Relationships>";
    string types = Encoding.UTF8.GetString(parts["[Content_Types].xml"]), presentation = Encoding.UTF8.GetString(parts["ppt/presentation.xml"]), presentationRels = Encoding.UTF8.GetString(parts["ppt/_rels/presentation.xml.rels"]);
    for (int index = 1; index <= slides; index++) {
      parts["ppt/slides/slide" + index + ".xml"] = Encoding.UTF8.GetBytes(slide);
      parts["ppt/slides/_rels/slide" + index + ".xml.rels"] = Encoding.UTF8.GetBytes(rels);
      // Slide 1 overwrites the starter's own slide, which is already listed in content types and
      // the presentation. Only the extra slides need new entries.
      if (index == 1) continue;
      types = types.Replace("</Types>", "<Override PartName=\"/ppt/slides/slide" + index + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slide+xml\"/></Types>");
      // Extra slides get ids of 255 + index, so slide 2 gets 257, and relationship ids rIdSlide2
      // onward.
      presentation = presentation.Replace("</p:sldIdLst>", "<p:sldId id=\"" + (255 + index) + "\" r:id=\"rIdSlide" + index + "\"/></p:sldIdLst>");
      presentationRels = presentationRels.Replace("</Relationships>", "<Relationship Id=\"rIdSlide" + index + "\" Type=\"" + R + "/slide\" Target=\"slides/slide" + index + ".xml\"/></Relationships>");
    }
    parts["[Content_Types].xml"] = Encoding.UTF8.GetBytes(types);
    parts["ppt/presentation.xml"] = Encoding.UTF8.GetBytes(presentation);
    parts["ppt/_rels/presentation.xml.rels"] = Encoding.UTF8.GetBytes(presentationRels);
    parts["ppt/media/image1.png"] = Png;
    return Zip(parts);
  }

  public static byte[] Zip(Dictionary<string, byte[]> parts) {
    using (MemoryStream output = new MemoryStream()) {
      // With leaveOpen true, disposing the archive writes its central directory but keeps the
      // stream usable. ToArray must come after that disposal.
      using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        foreach (var part in parts) using (Stream stream = zip.CreateEntry(part.Key).Open()) stream.Write(part.Value, 0, part.Value.Length);
      return output.ToArray();
    }
  }

  public static Dictionary<string, string> Read(byte[] package) {
    using (ZipArchive zip = new ZipArchive(new MemoryStream(package)))
      return zip.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
  }
}

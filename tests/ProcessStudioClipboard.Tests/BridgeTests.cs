// The HTTP bridge on 127.0.0.1:47739, started as users start it here, and the PowerPoint jobs it
// serves on decks made for them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class BridgeTests {
  /// <summary>Starts a bridge with a fresh HOME, runs the checks against it, then ends it.</summary>
  static void WithBridge(string[] args, Action<string> checks, bool installed = false) {
    // With installed set, the built program is first copied to its install path under the new HOME
    // and launched from there. Otherwise the program in the test folder is launched directly.
    string home = Host.NewHome(), program = installed ? Host.Install(home) : Host.Program;
    using (System.Diagnostics.Process process = Host.Launch(home, program, args)) {
      // WaitForHealth polls until the fixed bridge port answers, and only then is the token read
      // from /session. Stop runs even when a check throws, so the port is free again for the next
      // test.
      try { Host.WaitForHealth(); checks(Host.Token()); } finally { Host.Stop(home); }
    }
  }

  /// <summary>
  /// Every POST carries the allowed test origin, the session token and a JSON body. The reply is
  /// the status, the parsed body and the raw header block.
  /// </summary>
  static Tuple<int, Dictionary<string, object>, string> Post(string token, string path, object body) { return Host.Send("POST", path, Host.Origin, token, Host.Json.Serialize(body)); }

  static Dictionary<string, object> Ok(Tuple<int, Dictionary<string, object>, string> reply) {
    // On a status other than 200 the message shows the status and the serialized body, so a
    // refused call shows the bridge's reason.
    Assert.True(reply.Item1 == 200, reply.Item1 + " " + Host.Json.Serialize(reply.Item2));
    return reply.Item2;
  }

  static string Refused(Tuple<int, Dictionary<string, object>, string> reply) {
    // A refusal is status 422 with ok set to false. The error text is returned so callers can
    // compare messages.
    Assert.Equal(422, reply.Item1);
    Assert.Equal(false, reply.Item2["ok"]);
    return (string)reply.Item2["error"];
  }

  /// <summary>
  /// The same gating is checked twice: once against the built program in probe mode and once
  /// against an installed copy in quiet mode.
  /// </summary>
  [Theory]
  [InlineData(false, "--probe")]
  [InlineData(true, "--quiet")]
  public void BridgeGatesRoutesByOriginAndToken(bool installed, string mode) {
    WithBridge(new[] { mode }, token => {
      // A null origin sends no Origin header. /health answers without one and adds no CORS header.
      var health = Host.Send("GET", "/health", null);
      Assert.Equal(200, health.Item1);
      Assert.Equal(1, health.Item2["protocol"]);
      Assert.DoesNotContain("Access-Control-Allow-Origin", health.Item3);
      // A preflight from the default test origin succeeds and echoes that origin back. Any other
      // origin gets 403.
      var preflight = Host.Send("OPTIONS", "/copy");
      Assert.Equal(200, preflight.Item1);
      Assert.Contains("Access-Control-Allow-Origin: " + Host.Origin, preflight.Item3);
      Assert.Equal(403, Host.Send("OPTIONS", "/copy", "https://elsewhere.example").Item1);
      // /session without an origin is refused, so the token is handed only to the allowed origin.
      Assert.Equal(403, Host.Send("GET", "/session", null).Item1);
      Assert.Equal(44, token.Length);
      // The refusals come in order: a wrong token gets 403, a 1100-character host gets 413, and an
      // unexpected host value gets 422. None of them sets addinReady, as the next health check
      // shows.
      Assert.Equal(403, Post("wrong", "/addin-ready", new { host = "PowerPoint" }).Item1);
      Assert.Equal(413, Post(token, "/addin-ready", new { host = new string('P', 1100) }).Item1);
      Assert.Equal(422, Post(token, "/addin-ready", new { host = "Word" }).Item1);
      Assert.Equal(false, Host.Send("GET", "/health", null).Item2["addinReady"]);
      // Only the accepted host value sets addinReady, and /health reports it from then on.
      Assert.Equal(true, Ok(Post(token, "/addin-ready", new { host = "PowerPoint" }))["addinReady"]);
      Assert.Equal(true, Host.Send("GET", "/health", null).Item2["addinReady"]);
      Assert.Equal(404, Host.Send("GET", "/unknown").Item1);
    }, installed);
  }

  [Fact]
  public void SelfTestPastesIntoFreshDeckAfterSourceCloses() {
    // The deck is written into a fresh temp folder, which is also passed to Run as HOME.
    string deck = Path.Combine(Host.NewHome(), "deck.pptx");
    File.WriteAllBytes(deck, Deck.Build(Deck.Shapes));
    Tuple<int, string, string> run = Host.Run(Path.GetDirectoryName(deck), "--self-test", deck);
    // The exit code must be 0. Standard error becomes the failure message.
    Assert.True(run.Item1 == 0, run.Item3);
    // The self-test writes its result as one JSON document on standard output. The three shapes
    // are the top-level text box, picture and group of Deck.Shapes.
    Dictionary<string, object> result = Host.Parse(run.Item2);
    Assert.Equal(true, result["pasteVerified"]);
    Assert.Equal(true, result["sourceClosedBeforePaste"]);
    Assert.Equal(3, result["shapes"]);
    Assert.Equal(960, result["width"]);
    Assert.Equal(540, result["height"]);
    Assert.Equal("Noto Serif", result["fontUsed"]);
  }

  [Fact]
  public void CopyAndPasteThroughTheClipboard() {
    WithBridge(new[] { "--probe" }, token => {
      // Before any copy, paste is refused with the expected localized message.
      Assert.Equal("PowerPoint에서 도형을 선택하고 Ctrl+C로 복사한 뒤 다시 붙여넣으세요.", Refused(Post(token, "/paste", new { })));
      // The sequence is recorded before copying so the test can show that the copy changed the
      // clipboard.
      object sequence = Host.Send("GET", "/health", null).Item2["clipboardSequence"];
      string deck = Convert.ToBase64String(Deck.Build(Deck.Shapes));
      // Source mode keeps the deck's own fonts, so fontUsed is the title's typeface.
      Dictionary<string, object> copy = Ok(Post(token, "/copy", new { pptx = deck, fontMode = "source" }));
      Assert.Equal("Noto Serif", copy["fontUsed"]);
      Assert.Equal(3, copy["shapes"]);
      Dictionary<string, object> health = Host.Send("GET", "/health", null).Item2;
      Assert.Equal(true, health["powerPointClipboard"]);
      Assert.NotEqual(sequence, health["clipboardSequence"]);
      // The sequence in the copy reply must equal the one /health reports afterwards.
      Assert.Equal(copy["clipboardSequence"], health["clipboardSequence"]);

      Dictionary<string, object> paste = Ok(Post(token, "/paste", new { }));
      Assert.Equal(3, paste["shapes"]);
      byte[] pasted = Convert.FromBase64String((string)paste["pptx"]);
      // Validate must accept the package that paste returns.
      ProcessStudioNative.Validate(pasted);
      Dictionary<string, string> parts = Deck.Read(pasted);
      // Single requires exactly one slide part in the pasted package.
      string slide = parts[parts.Keys.Single(name => name.StartsWith("ppt/slides/slide"))];
      // The group's two children must survive by name, not only the group itself.
      foreach (string name in new[] { "Title", "Logo", "Steps", "Step A", "Step B" }) Assert.Contains("name=\"" + name + "\"", slide);
      Assert.Contains("typeface=\"Noto Serif\"", slide);
      // The picture's image part must come through the clipboard too.
      Assert.Contains(parts.Keys, name => name.StartsWith("ppt/media/image"));

      // This probe bridge was not started with --setup, unlike the destination-font test, and
      // destination mode is refused here.
      Assert.Contains("먼저 글꼴을 가져올 대상 PowerPoint 프레젠테이션을 열어 주세요", Refused(Post(token, "/copy", new { pptx = deck, fontMode = "destination" })));
      Assert.Equal("fontMode must be source or destination.", Refused(Post(token, "/copy", new { pptx = deck, fontMode = "theme" })));
      // Passing 2 to Build adds and registers a second slide, and the copy route rejects the deck.
      Assert.Contains("A single-slide PPTX is required.", Refused(Post(token, "/copy", new { pptx = Convert.ToBase64String(Deck.Build(Deck.Shapes, 2)) })));
      // An extra relationship with TargetMode External is appended to the slide's relationships,
      // and the copy is rejected.
      Assert.Contains("External relationships are not accepted.", Refused(Post(token, "/copy", new { pptx = Convert.ToBase64String(Deck.Build(Deck.Shapes, 1, "<Relationship Id=\"rIdLink\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink\" Target=\"https://example.org/\" TargetMode=\"External\"/>")) })));
    });
  }

  [Fact]
  public void DestinationFontsComeFromTheOpenStarterDeck() {
    // --setup opens the starter deck, and destination mode takes its fonts from that deck. The
    // final true argument runs setup from the installed path.
    WithBridge(new[] { "--setup", "--quiet" }, token => {
      Dictionary<string, object> copy = Ok(Post(token, "/copy", new { pptx = Convert.ToBase64String(Deck.Build(Deck.Shapes)), fontMode = "destination" }));
      Assert.Equal("Pretendard", copy["fontUsed"]);
      Assert.Equal("Pretendard", copy["fontLatin"]);
      string slide = Deck.Read(Convert.FromBase64String((string)Ok(Post(token, "/paste", new { }))["pptx"])).Single(part => part.Key.StartsWith("ppt/slides/slide")).Value;
      // The title's source typeface must be gone from the pasted slide and replaced by the
      // destination latin font.
      Assert.DoesNotContain("Noto Serif", slide);
      Assert.Contains("<a:latin typeface=\"Pretendard\" />", slide);
    }, true);
  }

  /// <summary>
  /// This is read once, when the class is first used, and is shared by the conversion and rendering
  /// tests.
  /// </summary>
  static readonly string Legacy = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Host.Folder, "Decks", "two-slides.ppt")));

  [Fact]
  public void ConvertLegacyPpt() {
    WithBridge(new[] { "--probe" }, token => {
      Dictionary<string, object> result = Ok(Post(token, "/convert-legacy-ppt", new { data = Legacy, extension = ".ppt" }));
      ProcessStudioLegacyPpt.ValidateRenderPackage(Convert.FromBase64String((string)result["pptx"]));
      Assert.Equal(720, result["width"]);
      Assert.Equal(540, result["height"]);
      Assert.Equal(2, result["slides"]);
      Assert.Equal("ppt", result["sourceFormat"]);
      // Three requests each get the same error code: a pptx sent as data, the legacy file with its
      // last four base64 characters replaced, and an extra name field.
      Assert.Equal("LEGACY_PPT_INVALID", Post(token, "/convert-legacy-ppt", new { data = Convert.ToBase64String(Deck.Build(Deck.Shapes)), extension = ".pptx" }).Item2["code"]);
      Assert.Equal("LEGACY_PPT_INVALID", Post(token, "/convert-legacy-ppt", new { data = Legacy.Substring(0, Legacy.Length - 4) + "AAB=", extension = ".ppt" }).Item2["code"]);
      Assert.Equal("LEGACY_PPT_INVALID", Post(token, "/convert-legacy-ppt", new { data = Legacy, extension = ".ppt", name = "deck" }).Item2["code"]);
      // Only the first eight bytes are set and the rest stay zero. This buffer gets a 422 message
      // rather than LEGACY_PPT_INVALID.
      byte[] notStorage = new byte[1024];
      new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(notStorage, 0);
      Assert.Contains("구형 PowerPoint 문서 스트림을 읽지 못했습니다", Refused(Post(token, "/convert-legacy-ppt", new { data = Convert.ToBase64String(notStorage), extension = ".ppt" })));
    });
  }

  [Fact]
  public void RenderSlidesAsPng() {
    WithBridge(new[] { "--probe" }, token => {
      string deck = Convert.ToBase64String(Deck.Build(Deck.Shapes));
      // slideIndices are one-based: index 1 renders here, and in the legacy check below 1 and 2
      // are accepted while 3 is refused.
      ArrayList slides = (ArrayList)Ok(Post(token, "/render-ppt-slides", new { data = deck, extension = ".pptx", slideIndices = new[] { 1 } }))["slides"];
      Dictionary<string, object> image = (Dictionary<string, object>)slides[0];
      Assert.Equal(1920, image["pixelWidth"]);
      Assert.Equal(1080, image["pixelHeight"]);
      Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", (string)image["dataUrl"]);
      Dictionary<string, object> legacy = Ok(Post(token, "/render-ppt-slides", new { data = Legacy, extension = ".ppt", slideIndices = new[] { 1, 2 } }));
      Assert.Equal(2, legacy["slideCount"]);
      // Results come back in request order, each tagged with its slideIndex.
      Assert.Equal(new object[] { 1, 2 }, ((ArrayList)legacy["slides"]).Cast<Dictionary<string, object>>().Select(item => item["slideIndex"]).ToArray());
      Assert.Equal(1440, ((Dictionary<string, object>)((ArrayList)legacy["slides"])[1])["pixelHeight"]);
      Assert.Contains("요청한 페이지가 문서에 없습니다", Refused(Post(token, "/render-ppt-slides", new { data = Legacy, extension = ".ppt", slideIndices = new[] { 3 } })));
      // Both a repeated index and an empty index list fail with the error code, not with a 422
      // message.
      Assert.Equal("LEGACY_PPT_INVALID", Post(token, "/render-ppt-slides", new { data = deck, extension = ".pptx", slideIndices = new[] { 1, 1 } }).Item2["code"]);
      Assert.Equal("LEGACY_PPT_INVALID", Post(token, "/render-ppt-slides", new { data = deck, extension = ".pptx", slideIndices = new int[0] }).Item2["code"]);
    });
  }
}

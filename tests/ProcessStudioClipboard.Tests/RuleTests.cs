// The rules the jobs rest on, checked in-process: the add-in manifest, the starter conversion,
// the package checks before a copy, and the legacy and render input checks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Checks with xUnit that the add-in, native-copy and legacy-import validators accept a known-good
/// input and refuse close variants of it. Most cases build a good deck with Deck.Build, open it
/// with Deck.Read into a part-name dictionary re-encoded as UTF-8, change one part, and zip it
/// again with Deck.Zip, so each refusal comes from that one change. Manifest cases change one
/// substring of Host.Manifest(). Import failures are compared by error code through the Code
/// helper; manifest and package failures only by exception type.
/// </summary>
public class RuleTests {
  /// <summary>
  /// Each row swaps one value of the manifest: the id, the task pane origin, the icon scheme, the
  /// app domain (swapped for a subdomain) or the host list (given a second host).
  /// </summary>
  [Theory]
  [InlineData("69f4ad5e-5390-4f29-a944-a83eb2459362", "00000000-5390-4f29-a944-a83eb2459362")]
  [InlineData("https://studio-web.example/addin/taskpane.html", "https://evil.example/addin/taskpane.html")]
  [InlineData("https://studio-web.example/addin/icon-32.png", "http://studio-web.example/addin/icon-32.png")]
  [InlineData("<AppDomain>https://studio-hosting.example</AppDomain>", "<AppDomain>https://a.studio-hosting.example</AppDomain>")]
  [InlineData("<Host Name=\"Presentation\" />", "<Host Name=\"Presentation\" /><Host Name=\"Document\" />")]
  public void ManifestRefusesOtherAddinsAddressesAndHosts(string original, string replacement) {
    // The untouched manifest must pass first. If a row's original text were absent, Replace would
    // return the manifest unchanged and the next assert would fail, so each row also proves the
    // fixture contains that text.
    Assert.Equal("0.5.3.0", ProcessStudioPowerPointAddin.ValidateManifest(Host.Manifest()).version);
    Assert.Throws<InvalidDataException>(() => ProcessStudioPowerPointAddin.ValidateManifest(Host.Manifest().Replace(original, replacement)));
  }

  [Fact]
  public void StarterConversionRefusesTaskPanesAndMacros() {
    // The converter's own output is fed back in and must be refused, so a starter cannot be
    // converted a second time.
    byte[] starter = ProcessStudioPowerPointAddin.BuildStarterPresentation(Deck.Build(""), Host.Manifest());
    Assert.Throws<InvalidDataException>(() => ProcessStudioPowerPointAddin.BuildStarterPresentation(starter, Host.Manifest()));
    Dictionary<string, byte[]> parts = Deck.Read(Deck.Build("")).ToDictionary(item => item.Key, item => Encoding.UTF8.GetBytes(item.Value));
    // Only the presence of the part matters here; its three bytes are arbitrary.
    parts["ppt/vbaProject.bin"] = new byte[] { 1, 2, 3 };
    Assert.Throws<InvalidDataException>(() => ProcessStudioPowerPointAddin.BuildStarterPresentation(Deck.Zip(parts), Host.Manifest()));
  }

  [Fact]
  public void CopyPackageMustBeOneSlideWithoutLinksOrForeignParts() {
    // The good deck must pass before the variants below are refused.
    ProcessStudioNative.Validate(Deck.Build(Deck.Shapes));
    // Identical to the passing build except for the count argument 2 in place of 1.
    Assert.Throws<InvalidDataException>(() => ProcessStudioNative.Validate(Deck.Build(Deck.Shapes, 2)));
    Dictionary<string, byte[]> parts = Deck.Read(Deck.Build(Deck.Shapes, 1, "<Relationship Id=\"rIdLink\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink\" Target=\"https://example.org/\" TargetMode=\"External\"/>")).ToDictionary(item => item.Key, item => Encoding.UTF8.GetBytes(item.Value));
    Assert.Throws<InvalidDataException>(() => ProcessStudioNative.Validate(Deck.Zip(parts)));
    // Part names ignore case, so an upper-case extension is still a relationships part.
    parts["ppt/slides/_rels/slide1.xml.RELS"] = parts["ppt/slides/_rels/slide1.xml.rels"];
    // The lower-case part is removed so that only the upper-case copy holds the link; otherwise
    // the refusal would come from the original part.
    parts.Remove("ppt/slides/_rels/slide1.xml.rels");
    Assert.Throws<InvalidDataException>(() => ProcessStudioNative.Validate(Deck.Zip(parts)));
    // Rebuilt from a clean deck, because the old dictionary still carries the link.
    parts = Deck.Read(Deck.Build(Deck.Shapes)).ToDictionary(item => item.Key, item => Encoding.UTF8.GetBytes(item.Value));
    parts["word/document.xml"] = Encoding.UTF8.GetBytes("<w/>");
    Assert.Throws<InvalidDataException>(() => ProcessStudioNative.Validate(Deck.Zip(parts)));
  }

  /// <summary>
  /// Assert.Throws matches the exact exception type, not a subclass, and the code is returned so
  /// callers can compare it.
  /// </summary>
  static string Code(Action action) { return Assert.Throws<ProcessStudioImportException>(action).Code; }

  [Fact]
  public void LegacyInputRules() {
    // Twelve characters without padding give nine bytes; the padded twelve-character form below
    // gives eight.
    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, ProcessStudioLegacyPpt.DecodeInput("AQIDBAUGBwgJ"));
    Assert.Equal(8, ProcessStudioLegacyPpt.DecodeInput("AQIDBAUGBwg=").Length);
    // Differs from the accepted padded string only in its last data character, which leaves
    // nonzero spare bits that strict Base64 decoding refuses.
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.DecodeInput("AQIDBAUGBwh=")));
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.DecodeInput("AQIDBAU BwgJ")));
    // Thirteen characters cannot form whole four-character Base64 groups.
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.DecodeInput("AQIDBAUGBwgJA")));
    // With true only a legacy extension passes, so ".pptx" is refused; with false ".pptx" passes
    // but ".PPT" does not.
    Assert.Equal(".pps", ProcessStudioLegacyPpt.ValidateExtension(".pps", true));
    Assert.Equal(".pptx", ProcessStudioLegacyPpt.ValidateExtension(".pptx", false));
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.ValidateExtension(".pptx", true)));
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.ValidateExtension(".PPT", false)));
    // The indices come back in the given order, not sorted. Duplicates, an empty list, 33 distinct
    // indices and a non-array value are refused.
    Assert.Equal(new[] { 2, 1 }, ProcessStudioLegacyPpt.ValidateSlideIndices(new object[] { 2, 1 }));
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.ValidateSlideIndices(new object[] { 1, 1 })));
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.ValidateSlideIndices(new object[0])));
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.ValidateSlideIndices(Enumerable.Range(1, 33).Cast<object>().ToArray())));
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.ValidateSlideIndices("1")));
  }

  static byte[] WithSvg(string svg) {
    Dictionary<string, byte[]> parts = Deck.Read(Deck.Build(Deck.Shapes)).ToDictionary(item => item.Key, item => Encoding.UTF8.GetBytes(item.Value));
    parts["ppt/media/image2.svg"] = Encoding.UTF8.GetBytes(svg);
    return Deck.Zip(parts);
  }

  [Fact]
  public void RenderPackageRefusesScriptsAndExternalLinks() {
    // An internal fragment reference such as "#a" passes; a script element, an event attribute and
    // a CSS url to another host do not.
    ProcessStudioLegacyPpt.ValidateRenderPackage(WithSvg("<svg xmlns=\"http://www.w3.org/2000/svg\"><use href=\"#a\"/></svg>"));
    Assert.Equal("PPT_ACTIVE_CONTENT", Code(() => ProcessStudioLegacyPpt.ValidateRenderPackage(WithSvg("<svg xmlns=\"http://www.w3.org/2000/svg\"><script>alert(1)</script></svg>"))));
    Assert.Equal("PPT_ACTIVE_CONTENT", Code(() => ProcessStudioLegacyPpt.ValidateRenderPackage(WithSvg("<svg xmlns=\"http://www.w3.org/2000/svg\" onload=\"x()\"/>"))));
    Assert.Equal("PPT_EXTERNAL_RESOURCE", Code(() => ProcessStudioLegacyPpt.ValidateRenderPackage(WithSvg("<svg xmlns=\"http://www.w3.org/2000/svg\"><style>rect { fill: url(https://example.org/a.png) }</style></svg>"))));
    // The render check lets an external hyperlink through, though the copy check above refuses it.
    // An external image target is refused.
    ProcessStudioLegacyPpt.ValidateRenderPackage(Deck.Build(Deck.Shapes, 1, "<Relationship Id=\"rIdLink\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink\" Target=\"https://example.org/\" TargetMode=\"External\"/>"));
    Assert.Equal("PPT_EXTERNAL_RESOURCE", Code(() => ProcessStudioLegacyPpt.ValidateRenderPackage(Deck.Build(Deck.Shapes, 1, "<Relationship Id=\"rIdLink\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"https://example.org/a.png\" TargetMode=\"External\"/>"))));
  }

  [Fact]
  public void LegacyStreamsReportEncryption() {
    // Fields are written with BitConverter in machine byte order. Between the two calls only the
    // value at offset 12 changes, so that value alone decides between the encrypted and the
    // invalid code.
    byte[] currentUser = new byte[28];
    BitConverter.GetBytes((ushort)0x0FF6).CopyTo(currentUser, 2);
    BitConverter.GetBytes(20).CopyTo(currentUser, 4);
    BitConverter.GetBytes(0xF3D1C4DF).CopyTo(currentUser, 12);
    Assert.Equal("PPT_ENCRYPTED", Code(() => ProcessStudioLegacyPpt.ValidateLegacyStreams(new byte[64], currentUser)));
    BitConverter.GetBytes(0x12345678).CopyTo(currentUser, 12);
    Assert.Equal("LEGACY_PPT_INVALID", Code(() => ProcessStudioLegacyPpt.ValidateLegacyStreams(new byte[64], currentUser)));
  }
}

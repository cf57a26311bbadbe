/*
 * Accepts one presentation package as base64 inside a JSON request, checks it with Validate, and
 * passes the bytes, a verify flag and a font mode on to CopyBytes. Validate reads every zip entry
 * once, enforcing size caps, path rules, a list of allowed top-level folders and a ban on binary,
 * macro, ActiveX, embedded and external-link parts, and scans XML parts for external
 * relationships. OLE clipboard calls go through a wrapper that retries while the clipboard reports
 * busy. The font helpers read a name from a COM font object and decide whether it is usable as a
 * concrete font name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

public static partial class ProcessStudioNative {
  /// <summary>
  /// Only checks that the ProgID is registered and starts no instance.
  /// </summary>
  public static bool PowerPointAvailable { get { return Type.GetTypeFromProgID("PowerPoint.Application") != null; } }

  static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }
  public static string CopyJson(string request) {
    // The cap sits above the 32 MB package limit because base64 text is about 4/3 the size of the
    // bytes, so 32 MB of bytes is roughly 42.7 MB of text.
    var ser = new JavaScriptSerializer { MaxJsonLength = 48 * 1024 * 1024 };
    var data = ser.Deserialize<Dictionary<string,object>>(request);
    if (data == null || !data.ContainsKey("pptx") || !(data["pptx"] is string)) throw new InvalidDataException("PPTX payload is required.");
    // Anything other than a real JSON boolean true leaves this false.
    bool verifyOnly = data.ContainsKey("verifyOnly") && data["verifyOnly"] is bool && (bool)data["verifyOnly"];
    // A missing key defaults to source, while a non-string value becomes null and is rejected by
    // the next check.
    string fontMode = data.ContainsKey("fontMode") ? data["fontMode"] as string : "source";
    if (fontMode != "source" && fontMode != "destination") throw new InvalidDataException("fontMode must be source or destination.");
    return CopyBytes(Convert.FromBase64String((string)data["pptx"]), verifyOnly, fontMode);
  }
  public static string SelfTest(string filename) { return CopyBytes(File.ReadAllBytes(filename), true, "source"); }
  public static void Validate(byte[] bytes) {
    if (bytes.Length < 100 || bytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("PPTX must be smaller than 32 MB.");
    using (var ms = new MemoryStream(bytes)) using (var zip = new ZipArchive(ms, ZipArchiveMode.Read)) {
      if (zip.Entries.Count > 4096) throw new InvalidDataException("Too many package parts.");
      long total = 0; bool presentation = false; int slides = 0;
      foreach (var e in zip.Entries) {
        var name = e.FullName.Replace('\\','/'); var lower = name.ToLowerInvariant(); total += e.Length;
        // The total counts declared uncompressed sizes, so five 30 MB parts each pass the
        // per-entry cap, but the fifth brings the total to 150 MB and is rejected.
        if (total > 128L * 1024 * 1024 || e.Length > 32L * 1024 * 1024) throw new InvalidDataException("Expanded package is too large.");
        if (name.Contains("..") || name.StartsWith("/") || name.Contains(":")) throw new InvalidDataException("Invalid package path.");
        if (name != "[Content_Types].xml" && !name.StartsWith("_rels/") && !name.StartsWith("ppt/") && !name.StartsWith("docProps/") && !name.StartsWith("customXml/")) throw new InvalidDataException("Unexpected package part.");
        // Matching on the lower-cased name catches every case variant of these markers.
        if (lower.EndsWith(".bin") || lower.Contains("vbaproject") || lower.Contains("activex") || lower.Contains("embeddings") || lower.Contains("externallinks")) throw new InvalidDataException("Active or embedded content is not accepted.");
        // Relationship files under ppt/slides/_rels/ do not match this prefix, so only slide parts
        // are counted.
        if (name.StartsWith("ppt/slides/slide") && name.EndsWith(".xml")) slides++;
        if (name == "ppt/presentation.xml") presentation = true;
        if (lower.EndsWith(".xml") || lower.EndsWith(".rels")) {
          // With DTDs prohibited and no resolver, a DOCTYPE makes the reader throw before any
          // entity is expanded or fetched.
          var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
          using (var input = e.Open()) using (var reader = XmlReader.Create(input, settings)) while (reader.Read()) if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship" && string.Equals(reader.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("External relationships are not accepted.");
        }
      }
      // The package needs the main presentation part and exactly one slide part.
      if (!presentation || slides != 1) throw new InvalidDataException("A single-slide PPTX is required.");
    }
  }
  [DllImport("ole32.dll")] static extern int OleInitialize(IntPtr p);
  [DllImport("ole32.dll")] static extern void OleUninitialize();
  [DllImport("ole32.dll")] static extern int OleGetClipboard(out IDataObject data);
  [DllImport("ole32.dll")] static extern int OleSetClipboard(IDataObject data);
  [DllImport("ole32.dll")] static extern int OleFlushClipboard();
  [DllImport("ole32.dll")] static extern int CoRegisterMessageFilter(IOleMessageFilter filter, out IOleMessageFilter previous);
  /// <summary>
  /// FontValue rethrows these codes, so a caller can retry instead of getting an empty name.
  /// </summary>
  static bool ComBusy(COMException ex) { return ex.ErrorCode == unchecked((int)0x80010001) || ex.ErrorCode == unchecked((int)0x8001010A); }
  static bool ClipboardBusy(int hr) { return hr == unchecked((int)0x800401D0) || hr == unchecked((int)0x800401D1) || hr == unchecked((int)0x800401D2) || hr == unchecked((int)0x800401D4); }
  /// <summary>
  /// Makes up to 20 attempts 100 ms apart, about two seconds in all, and returns the last HRESULT,
  /// which may still be a busy code.
  /// </summary>
  static int ClipboardCall(Func<int> operation) { int hr = 0; for (int i = 0; i < 20; i++) { hr = operation(); if (!ClipboardBusy(hr)) return hr; Thread.Sleep(100); } return hr; }
  static IDataObject ReadClipboard() { IDataObject value = null; Marshal.ThrowExceptionForHR(ClipboardCall(() => OleGetClipboard(out value))); return value; }
  static string FontValue(dynamic font, int language) {
    try {
      // Language 1 reads NameAscii, 2 reads NameComplexScript, 3 reads NameFarEast, and any other
      // value reads Name, with null read as empty.
      string value = language == 2 ? (string)font.NameComplexScript : language == 3 ? (string)font.NameFarEast : language == 1 ? (string)font.NameAscii : (string)font.Name;
      return (value ?? "").Trim();
    } catch (COMException ex) { if (ComBusy(ex)) throw; return ""; }
    catch { return ""; }
  }
  /// <summary>
  /// A name starting with '+' is never counted as concrete.
  /// </summary>
  static bool ConcreteFont(string name) { return !string.IsNullOrWhiteSpace(name) && name.Length < 128 && !name.StartsWith("+", StringComparison.Ordinal); }
}

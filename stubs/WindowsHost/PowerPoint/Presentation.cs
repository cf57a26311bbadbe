/*
 * Stand-in for PowerPoint's presentation objects over a real .pptx package held in memory: parts,
 * relationships and content types, the slide list and size, the slide master's text styles and
 * the theme's font scheme. SaveAs and SaveCopyAs write the package back as a .pptx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace WindowsHost.PowerPoint {
  public sealed class Presentation {
    internal static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    internal static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
    internal const string RelationshipBase = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    internal const string Main = "ppt/presentation.xml";

    readonly Presentations owner;
    readonly Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    readonly Dictionary<string, XDocument> documents = new Dictionary<string, XDocument>(StringComparer.Ordinal);
    internal DocumentWindow Window;

    Presentation(byte[] package, Presentations owner) {
      this.owner = owner;
      using (ZipArchive zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
        foreach (ZipArchiveEntry entry in zip.Entries)
          using (Stream input = entry.Open()) using (MemoryStream copy = new MemoryStream()) { input.CopyTo(copy); parts[entry.FullName] = copy.ToArray(); }
    }

    internal static Presentation Load(string path, Presentations owner) {
      string extension = Path.GetExtension(path).ToLowerInvariant();
      if (extension == ".ppt" || extension == ".pot" || extension == ".pps") return LegacyDeck.Open(path, owner);
      return new Presentation(File.ReadAllBytes(path), owner);
    }

    /// <summary>A new deck with no slides, made from the bundled blank package.</summary>
    internal static Presentation Blank(Presentations owner) {
      byte[] template;
      using (Stream input = typeof(Presentation).Assembly.GetManifestResourceStream("Blank.pptx")) using (MemoryStream copy = new MemoryStream()) { input.CopyTo(copy); template = copy.ToArray(); }
      Presentation presentation = new Presentation(template, owner);
      foreach (XElement id in presentation.Xml(Main).Root.Element(P + "sldIdLst").Elements().ToList()) {
        string slide = presentation.Target(Main, (string)id.Attribute(R + "id"));
        presentation.RemovePart(slide);
        presentation.RemovePart(RelsOf(slide));
        presentation.Relationships(Main).Root.Elements().Where(item => (string)item.Attribute("Id") == (string)id.Attribute(R + "id")).Remove();
        id.Remove();
      }
      return presentation;
    }

    public Slides Slides { get { return new Slides(this); } }
    public PageSetup PageSetup { get { return new PageSetup(Xml(Main).Root.Element(P + "sldSz")); } }
    internal string MasterPart { get { return Target(Main, RelationshipOfType(Main, "slideMaster")); } }
    public Master SlideMaster { get { return new Master(this, MasterPart); } }
    /// <summary>
    /// Saved is a plain value that only SaveAs changes here, while PowerPoint clears it whenever
    /// the presentation is edited.
    /// </summary>
    public int Saved { get; set; }

    public void Close() { owner.Items.Remove(this); }
    /// <summary>
    /// The format argument is ignored and an Open XML package is always written, whereas PowerPoint
    /// saves in whatever PpSaveAsFileType it is given.
    /// </summary>
    public void SaveAs(string path, int format = 24) { SaveCopyAs(path, format); Saved = -1; }

    /// <summary>
    /// As in SaveAs, format is ignored and the file is always a .pptx package; PowerPoint writes
    /// the copy in the requested file type.
    /// </summary>
    public void SaveCopyAs(string path, int format = 24) {
      foreach (KeyValuePair<string, XDocument> document in documents) {
        using (MemoryStream output = new MemoryStream()) {
          using (StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false))) document.Value.Save(writer);
          parts[document.Key] = output.ToArray();
        }
      }
      using (FileStream file = File.Create(path)) using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
        foreach (KeyValuePair<string, byte[]> part in parts)
          using (Stream output = zip.CreateEntry(part.Key, CompressionLevel.Optimal).Open()) output.Write(part.Value, 0, part.Value.Length);
    }

    // Package plumbing shared by slides, shapes and the clipboard.
    internal XDocument Xml(string part) {
      XDocument document;
      if (!documents.TryGetValue(part, out document)) {
        byte[] bytes;
        document = parts.TryGetValue(part, out bytes) ? XDocument.Load(new MemoryStream(bytes)) : new XDocument(new XElement(Rels + "Relationships"));
        documents[part] = document;
      }
      return document;
    }

    internal void SetXml(string part, XElement root) { parts.Remove(part); documents[part] = new XDocument(root); }
    internal byte[] PartBytes(string part) { return parts[part]; }
    internal void SetPart(string part, byte[] bytes) { documents.Remove(part); parts[part] = bytes; }
    void RemovePart(string part) {
      parts.Remove(part); documents.Remove(part);
      ContentTypes().Root.Elements(Types + "Override").Where(item => (string)item.Attribute("PartName") == "/" + part).Remove();
    }

    internal static string RelsOf(string part) {
      int slash = part.LastIndexOf('/');
      return part.Substring(0, slash + 1) + "_rels/" + part.Substring(slash + 1) + ".rels";
    }

    internal XDocument Relationships(string part) { return Xml(RelsOf(part)); }

    internal string Target(string part, string id) {
      XElement relationship = Relationships(part).Root.Elements().FirstOrDefault(item => (string)item.Attribute("Id") == id);
      return relationship == null ? null : Resolve(part, (string)relationship.Attribute("Target"));
    }

    internal string RelationshipOfType(string part, string type) {
      return Relationships(part).Root.Elements().Where(item => (string)item.Attribute("Type") == RelationshipBase + type).Select(item => (string)item.Attribute("Id")).FirstOrDefault();
    }

    internal static string Resolve(string part, string target) {
      if (target.StartsWith("/")) return target.Substring(1);
      List<string> path = part.Split('/').ToList();
      path.RemoveAt(path.Count - 1);
      foreach (string segment in target.Split('/')) {
        if (segment == "..") path.RemoveAt(path.Count - 1);
        else if (segment != ".") path.Add(segment);
      }
      return string.Join("/", path);
    }

    internal string AddRelationship(string part, string type, string target, string mode = null) {
      XElement root = Relationships(part).Root;
      int number = 1;
      while (root.Elements().Any(item => (string)item.Attribute("Id") == "rId" + number)) number++;
      XElement relationship = new XElement(Rels + "Relationship", new XAttribute("Id", "rId" + number), new XAttribute("Type", type), new XAttribute("Target", target));
      if (mode != null) relationship.Add(new XAttribute("TargetMode", mode));
      root.Add(relationship);
      return "rId" + number;
    }

    internal XDocument ContentTypes() { return Xml("[Content_Types].xml"); }

    internal string ContentType(string part) {
      XElement root = ContentTypes().Root;
      XElement match = root.Elements(Types + "Override").FirstOrDefault(item => (string)item.Attribute("PartName") == "/" + part)
        ?? root.Elements(Types + "Default").FirstOrDefault(item => string.Equals((string)item.Attribute("Extension"), Path.GetExtension(part).TrimStart('.'), StringComparison.OrdinalIgnoreCase));
      return match == null ? "application/octet-stream" : (string)match.Attribute("ContentType");
    }

    internal void SetContentType(string part, string type) {
      if (ContentType(part) == type) return;
      ContentTypes().Root.Add(new XElement(Types + "Override", new XAttribute("PartName", "/" + part), new XAttribute("ContentType", type)));
    }

    /// <summary>A part name not yet used, such as ppt/media/image3.png.</summary>
    internal string FreeName(string prefix, string extension) {
      int number = 1;
      while (parts.ContainsKey(prefix + number + extension) || documents.ContainsKey(prefix + number + extension)) number++;
      return prefix + number + extension;
    }

    internal XElement ThemeFontScheme() {
      string master = MasterPart;
      return Xml(Target(master, RelationshipOfType(master, "theme"))).Descendants(A + "fontScheme").First();
    }

    /// <summary>Resolves a theme reference such as +mn-lt or +mj-ea to the theme's typeface.</summary>
    internal string ThemeTypeface(string value) {
      if (value == null || !value.StartsWith("+m") || value.Length < 6) return value;
      XElement font = ThemeFontScheme().Element(A + (value.StartsWith("+mj") ? "majorFont" : "minorFont"));
      string script = value.EndsWith("-ea") ? "ea" : value.EndsWith("-cs") ? "cs" : "latin";
      return font == null || font.Element(A + script) == null ? "" : (string)font.Element(A + script).Attribute("typeface");
    }
  }

  public sealed class PageSetup {
    readonly XElement size;
    internal PageSetup(XElement size) { this.size = size; }
    public double SlideWidth { get { return (long)size.Attribute("cx") / 12700.0; } set { size.SetAttributeValue("cx", (long)Math.Round(value * 12700)); } }
    public double SlideHeight { get { return (long)size.Attribute("cy") / 12700.0; } set { size.SetAttributeValue("cy", (long)Math.Round(value * 12700)); } }
  }

  public sealed class Slides {
    readonly Presentation presentation;
    internal Slides(Presentation presentation) { this.presentation = presentation; }
    XElement List { get { return presentation.Xml(Presentation.Main).Root.Element(Presentation.P + "sldIdLst"); } }
    public int Count { get { return List.Elements().Count(); } }

    public Slide Item(int index) {
      XElement id = List.Elements().ElementAt(index - 1);
      return new Slide(presentation, presentation.Target(Presentation.Main, (string)id.Attribute(Presentation.R + "id")));
    }

    /// <summary>Adds an empty slide on the deck's blank layout (or its first one) at the index.</summary>
    public Slide Add(int index, int layout) {
      // The layout argument is ignored, and the slide goes on the master's blank layout or else
      // its first one; PowerPoint builds the slide on the PpSlideLayout passed in.
      string master = presentation.MasterPart;
      List<string> layouts = presentation.Relationships(master).Root.Elements().Where(item => (string)item.Attribute("Type") == Presentation.RelationshipBase + "slideLayout")
        .Select(item => presentation.Target(master, (string)item.Attribute("Id"))).ToList();
      string chosen = layouts.FirstOrDefault(item => (string)presentation.Xml(item).Root.Attribute("type") == "blank") ?? layouts[0];
      string part = presentation.FreeName("ppt/slides/slide", ".xml");
      XNamespace p = Presentation.P, a = Presentation.A;
      presentation.SetXml(part, new XElement(p + "sld", new XAttribute(XNamespace.Xmlns + "a", a.NamespaceName), new XAttribute(XNamespace.Xmlns + "r", Presentation.R.NamespaceName), new XAttribute(XNamespace.Xmlns + "p", p.NamespaceName),
        new XElement(p + "cSld", new XElement(p + "spTree",
          new XElement(p + "nvGrpSpPr", new XElement(p + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")), new XElement(p + "cNvGrpSpPr"), new XElement(p + "nvPr")),
          new XElement(p + "grpSpPr"))),
        new XElement(p + "clrMapOvr", new XElement(a + "masterClrMapping"))));
      presentation.AddRelationship(part, Presentation.RelationshipBase + "slideLayout", "../" + chosen.Substring("ppt/".Length));
      presentation.SetContentType(part, "application/vnd.openxmlformats-officedocument.presentationml.slide+xml");
      string id = presentation.AddRelationship(Presentation.Main, Presentation.RelationshipBase + "slide", part.Substring("ppt/".Length));
      uint next = List.Elements().Select(item => (uint)item.Attribute("id")).DefaultIfEmpty(255u).Max() + 1;
      XElement entry = new XElement(p + "sldId", new XAttribute("id", next), new XAttribute(Presentation.R + "id", id));
      // An index beyond the end simply appends here, while PowerPoint rejects an index greater
      // than Count + 1.
      if (index - 1 < Count) List.Elements().ElementAt(index - 1).AddBeforeSelf(entry); else List.Add(entry);
      return new Slide(presentation, part);
    }
  }

  public sealed class Master {
    readonly Presentation presentation;
    readonly string part;
    internal Master(Presentation presentation, string part) { this.presentation = presentation; this.part = part; }
    public TextStyles TextStyles { get { return new TextStyles(presentation, presentation.Xml(part).Root.Element(Presentation.P + "txStyles")); } }
    public Theme Theme { get { return new Theme(presentation); } }
  }

  /// <summary>Item 1 is the default style, 2 the title style and 3 the body style (PpTextStyleType).</summary>
  public sealed class TextStyles {
    readonly Presentation presentation;
    readonly XElement styles;
    internal TextStyles(Presentation presentation, XElement styles) { this.presentation = presentation; this.styles = styles; }
    public TextStyle Item(int type) {
      return new TextStyle(presentation, styles?.Element(Presentation.P + (type == 2 ? "titleStyle" : type == 3 ? "bodyStyle" : "otherStyle")));
    }
  }

  public sealed class TextStyle {
    readonly Presentation presentation;
    readonly XElement style;
    internal TextStyle(Presentation presentation, XElement style) { this.presentation = presentation; this.style = style; }
    public TextStyle Levels { get { return this; } }
    public Level Item(int level) { return new Level(presentation, style?.Element(Presentation.A + ("lvl" + level + "pPr"))?.Element(Presentation.A + "defRPr")); }
  }

  /// <summary>A master style level's font gives the stored typefaces, theme references included.</summary>
  public sealed class Level {
    readonly Presentation presentation;
    readonly XElement properties;
    internal Level(Presentation presentation, XElement properties) { this.presentation = presentation; this.properties = properties; }
    internal XElement Properties { get { return properties; } }
    public Font Font { get { return new Font(presentation, properties == null ? new List<XElement>() : new List<XElement> { properties }, null, false); } }
  }

  public sealed class Theme {
    readonly Presentation presentation;
    internal Theme(Presentation presentation) { this.presentation = presentation; }
    public ThemeFontScheme ThemeFontScheme { get { return new ThemeFontScheme(presentation.ThemeFontScheme()); } }
  }

  public sealed class ThemeFontScheme {
    readonly XElement scheme;
    internal ThemeFontScheme(XElement scheme) { this.scheme = scheme; }
    public ThemeFonts MajorFont { get { return new ThemeFonts(scheme.Element(Presentation.A + "majorFont")); } }
    public ThemeFonts MinorFont { get { return new ThemeFonts(scheme.Element(Presentation.A + "minorFont")); } }
    public void Save(string path) { new XDocument(scheme).Save(path); }
  }

  /// <summary>Item 1 is Latin, 2 complex script and 3 East Asian (MsoFontLanguageIndex).</summary>
  public sealed class ThemeFonts {
    readonly XElement fonts;
    internal ThemeFonts(XElement fonts) { this.fonts = fonts; }
    public ThemeFont Item(int language) {
      XElement font = fonts.Element(Presentation.A + (language == 2 ? "cs" : language == 3 ? "ea" : "latin"));
      return new ThemeFont { Name = font == null ? "" : (string)font.Attribute("typeface") ?? "" };
    }
  }

  public sealed class ThemeFont { public string Name { get; set; } }
}

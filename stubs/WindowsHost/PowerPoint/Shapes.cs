/*
 * Stand-in for PowerPoint's slide, shape and text objects over the slide XML of a .pptx: names,
 * types (group 6, picture 13, placeholder 14, text box 17, other autoshapes 1), geometry in points
 * (EMU / 12700), text and fonts (a:latin, a:ea, a:cs typefaces, sz / 100, b). Copy puts the shapes
 * with their image parts on the clipboard through ole32 as a data object offering PowerPoint's
 * shape formats; Paste takes them back into another deck. Export draws a plain PNG preview: the
 * shapes' frames and text, not PowerPoint's renderer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Linq;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace WindowsHost.PowerPoint {
  public sealed class Slide {
    internal readonly Presentation Presentation;
    internal readonly string Part;
    internal Slide(Presentation presentation, string part) { Presentation = presentation; Part = part; }
    internal XElement Tree { get { return Presentation.Xml(Part).Root.Element(Presentation.P + "cSld").Element(Presentation.P + "spTree"); } }
    public Shapes Shapes { get { return new Shapes(this, Tree); } }

    public void Export(string path, string filter, int width, int height) {
      double scale = width / Presentation.PageSetup.SlideWidth;
      using (Bitmap bitmap = new Bitmap(width, height)) {
        using (Graphics graphics = Graphics.FromImage(bitmap)) {
          graphics.Clear(Color.White);
          foreach (XElement element in Tree.Descendants().Where(item => Shapes.Kinds.Contains(item.Name.LocalName) && item.Name.LocalName != "grpSp")) {
            Shape shape = new Shape(this, element);
            RectangleF frame = new RectangleF((float)(shape.Left * scale), (float)(shape.Top * scale), (float)(shape.Width * scale), (float)(shape.Height * scale));
            graphics.DrawRectangle(Pens.Gray, frame.X, frame.Y, frame.Width, frame.Height);
            if (shape.HasTextFrame == 0) continue;
            TextRange text = shape.TextFrame.TextRange;
            using (System.Drawing.Font font = new System.Drawing.Font(FontFamily.GenericSansSerif, (float)Math.Max(1, text.Font.Size * scale), GraphicsUnit.Pixel))
              graphics.DrawString(text.Text, font, Brushes.Black, frame);
          }
        }
        // The filter argument is ignored and the file is always a PNG, whereas PowerPoint writes
        // the graphic format that the filter names, such as JPG or PNG.
        bitmap.Save(path, ImageFormat.Png);
      }
    }
  }

  /// <summary>A slide's shape tree, or a group's members (GroupItems).</summary>
  public sealed class Shapes {
    internal static readonly string[] Kinds = { "sp", "pic", "grpSp", "cxnSp", "graphicFrame" };
    [DllImport("ole32.dll")] static extern int OleSetClipboard(IDataObject data);
    [DllImport("ole32.dll")] static extern int OleGetClipboard(out IDataObject data);
    readonly Slide slide;
    readonly XElement tree;
    internal Shapes(Slide slide, XElement tree) { this.slide = slide; this.tree = tree; }
    List<XElement> Members { get { return tree.Elements().Where(item => item.Name.Namespace == Presentation.P && Kinds.Contains(item.Name.LocalName)).ToList(); } }
    public int Count { get { return Members.Count; } }
    public Shape Item(int index) { return new Shape(slide, Members[index - 1]); }

    /// <summary>
    /// Each index goes through Convert.ToInt32, so passing a shape name throws here; PowerPoint's
    /// Shapes.Range also accepts names and arrays of names.
    /// </summary>
    public ShapeRange Range(object indices) {
      IEnumerable list = indices as IEnumerable ?? new[] { indices };
      return new ShapeRange(slide, list.Cast<object>().Select(index => Item(Convert.ToInt32(index))).ToList());
    }

    /// <summary>Puts the shapes, with source fonts written out and their related parts, on the clipboard.</summary>
    internal void Copy(List<Shape> shapes) {
      Presentation presentation = slide.Presentation;
      XElement clip = new XElement("clip", new XAttribute(XNamespace.Xmlns + "a", Presentation.A.NamespaceName), new XAttribute(XNamespace.Xmlns + "p", Presentation.P.NamespaceName), new XAttribute(XNamespace.Xmlns + "r", Presentation.R.NamespaceName));
      foreach (Shape shape in shapes) {
        XElement copy = new XElement(shape.Element);
        List<XElement> source = shape.Element.Descendants(Presentation.A + "r").ToList(), target = copy.Descendants(Presentation.A + "r").ToList();
        for (int index = 0; index < source.Count; index++) {
          Font from = TextRange.RunFont(presentation, source[index]), to = new Font(presentation, new List<XElement> { TextRange.Properties(target[index]) }, null, false);
          to.Name = from.Name; to.NameFarEast = from.NameFarEast; to.Size = from.Size;
        }
        clip.Add(copy);
        foreach (XAttribute reference in copy.DescendantsAndSelf().Attributes().Where(item => item.Name.Namespace == Presentation.R)) {
          if (clip.Elements("part").Any(item => (string)item.Attribute("id") == reference.Value)) continue;
          XElement relationship = presentation.Relationships(slide.Part).Root.Elements().First(item => (string)item.Attribute("Id") == reference.Value);
          XElement part = new XElement("part", new XAttribute("id", reference.Value), new XAttribute("type", (string)relationship.Attribute("Type")));
          if ((string)relationship.Attribute("TargetMode") == "External") part.Add(new XAttribute("external", (string)relationship.Attribute("Target")));
          else {
            string name = Presentation.Resolve(slide.Part, (string)relationship.Attribute("Target"));
            part.Add(new XAttribute("name", name), new XAttribute("contentType", presentation.ContentType(name)), Convert.ToBase64String(presentation.PartBytes(name)));
          }
          clip.Add(part);
        }
      }
      Marshal.ThrowExceptionForHR(OleSetClipboard(new ClipboardData(clip.ToString(SaveOptions.DisableFormatting))));
    }

    public ShapeRange Paste() {
      IDataObject data;
      Marshal.ThrowExceptionForHR(OleGetClipboard(out data));
      string payload = data == null ? null : ClipboardData.Read(data);
      if (payload == null) throw new COMException("Shapes.Paste : Invalid request.  Clipboard is empty or contains data which may not be pasted here.", unchecked((int)0x80048240));
      Presentation presentation = slide.Presentation;
      XElement clip = XElement.Parse(payload);
      Dictionary<string, string> ids = new Dictionary<string, string>();
      foreach (XElement part in clip.Elements("part")) {
        string type = (string)part.Attribute("type"), external = (string)part.Attribute("external");
        if (external != null) { ids[(string)part.Attribute("id")] = presentation.AddRelationship(slide.Part, type, external, "External"); continue; }
        string original = (string)part.Attribute("name"), folder = original.Substring(0, original.LastIndexOf('/') + 1);
        string name = presentation.FreeName(folder + System.IO.Path.GetFileNameWithoutExtension(original).TrimEnd("0123456789".ToCharArray()), System.IO.Path.GetExtension(original));
        presentation.SetPart(name, Convert.FromBase64String(part.Value));
        presentation.SetContentType(name, (string)part.Attribute("contentType"));
        ids[(string)part.Attribute("id")] = presentation.AddRelationship(slide.Part, type, "../" + name.Substring("ppt/".Length));
      }
      int next = slide.Tree.Descendants().Where(item => item.Name.LocalName == "cNvPr").Select(item => (int)item.Attribute("id")).DefaultIfEmpty(1).Max() + 1;
      List<Shape> pasted = new List<Shape>();
      foreach (XElement shape in clip.Elements().Where(item => item.Name.Namespace == Presentation.P)) {
        XElement copy = new XElement(shape);
        foreach (XAttribute reference in copy.DescendantsAndSelf().Attributes().Where(item => item.Name.Namespace == Presentation.R)) reference.Value = ids[reference.Value];
        foreach (XElement properties in copy.DescendantsAndSelf().Where(item => item.Name.LocalName == "cNvPr")) properties.SetAttributeValue("id", next++);
        tree.Add(copy);
        pasted.Add(new Shape(slide, copy));
      }
      return new ShapeRange(slide, pasted);
    }
  }

  public sealed class ShapeRange {
    readonly Slide slide;
    readonly List<Shape> shapes;
    internal ShapeRange(Slide slide, List<Shape> shapes) { this.slide = slide; this.shapes = shapes; }
    public int Count { get { return shapes.Count; } }
    public void Copy() { slide.Shapes.Copy(shapes); }
  }

  public sealed class Shape {
    readonly Slide slide;
    internal readonly XElement Element;
    internal Shape(Slide slide, XElement element) { this.slide = slide; Element = element; }
    XElement Properties { get { return Element.Elements().First(item => item.Name.LocalName.StartsWith("nv")).Elements().First(); } }
    public string Name { get { return (string)Properties.Attribute("name"); } }

    public int Type {
      get {
        switch (Element.Name.LocalName) {
          case "grpSp": return 6;
          case "pic": return 13;
          case "sp":
            XElement nonVisual = Element.Element(Presentation.P + "nvSpPr");
            if (nonVisual.Element(Presentation.P + "nvPr").Element(Presentation.P + "ph") != null) return 14;
            return (string)nonVisual.Element(Presentation.P + "cNvSpPr").Attribute("txBox") == "1" ? 17 : 1;
          // Connectors and graphic frames all give 1 here, while PowerPoint reports a graphic
          // frame by what it holds, for example msoTable or msoChart.
          default: return 1;
        }
      }
    }

    XElement Transform {
      get {
        XElement properties = Element.Element(Presentation.P + "spPr") ?? Element.Element(Presentation.P + "grpSpPr");
        return properties != null ? properties.Element(Presentation.A + "xfrm") : Element.Element(Presentation.P + "xfrm");
      }
    }

    /// <summary>
    /// A shape with no transform of its own, such as a placeholder placed by its layout, reads 0
    /// here and ignores sets; PowerPoint reports and moves the inherited position.
    /// </summary>
    double Get(string child, string name) { XElement transform = Transform; return transform == null ? 0 : (long)transform.Element(Presentation.A + child).Attribute(name) / 12700.0; }
    void Set(string child, string name, double value) { XElement transform = Transform; if (transform != null) transform.Element(Presentation.A + child).SetAttributeValue(name, (long)Math.Round(value * 12700)); }
    public double Left { get { return Get("off", "x"); } set { Set("off", "x", value); } }
    public double Top { get { return Get("off", "y"); } set { Set("off", "y", value); } }
    public double Width { get { return Get("ext", "cx"); } set { Set("ext", "cx", value); } }
    public double Height { get { return Get("ext", "cy"); } set { Set("ext", "cy", value); } }

    public int HasTextFrame { get { return Element.Element(Presentation.P + "txBody") != null ? -1 : 0; } }
    public TextFrame TextFrame { get { return new TextFrame(slide.Presentation, Element.Element(Presentation.P + "txBody")); } }
    public Shapes GroupItems { get { return new Shapes(slide, Element); } }
  }

  public sealed class TextFrame {
    readonly Presentation presentation;
    readonly XElement body;
    internal TextFrame(Presentation presentation, XElement body) { this.presentation = presentation; this.body = body; }
    public TextRange TextRange { get { return new TextRange(presentation, body, body.Descendants(Presentation.A + "r").ToList()); } }
    public int HasText { get { return TextRange.Text.Length > 0 ? -1 : 0; } }
  }

  public sealed class TextRange {
    readonly Presentation presentation;
    readonly XElement body;
    readonly List<XElement> runs;
    internal TextRange(Presentation presentation, XElement body, List<XElement> runs) { this.presentation = presentation; this.body = body; this.runs = runs; }

    public string Text {
      get {
        // Only a:r runs and line breaks count, so field text such as a slide number is left out;
        // PowerPoint's Text includes it.
        return string.Join("\r", body.Elements(Presentation.A + "p").Select(paragraph => string.Concat(paragraph.Elements()
          .Where(item => runs.Contains(item) || item.Name.LocalName == "br").Select(item => item.Name.LocalName == "br" ? "\v" : (string)item.Element(Presentation.A + "t")))));
      }
    }

    public Font Font { get { return new Font(presentation, runs.Select(Properties).ToList(), Inherited(presentation, body), true); } }

    /// <summary>The runs that hold characters start to start + length - 1 (1-based).</summary>
    public TextRange Characters(int start, int length) {
      // Whole runs are kept, so reading or setting the font of a few characters reaches every
      // character of the runs they touch; PowerPoint's range covers exactly the requested
      // characters.
      List<XElement> chosen = new List<XElement>();
      int position = 1;
      foreach (XElement run in runs) {
        int end = position + ((string)run.Element(Presentation.A + "t") ?? "").Length;
        if (end > start && position < start + length) chosen.Add(run);
        position = end;
      }
      return new TextRange(presentation, body, chosen);
    }

    internal static XElement Properties(XElement run) {
      XElement properties = run.Element(Presentation.A + "rPr");
      if (properties == null) run.AddFirst(properties = new XElement(Presentation.A + "rPr"));
      return properties;
    }

    internal static Font RunFont(Presentation presentation, XElement run) { return new Font(presentation, new List<XElement> { Properties(run) }, Inherited(presentation, run.Parent.Parent), true); }

    /// <summary>The master style a shape's text falls back to: title, body (placeholders) or other text.</summary>
    static XElement Inherited(Presentation presentation, XElement body) {
      XElement placeholder = body.Parent.Descendants(Presentation.P + "ph").FirstOrDefault();
      string type = placeholder == null ? null : (string)placeholder.Attribute("type");
      int style = placeholder == null ? 1 : type == "title" || type == "ctrTitle" ? 2 : 3;
      // Only level 1 of the master's title, body or other style is used, and the layout and the
      // paragraph's indent level are skipped; PowerPoint resolves through the layout placeholder
      // and the paragraph's level.
      return presentation.SlideMaster.TextStyles.Item(style).Levels.Item(1).Properties;
    }
  }

  /// <summary>Reads from the first run and writes to every run of its range.</summary>
  public sealed class Font {
    static readonly string[] Order = { "latin", "ea", "cs", "sym", "hlinkClick", "hlinkMouseOver", "rtl", "extLst" };
    readonly Presentation presentation;
    readonly List<XElement> properties;
    readonly XElement inherited;
    readonly bool resolve;
    internal Font(Presentation presentation, List<XElement> properties, XElement inherited, bool resolve) {
      this.presentation = presentation; this.properties = properties; this.inherited = inherited; this.resolve = resolve;
    }

    string Value(Func<XElement, string> read) {
      string value = properties.Count > 0 ? read(properties[0]) : null;
      return value ?? (inherited == null ? null : read(inherited));
    }

    string Typeface(string script) {
      string value = Value(item => item.Element(Presentation.A + script) == null ? null : (string)item.Element(Presentation.A + script).Attribute("typeface")) ?? "";
      return resolve ? presentation.ThemeTypeface(value) : value;
    }

    void SetTypeface(string script, string value) {
      foreach (XElement item in properties) {
        XElement font = item.Element(Presentation.A + script);
        if (font == null) {
          font = new XElement(Presentation.A + script);
          XElement later = item.Elements().FirstOrDefault(child => Array.IndexOf(Order, child.Name.LocalName) > Array.IndexOf(Order, script));
          if (later != null) later.AddBeforeSelf(font); else item.Add(font);
        }
        font.SetAttributeValue("typeface", value);
      }
    }

    public string Name { get { return Typeface("latin"); } set { SetTypeface("latin", value); } }
    public string NameAscii { get { return Typeface("latin"); } set { SetTypeface("latin", value); } }
    public string NameFarEast { get { return Typeface("ea"); } set { SetTypeface("ea", value); } }
    public string NameComplexScript { get { return Typeface("cs"); } set { SetTypeface("cs", value); } }

    public double Size {
      // When neither the run nor that master level sets sz, the size is fixed at 18 points;
      // PowerPoint reports the effective size taken from the layout and master.
      get { string value = Value(item => (string)item.Attribute("sz")); return value == null ? 18 : int.Parse(value) / 100.0; }
      set { foreach (XElement item in properties) item.SetAttributeValue("sz", (int)Math.Round(value * 100)); }
    }

    public int Bold {
      get { string value = Value(item => (string)item.Attribute("b")); return value == "1" || value == "true" ? -1 : 0; }
      set { foreach (XElement item in properties) item.SetAttributeValue("b", value != 0 ? "1" : "0"); }
    }
  }

  /// <summary>The clipboard data object of copied shapes, offered under PowerPoint's shape formats.</summary>
  [ComVisible(true)]
  public sealed class ClipboardData : IDataObject {
    static readonly string[] Formats = { "PowerPoint 12.0 Internal Shapes", "PowerPoint 14.0 Internal Shapes", "PowerPoint 15.0 Internal Shapes", "PowerPoint 16.0 Internal Shapes" };
    const int InvalidFormat = unchecked((int)0x80040064), AdviseNotSupported = unchecked((int)0x80040003);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
    readonly string payload;
    readonly HashSet<short> formats;
    internal ClipboardData(string payload) { this.payload = payload; formats = new HashSet<short>(Formats.Select(name => (short)RegisterClipboardFormat(name))); }

    internal static string Read(IDataObject data) {
      FORMATETC format = new FORMATETC { cfFormat = (short)RegisterClipboardFormat(Formats[3]), dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };
      if (data.QueryGetData(ref format) != 0) return null;
      STGMEDIUM medium;
      data.GetData(ref format, out medium);
      try { return Marshal.PtrToStringUni(medium.unionmember); } finally { Marshal.FreeHGlobal(medium.unionmember); }
    }

    public int QueryGetData(ref FORMATETC format) { return formats.Contains(format.cfFormat) && (format.tymed & TYMED.TYMED_HGLOBAL) != 0 ? 0 : InvalidFormat; }

    public void GetData(ref FORMATETC format, out STGMEDIUM medium) {
      if (QueryGetData(ref format) != 0) throw new COMException("Invalid FORMATETC structure.", InvalidFormat);
      medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = Marshal.StringToHGlobalUni(payload) };
    }

    public int DAdvise(ref FORMATETC format, ADVF flags, IAdviseSink sink, out int connection) { connection = 0; return AdviseNotSupported; }
    public void DUnadvise(int connection) { throw new COMException("Advise is not supported.", AdviseNotSupported); }
    public int EnumDAdvise(out IEnumSTATDATA advises) { advises = null; return AdviseNotSupported; }
    public IEnumFORMATETC EnumFormatEtc(DATADIR direction) { throw new NotImplementedException(); }
    public int GetCanonicalFormatEtc(ref FORMATETC format, out FORMATETC canonical) { canonical = format; return 0x00040130; }
    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) { throw new NotImplementedException(); }
    public void SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release) { throw new NotImplementedException(); }
  }
}

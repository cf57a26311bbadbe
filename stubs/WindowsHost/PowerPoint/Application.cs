/*
 * Stand-in for desktop PowerPoint's automation objects, reached here through the launcher's COM
 * activation: the application with its presentations, windows and settings. It has only the
 * members ProcessStudioClipboard calls. One application runs at a time, as in PowerPoint:
 * GetActiveObject returns it until Quit. Decks opened by the program are windowless; a deck the
 * shell opens gets a window and becomes the active presentation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WindowsHost.PowerPoint {
  public sealed class Application {
    internal static Application Running;
    public Application() { Running = this; Presentations = new Presentations(); }
    public Presentations Presentations { get; private set; }
    public int AutomationSecurity { get; set; } = 1;
    public int DisplayAlerts { get; set; } = 2;

    public Presentation ActivePresentation {
      get {
        Presentation active = Presentations.Items.FindLast(item => item.Window != null);
        if (active == null) throw new COMException("Application (unknown member) : Invalid request.  There is no active presentation.", unchecked((int)0x80048240));
        return active;
      }
    }

    public DocumentWindow ActiveWindow { get { return ActivePresentation.Window; } }

    public void Quit() { if (Running == this) Running = null; }
  }

  public sealed class Presentations {
    internal readonly List<Presentation> Items = new List<Presentation>();
    public int Count { get { return Items.Count; } }

    public Presentation Open(string path, int readOnly = 0, int untitled = 0, int withWindow = -1) { return Keep(Presentation.Load(Path.GetFullPath(path), this), withWindow); }
    public Presentation Add(int withWindow = -1) { return Keep(Presentation.Blank(this), withWindow); }

    Presentation Keep(Presentation presentation, int withWindow) {
      if (withWindow != 0) presentation.Window = new DocumentWindow();
      Items.Add(presentation);
      return presentation;
    }
  }

  public sealed class DocumentWindow {
    public Selection Selection { get; } = new Selection();
    public void Activate() { }
  }

  /// <summary>Nothing is selected in a stand-in window (ppSelectionNone).</summary>
  public sealed class Selection {
    public int Type { get { return 0; } }
  }
}

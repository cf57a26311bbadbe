/*
 * Copies the shapes on the clipboard into a hidden PowerPoint deck and returns that deck as JSON.
 * The deck is saved to a temporary .pptx file, which is checked and then Base64-encoded.
 * HasOfficeShapes works as a cheap pre-check before any COM work starts. The stage string names
 * the current step, so that a failure comes back as one InvalidOperationException that carries
 * that step's name. The finally block undoes every COM and file side effect in reverse order,
 * whether the import worked or failed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
public static class ProcessStudioPptImport {
    const int MsoFalse = 0;
    const int PpLayoutBlank = 12;
    const int PpSaveAsOpenXMLPresentation = 24;
    [DllImport("ole32.dll")] static extern int OleInitialize(IntPtr value);
    [DllImport("ole32.dll")] static extern void OleUninitialize();
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    public static bool HasOfficeShapes() {
        var names = new string[] { "PowerPoint 12.0 Internal Shapes", "PowerPoint 14.0 Internal Shapes", "PowerPoint 15.0 Internal Shapes", "PowerPoint 16.0 Internal Shapes", "Art::GVML ClipFormat" };
        // RegisterClipboardFormat returns the id that already exists for a registered name, so
        // this loop only looks up ids. It returns true on the first format that is present.
        foreach (var name in names) if (IsClipboardFormatAvailable(RegisterClipboardFormat(name))) return true;
        return false;
    }
    /// <summary>
    /// Failures here are swallowed, so that one bad release cannot stop the cleanup steps that come
    /// after it.
    /// </summary>
    static void Release(object value) { if(value != null && Marshal.IsComObject(value)) try { Marshal.ReleaseComObject(value); } catch {} }
    public static string CopyFromClipboardJson(string request) {
        if(Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new InvalidOperationException("STA mode is required.");
        if(!ProcessStudioNative.PowerPointAvailable) throw new InvalidOperationException("Windows PowerPoint is required.");
        // A null request passes this check. Only requests longer than 4096 characters are
        // rejected.
        if(request != null && request.Length > 4096) throw new InvalidDataException("Import request is too large.");
        if(!HasOfficeShapes()) throw new InvalidOperationException("PowerPoint에서 도형을 선택하고 Ctrl+C로 복사한 뒤 다시 붙여넣으세요.");
        // This call sits outside the try. If OLE fails to start, the finally block never runs, and
        // OleUninitialize is not called for a start that never happened.
        Marshal.ThrowExceptionForHR(OleInitialize(IntPtr.Zero));
        // The finally block closes the temporary deck and sets Saved first, so that Close does not
        // prompt. It then brings the user's window back to the front. It quits PowerPoint only
        // when this method started it and no decks are left open.
        dynamic app = null, presentation = null, slide = null, pasted = null, activeWindow = null; bool startedPowerPoint = false;
        string stage = "PowerPoint clipboard import";
        string path = Path.Combine(Path.GetTempPath(), "process-studio-import-" + Guid.NewGuid().ToString("N") + ".pptx");
        try {
            // A running PowerPoint is reused. When none is running, a new instance is created and
            // startedPowerPoint is set.
            try { app = Marshal.GetActiveObject("PowerPoint.Application"); }
            catch(COMException) { app = Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application")); startedPowerPoint = true; }
            double sourceWidth = 960, sourceHeight = 540;
            // If no presentation is open, or any of these property reads fails, the size stays at
            // the 960×540 default.
            try { activeWindow = app.ActiveWindow; dynamic sourcePresentation = app.ActivePresentation; sourceWidth = (double)sourcePresentation.PageSetup.SlideWidth; sourceHeight = (double)sourcePresentation.PageSetup.SlideHeight; Release(sourcePresentation); } catch {}
            // Sizes outside 72–4032 points fall back to the default. For example, a width of 50
            // resets both width and height.
            if(sourceWidth < 72 || sourceWidth > 4032 || sourceHeight < 72 || sourceHeight > 4032) { sourceWidth = 960; sourceHeight = 540; }
            stage = "Temporary presentation";
            presentation = app.Presentations.Add(MsoFalse);
            presentation.PageSetup.SlideWidth = sourceWidth;
            presentation.PageSetup.SlideHeight = sourceHeight;
            slide = presentation.Slides.Add(1, PpLayoutBlank);
            stage = "Native clipboard paste";
            COMException pasteError = null;
            // A paste is tried up to 25 times, 100 ms apart, which is about 2.5 s in total. Only
            // COMException leads to a retry, and the last one is rethrown.
            for(int attempt = 0; attempt < 25; attempt++) { try { pasted = slide.Shapes.Paste(); pasteError = null; break; } catch(COMException ex) { pasteError = ex; Thread.Sleep(100); } }
            if(pasteError != null) throw pasteError;
            // The slide was added blank, so this count should be just the pasted objects.
            int pastedCount = (int)slide.Shapes.Count;
            if(pastedCount < 1 || pastedCount > 2000) throw new InvalidDataException("Import a selection containing 1 to 2,000 PowerPoint objects.");
            stage = "PowerPoint file capture";
            presentation.SaveAs(path, PpSaveAsOpenXMLPresentation);
            byte[] bytes = File.ReadAllBytes(path);
            ProcessStudioNative.Validate(bytes);
            var js=new JavaScriptSerializer{MaxJsonLength=48*1024*1024};
            // The clipboard sequence number is read after the paste, so a caller can compare it
            // later to see whether the clipboard changed.
            return js.Serialize(new { ok=true, pptx=Convert.ToBase64String(bytes), width=sourceWidth, height=sourceHeight, shapes=pastedCount, clipboardSequence=GetClipboardSequenceNumber() });
        } catch(Exception exception) { throw new InvalidOperationException(stage + ": " + exception.Message, exception); }
        finally { Release(pasted); Release(slide); if(presentation != null) try { presentation.Saved=-1; presentation.Close(); } catch {} Release(presentation); if(activeWindow != null) try { activeWindow.Activate(); } catch {} Release(activeWindow); if(startedPowerPoint && app != null) try { if(app.Presentations.Count == 0) app.Quit(); } catch {} Release(app); try { if(File.Exists(path)) File.Delete(path); } catch {} OleUninitialize(); }
    }
}

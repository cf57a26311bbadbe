/*
 * Copies every shape on the first slide of a presentation, given as bytes, onto the clipboard as
 * PowerPoint's own data, and returns a JSON summary. CopyBytes writes the bytes to a temp .pptx
 * and opens it in a running or newly started PowerPoint. It can apply destination fonts, then
 * copies the shapes and re-posts the copied data object through OLE so it outlives the closed
 * source. In self-test mode it first saves the current clipboard, pastes into a fresh presentation
 * to compare shape count and metrics, and restores the saved clipboard at the end.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

public static partial class ProcessStudioNative
{
    /// <summary>
    /// Must run on an STA thread. With fontMode "destination", fonts from DestinationFonts are
    /// applied before copying; any other value keeps source fonts and reports the first concrete
    /// text font found. Any failure is rethrown as InvalidOperationException, prefixed with the
    /// current stage name.
    /// </summary>
    static string CopyBytes(byte[] bytes, bool selfTest, string fontMode = "source")
    {
        if(Thread.CurrentThread.GetApartmentState()!=ApartmentState.STA)
            throw new InvalidOperationException("Start the bridge using start.cmd (STA mode).");
        if(!PowerPointAvailable)
            throw new InvalidOperationException("Windows desktop PowerPoint is required.");
        Validate(bytes);

        // Paired with OleUninitialize as the last step of the finally block.
        OleInitialize(IntPtr.Zero);
        System.Runtime.InteropServices.ComTypes.IDataObject original=null,copied=null;
        IOleMessageFilter oldFilter=null;
        // Kept alive by GC.KeepAlive until after the previous filter is registered again.
        var newFilter=new BusyMessageFilter();
        bool filterRegistered=false,savedInitial=false;
        FontChoice chosenFont=null;
        string chosenDisplay="";
        dynamic app=null,presentation=null,testPresentation=null,originalWindow=null;
        bool createdApp=false;
        // Stage label updated before each step; the catch block prefixes the error message with
        // it.
        string stage="PowerPoint activation";
        // A fresh GUID per call keeps concurrent calls from sharing a temp file.
        string tempPath=Path.Combine(Path.GetTempPath(),"process-studio-"+Guid.NewGuid().ToString("N")+".pptx");
        try
        {
            Marshal.ThrowExceptionForHR(CoRegisterMessageFilter(newFilter,out oldFilter));
            filterRegistered=true;
            // savedInitial records that the read succeeded, so finally restores the saved
            // clipboard even when it was null.
            if(selfTest){original=ReadClipboard();savedInitial=true;}
            File.WriteAllBytes(tempPath,bytes);
            // createdApp records that this call started PowerPoint, so finally may quit that
            // instance.
            try{app=Marshal.GetActiveObject("PowerPoint.Application");}
            catch(COMException){app=Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application"));createdApp=true;}
            // Saved so it can be reactivated later; ignored when PowerPoint has no window.
            try{ originalWindow=app.ActiveWindow; }catch{}
            if(fontMode=="destination"){
                stage="Destination font";
                chosenFont=DestinationFonts(app);
                chosenDisplay=chosenFont.Display;
            }
            stage="PPTX open";
            // Opened read-only and without a window.
            presentation=app.Presentations.Open(tempPath,-1,0,0);
            dynamic slide=presentation.Slides.Item(1);
            stage="Shape read";
            int shapeCount=(int)slide.Shapes.Count;
            if(shapeCount==0) throw new InvalidDataException("There are no shapes to copy.");
            double width=(double)presentation.PageSetup.SlideWidth;
            double height=(double)presentation.PageSetup.SlideHeight;
            // Captured before any font is applied; VerifyMetrics later receives chosenFont along
            // with these.
            dynamic sourceMetrics=selfTest?CaptureMetrics(slide.Shapes):null;
            if(chosenFont!=null)for(int i=1;i<=shapeCount;i++)ApplyDestinationFont(slide.Shapes.Item(i),chosenFont);
            // The first shape with non-blank text supplies the reported font; if the whole-range
            // value is not concrete, the first character's font is tried.
            if(chosenFont==null)for(int i=1;i<=shapeCount;i++){
                dynamic shape=slide.Shapes.Item(i);
                if((int)shape.HasTextFrame!=0&&!String.IsNullOrWhiteSpace((string)shape.TextFrame.TextRange.Text)){
                    chosenDisplay=FontValue(shape.TextFrame.TextRange.Font,0);
                    if(!ConcreteFont(chosenDisplay)){
                        chosenDisplay=FontValue(shape.TextFrame.TextRange.Characters(1,1).Font,1);
                    }
                    break;
                }
            }
            // Last fallback: the first text shape with a concrete Latin font, reusing
            // sourceMetrics in self-test to avoid a second capture.
            if(chosenFont==null && !ConcreteFont(chosenDisplay)){
                List<ShapeMetric> metrics=sourceMetrics??CaptureMetrics(slide.Shapes);
                var concrete=metrics.Find(item=>item.HasText&&ConcreteFont(item.Latin));
                if(concrete!=null)chosenDisplay=concrete.Latin;
            }
            stage="Native clipboard copy";
            Exception lastCopyError=null;
            // 1-based indices for all shapes, so Range copies them together; 3 shapes give
            // {1,2,3}.
            object[] copyRange=new object[shapeCount]; for(int i=0;i<shapeCount;i++) copyRange[i]=i+1;
            // Up to four attempts 150 ms apart; only the last error is rethrown.
            for(int copyAttempt=0;copyAttempt<4;copyAttempt++)
            {
                try{ slide.Shapes.Range(copyRange).Copy(); lastCopyError=null; break; }
                catch(Exception retryError){ lastCopyError=retryError; Thread.Sleep(150); }
            }
            if(lastCopyError!=null) throw lastCopyError;
            // Width fixed at 1600 px with the slide's aspect kept: a 960 x 540 slide gives
            // 1600*540/960 = 900.
            if(selfTest && !String.IsNullOrEmpty(PreviewPath))
                slide.Export(PreviewPath,"PNG",1600,(int)Math.Round(1600*height/width));

            stage="Clipboard read";
            Thread.Sleep(75);
            copied=ReadClipboard();
            stage="Clipboard owner transfer";
            // Re-posting the data object and flushing it makes the clipboard content stay
            // available after the source presentation closes below.
            Marshal.ThrowExceptionForHR(ClipboardCall(()=>OleSetClipboard(copied)));
            stage="Clipboard persistence";
            Marshal.ThrowExceptionForHR(ClipboardCall(()=>OleFlushClipboard()));
            Marshal.FinalReleaseComObject(slide);
            // Marked saved so Close does not prompt; nulling it stops finally from closing it
            // again.
            presentation.Saved=-1;
            presentation.Close();
            Marshal.FinalReleaseComObject(presentation);
            presentation=null;
            bool pasteVerified=false;
        if(selfTest)
        {
            stage="Paste after source close";
            testPresentation=app.Presentations.Add(0);
            testPresentation.PageSetup.SlideWidth=TestSlideWidth;
            testPresentation.PageSetup.SlideHeight=TestSlideHeight;
            dynamic testSlide=testPresentation.Slides.Add(1,12);
            dynamic pastedRange=null;
            Exception pasteError=null;
            // Up to 20 paste attempts 100 ms apart; only COMException is retried.
            for(int i=0;i<20;i++)
            {
                try
                {
                    pastedRange=testSlide.Shapes.Paste();
                    pasteError=null;
                    break;
                }
                catch(COMException retryError){ pasteError=retryError; Thread.Sleep(100); }
            }
            if(pasteError!=null) throw pasteError;
            dynamic pastedShapes=testSlide.Shapes;
            // Top-level pasted shapes must equal the source count, or the copy is reported as
            // changed.
            if((int)pastedShapes.Count!=shapeCount)
                throw new InvalidOperationException("Native paste root shape count changed: expected "+shapeCount+", actual "+(int)pastedShapes.Count+".");
            VerifyMetrics(sourceMetrics,CaptureMetrics(pastedShapes),chosenFont);
            pasteVerified=true;
            Marshal.ReleaseComObject(pastedShapes);
            Marshal.FinalReleaseComObject(pastedRange);
            Marshal.FinalReleaseComObject(testSlide);
        }

            // sourceClosedBeforePaste and fontVerified are true only in self-test; fontLatin and
            // fontEastAsian fall back to chosenDisplay without a destination font.
            return Json(new {
                ok=true,
                native=true,
                shapes=shapeCount,
                width=width,height=height,
                pasteVerified=pasteVerified,
                sourceClosedBeforePaste=selfTest,
                fontMode=fontMode,
                fontUsed=chosenDisplay,
                fontVerified=selfTest,
                fontLatin=chosenFont==null?chosenDisplay:chosenFont.Latin,
                fontEastAsian=chosenFont==null?chosenDisplay:chosenFont.EastAsian
            });
        }
        catch(Exception error)
        {
            throw new InvalidOperationException(stage+": "+error.Message,error);
        }
        finally
        {
            // Each cleanup step has its own try, so one failure does not skip the rest.
            if(testPresentation!=null)
            {
                try{ testPresentation.Saved=-1; testPresentation.Close(); }catch{}
                try{ Marshal.FinalReleaseComObject(testPresentation); }catch{}
            }
            if(presentation!=null)
            {
                try{ presentation.Saved=-1; presentation.Close(); }catch{}
                try{ Marshal.FinalReleaseComObject(presentation); }catch{}
            }
            // Puts back the clipboard saved at the start; flushing happens only when there was
            // data.
            if(selfTest && savedInitial)
            {
                try
                {
                    ClipboardCall(()=>OleSetClipboard(original));
                    if(original!=null) ClipboardCall(()=>OleFlushClipboard());
                }catch{}
            }
            if(copied!=null)
            {
                try{ Marshal.ReleaseComObject(copied); }catch{}
            }
            if(original!=null)
            {
                try{ Marshal.ReleaseComObject(original); }catch{}
            }
            if(originalWindow!=null)
            {
                try{ originalWindow.Activate(); }catch{}
                try{ Marshal.ReleaseComObject(originalWindow); }catch{}
            }
            if(app!=null)
            {
                // Quits only an instance this call started, and only when no presentations remain
                // open.
                try{ if(createdApp && (int)app.Presentations.Count==0) app.Quit(); }catch{}
                try{ Marshal.ReleaseComObject(app); }catch{}
            }
            try{ File.Delete(tempPath); }catch{}
            // The previous filter is restored before OLE is uninitialized.
            if(filterRegistered){try{IOleMessageFilter ignored;CoRegisterMessageFilter(oldFilter,out ignored);}catch{}}
            GC.KeepAlive(newFilter);  OleUninitialize();
        }
    }
}

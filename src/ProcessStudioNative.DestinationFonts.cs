/*
 * Finds the body font faces of the PowerPoint presentation active in the given application object
 * and returns them as a FontChoice. Latin and East Asian faces are tried from the selection's
 * font, then the master text style, then ThemeFont. ResolveFont and ConcreteFont decide when a
 * value is usable. Missing East Asian or complex faces fall back to the Latin face, so only a
 * missing Latin face is an error.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

public static partial class ProcessStudioNative {
  private static FontChoice DestinationFonts(dynamic app) {
    dynamic activePresentation=null, font=null, masterFont=null;
    string origin="body";
    // Makes up to 20 attempts with 100 ms pauses, about two seconds in all, before giving up.
    for(int attempt=0; attempt<20 && activePresentation==null; attempt++) {
      // COM errors for which ComBusy returns true are rethrown; every other failure is swallowed
      // and retried.
      try { activePresentation=app.ActivePresentation; }
      catch(COMException ex) { if(ComBusy(ex)) throw; }
      catch {}
      if(activePresentation==null) Thread.Sleep(100);
    }
    if(activePresentation==null) throw new InvalidOperationException("먼저 글꼴을 가져올 대상 PowerPoint 프레젠테이션을 열어 주세요.");
    try {
      dynamic selection=app.ActiveWindow.Selection;
      // Type 3 is ppSelectionText, type 2 is ppSelectionShapes.
      if((int)selection.Type==3) {
        font=selection.TextRange.Font; origin="selection";
      } else if((int)selection.Type==2 && (int)selection.ShapeRange.Count>0
               && (int)selection.ShapeRange.Item(1).HasTextFrame!=0) {
        font=selection.ShapeRange.Item(1).TextFrame.TextRange.Font;
        origin="selection";
      }
    } catch(COMException ex) { if(ComBusy(ex)) throw; }
    catch {}
    try {
      // This lookup failing leaves masterFont null, so the master step is skipped.
      masterFont=activePresentation.SlideMaster.TextStyles.Item(3).Levels.Item(1).Font;
    } catch(COMException ex) { if(ComBusy(ex)) throw; }
    catch {}
    // Origin stays "selection" even when later faces come from the master or the theme.
    FontChoice result=new FontChoice{ Origin=origin };
    string raw=font!=null?FontValue(font,1):"";
    // An empty value at index 1 falls back to index 0 of the same font.
    if(string.IsNullOrEmpty(raw) && font!=null) raw=FontValue(font,0);
    result.Latin=!string.IsNullOrEmpty(raw)?ResolveFont(raw,activePresentation,1):"";
    if(!ConcreteFont(result.Latin) && masterFont!=null) {
      raw=FontValue(masterFont,1);
      if(string.IsNullOrEmpty(raw)) raw=FontValue(masterFont,0);
      result.Latin=ResolveFont(raw,activePresentation,1);
    }
    if(!ConcreteFont(result.Latin)) result.Latin=ThemeFont(activePresentation,false,1);
    raw=font!=null?FontValue(font,3):"";
    // A concrete selection value is kept unresolved; only a non-concrete one goes through
    // ResolveFont.
    result.EastAsian=ConcreteFont(raw)?raw:"";
    if(!ConcreteFont(result.EastAsian) && !string.IsNullOrEmpty(raw))
      result.EastAsian=ResolveFont(raw,activePresentation,3);
    if(!ConcreteFont(result.EastAsian) && masterFont!=null) {
      raw=FontValue(masterFont,3);
      result.EastAsian=ResolveFont(raw,activePresentation,3);
    }
    if(!ConcreteFont(result.EastAsian)) result.EastAsian=ThemeFont(activePresentation,false,3);
    raw=font!=null?FontValue(font,2):"";
    // The complex face is read from the selection only, with no master or theme step.
    result.Complex=ResolveFont(raw,activePresentation,2);
    if(!ConcreteFont(result.Latin))
      throw new InvalidOperationException("대상 PowerPoint의 본문 글꼴을 읽지 못했습니다. 텍스트를 선택한 뒤 다시 복사해 주세요.");
    if(!ConcreteFont(result.EastAsian)) result.EastAsian=result.Latin;
    if(!ConcreteFont(result.Complex)) result.Complex=result.Latin;
    return result;
  }
}

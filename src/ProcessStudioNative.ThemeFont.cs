/*
 * Resolves a theme font reference to a font name for a presentation. ResolveFont returns names
 * that ConcreteFont accepts unchanged, otherwise picks major or minor font and a language slot for
 * ThemeFont, which tries late-bound COM first, then the saved font-scheme XML, returning "" if
 * neither yields a name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

public static partial class ProcessStudioNative
{
  private static string ThemeFont(object presentation,bool major,int language)
  {
    // COM errors for which ComBusy is true propagate; any other failure, or a name ConcreteFont
    // rejects, falls through to the XML route.
    try{dynamic p=presentation;string f=(string)(major?p.SlideMaster.Theme.ThemeFontScheme.MajorFont:p.SlideMaster.Theme.ThemeFontScheme.MinorFont).Item(language).Name;if(ConcreteFont(f))return f;}catch(COMException ex){if(ComBusy(ex))throw;}catch{}
    // A new GUID per call keeps concurrent calls from sharing a file, which finally deletes.
    string file=Path.Combine(Path.GetTempPath(),"process-studio-fonts-"+Guid.NewGuid().ToString("N")+".xml");
    try{
      dynamic p=presentation;p.SlideMaster.Theme.ThemeFontScheme.Save(file);XmlDocument d=new XmlDocument{XmlResolver=null};
      using(XmlReader r=XmlReader.Create(file,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))d.Load(r);
      XmlNode font=d.SelectSingleNode("//*[local-name()='"+(major?"majorFont":"minorFont")+"']");
      if(font==null)return "";
      // Language 1 maps to latin, 3 to ea, anything else (including 2) to cs.
      string script=language==1?"latin":language==3?"ea":"cs";
      XmlNode part=font.SelectSingleNode("*[local-name()='"+script+"']");
      string f=part==null||part.Attributes["typeface"]==null?"":part.Attributes["typeface"].Value;
      if(ConcreteFont(f))return f;
      // Language 3 then tries script entries Hang, Jpan, Hans, Hant in order, returning the first
      // accepted typeface.
      if(language==3)foreach(string name in new[]{"Hang","Jpan","Hans","Hant"}){part=font.SelectSingleNode("*[local-name()='font' and @script='"+name+"']");f=part==null||part.Attributes["typeface"]==null?"":part.Attributes["typeface"].Value;if(ConcreteFont(f))return f;}
    }catch(COMException ex){if(ComBusy(ex))throw;}catch{}finally{try{File.Delete(file);}catch{}}
    return "";
  }
  private static string ResolveFont(string value,object presentation,int language)
  {
    if(ConcreteFont(value))return value;
    bool major=(value??"").StartsWith("+mj",StringComparison.OrdinalIgnoreCase);
    // Example: "+mn-ea" gives minor font with language 3, while "+mj-lt" gives major font with the
    // caller's language.
    int themeLanguage=(value??"").EndsWith("-ea",StringComparison.OrdinalIgnoreCase)?3:(value??"").EndsWith("-cs",StringComparison.OrdinalIgnoreCase)?2:language;
    return ThemeFont(presentation,major,themeLanguage);
  }
}

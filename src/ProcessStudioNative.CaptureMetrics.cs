/*
 * Recursively walks a COM shape collection into ShapeMetric records keyed by newline-joined name
 * paths, adding font details for shapes with text; group members are listed before their group.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

public static partial class ProcessStudioNative {
    private static List<ShapeMetric> CaptureMetrics(dynamic shapes, string parent = "") {
        List<ShapeMetric> list=new List<ShapeMetric>();
        // The collection is indexed from 1 through Count inclusive.
        for (int index=1; index <= (int)shapes.Count; index++) {
            dynamic shape=shapes.Item(index);
            string name=(string)shape.Name;
            // A top-level "Title" gets key "\nTitle"; inside group "G" it becomes "\nG\nTitle". A
            // sibling that repeats a name adds its index, so a second "Title" at 3 is "\nTitle\n#3".
            string key=parent+"\n"+name;
            if(list.Exists(item=>item.Key==key)) key+="\n#"+index;
            ShapeMetric m=new ShapeMetric { Key=key, Name=name, X=shape.Left, Y=shape.Top, W=shape.Width, H=shape.Height, Type=(int)shape.Type };
            if (m.Type == 6) {
                // Type 6 is walked as a group, with its members keyed under this shape's key.
                list.AddRange(CaptureMetrics(shape.GroupItems, key));
            } else {
                // Any nonzero value counts as true for both flags.
                if ((int)shape.HasTextFrame != 0 && (int)shape.TextFrame.HasText != 0) {
                    dynamic font=shape.TextFrame.TextRange.Font;
                    m.HasText=true;
                    m.Size=font.Size;
                    m.Bold=(int)font.Bold;
                    m.Latin=FontValue(font, 1);
                    m.EastAsian=FontValue(font, 3);
                }
            }
            list.Add(m);
            // Release comes after the metric is stored, since nothing reads this shape afterwards.
            Marshal.ReleaseComObject(shape);
        }
        return list;
    }
}

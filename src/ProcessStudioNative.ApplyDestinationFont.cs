/*
 * Sets the chosen fonts on a shape's text, recursing into group members first, then puts back
 * size, boldness and geometry if the font change moved them.
 */
using System;

public static partial class ProcessStudioNative {
    static void ApplyDestinationFont(dynamic shape, FontChoice choice) {
        // Shapes of type 6 are walked through GroupItems first, and the group itself then carries
        // on below.
        if ((int)shape.Type == 6)
            for (var i = 1; i <= (int)shape.GroupItems.Count; i++)
                ApplyDestinationFont(shape.GroupItems.Item(i), choice);
        if ((int)shape.HasTextFrame == 0) return;
        var range = shape.TextFrame.TextRange;
        var left = (double)shape.Left; var top = (double)shape.Top; var width = (double)shape.Width; var height = (double)shape.Height;
        var sizeBefore = (double)range.Font.Size;
        var boldBefore = (int)range.Font.Bold;
        range.Font.Name = choice.Latin; range.Font.NameAscii = choice.Latin; range.Font.NameFarEast = choice.EastAsian;
        // A failure when setting the complex-script name is swallowed, so the other names still
        // stand.
        try { range.Font.NameComplexScript = choice.Complex; } catch {}
        if (sizeBefore > 0 && Math.Abs((double)range.Font.Size - sizeBefore) > 0.001) range.Font.Size = sizeBefore;
        // Only a uniform 0 or -1 is restored, and any other value is left as it is.
        if ((boldBefore == 0 || boldBefore == -1) && (int)range.Font.Bold != boldBefore) range.Font.Bold = boldBefore;
        shape.Left = left; shape.Top = top; shape.Width = width; shape.Height = height;
    }
}

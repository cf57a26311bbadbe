/*
 * Compares shape metrics recorded before a native paste with those read after it, and throws
 * InvalidOperationException at the first mismatch. Shapes are paired by Key, and positions are
 * checked after shifting by the offset of the first shape whose Type is not 6, so a paste at a new
 * location still passes.
 */
using System;
using System.Collections.Generic;

public static partial class ProcessStudioNative
{
    private static void VerifyMetrics(List<ShapeMetric> expected, List<ShapeMetric> actual, FontChoice choice)
    {
        // With equal counts and no duplicate keys allowed below, finding every expected key means
        // the shapes match one to one.
        if (actual.Count != expected.Count)
            throw new InvalidOperationException("Native paste group or leaf count changed: expected " + expected.Count + ", actual " + actual.Count + ".");
        Dictionary<string, ShapeMetric> actualByKey = new Dictionary<string, ShapeMetric>();
        foreach (ShapeMetric item in actual)
        {
            if (actualByKey.ContainsKey(item.Key))
                throw new InvalidOperationException("Native paste produced duplicate shape names.");
            actualByKey.Add(item.Key, item);
        }

        // If every shape has Type 6, leafExpected is null and verification fails.
        ShapeMetric leafExpected = expected.Find(delegate(ShapeMetric item) { return item.Type != 6; });
        ShapeMetric leafActual = null;
        if (leafExpected == null || !actualByKey.TryGetValue(leafExpected.Key, out leafActual))
            throw new InvalidOperationException("Native paste lost an editable leaf shape.");
        // Example: an anchor expected at (10, 20) and pasted at (110, 25) gives deltas of 100 and
        // 5, so a leaf expected at (30, 40) must land within 0.05 of (130, 45).
        double deltaX = leafActual.X - leafExpected.X;
        double deltaY = leafActual.Y - leafExpected.Y;

        foreach (ShapeMetric metric in expected)
        {
            ShapeMetric pasted;
            if (!actualByKey.TryGetValue(metric.Key, out pasted) || metric.Type != pasted.Type)
                throw new InvalidOperationException("Native paste changed the group hierarchy or object type for " + metric.Name + ".");
            // Type 6 shapes are checked only for presence and type.
            if (metric.Type == 6) continue;
            if (Math.Abs(metric.W - pasted.W) > 0.05 || Math.Abs(metric.H - pasted.H) > 0.05 ||
                Math.Abs((metric.X + deltaX) - pasted.X) > 0.05 || Math.Abs((metric.Y + deltaY) - pasted.Y) > 0.05)
                throw new InvalidOperationException("Native paste leaf geometry changed for " + metric.Name + ".");
            if (!metric.HasText) continue;
            // An expected Size of 0 or less skips the size check, but the pasted shape must still
            // have text.
            if (!pasted.HasText || (metric.Size > 0 && Math.Abs(pasted.Size - metric.Size) > 0.01))
                throw new InvalidOperationException("Native paste font size changed.");
            // Other Bold values are not compared.
            if ((metric.Bold == 0 || metric.Bold == -1) && pasted.Bold != metric.Bold)
                throw new InvalidOperationException("Native paste bold style changed.");
            string expectedLatin = choice == null ? metric.Latin : choice.Latin;
            string expectedEast = choice == null ? metric.EastAsian : choice.EastAsian;
            if (ConcreteFont(expectedLatin) && !string.Equals(pasted.Latin, expectedLatin, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Native paste Latin font changed.");
            if (ConcreteFont(expectedEast) && !string.Equals(pasted.EastAsian, expectedEast, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Native paste East Asian font changed.");
        }
    }
}

// Stand-in for the package Interop.UIAutomationClient, which needs Windows' COM: only the types
// and members that ObreTec's UIA class calls. The focused element is a text file named by
// OBRETEC_STUB_FOCUS, read each time it is asked for; its first '|' marks the caret and is not
// part of the text. No file, or no '|', means no focused text field.
using System;
using System.IO;

namespace Interop.UIAutomationClient;

public enum TextPatternRangeEndpoint
{
    TextPatternRangeEndpoint_Start = 0,
    TextPatternRangeEndpoint_End = 1,
}

public enum TextUnit
{
    TextUnit_Character = 0,
}

public static class UIA_PatternIds
{
    public const int UIA_TextPatternId = 10014;
}

public class CUIAutomation
{
    public IUIAutomationElement GetFocusedElement()
    {
        string path = Environment.GetEnvironmentVariable("OBRETEC_STUB_FOCUS");
        return new IUIAutomationElement(path != null && File.Exists(path) ? File.ReadAllText(path) : "");
    }
}

public class IUIAutomationElement(string field)
{
    public object GetCurrentPattern(int patternId) =>
        patternId == UIA_PatternIds.UIA_TextPatternId && field.Contains('|') ? new IUIAutomationTextPattern(field) : null;
}

public class IUIAutomationTextPattern(string field)
{
    // The caret is an empty selection.
    public IUIAutomationTextRangeArray GetSelection()
    {
        int caret = field.IndexOf('|');
        return new IUIAutomationTextRangeArray([new IUIAutomationTextRange(field.Remove(caret, 1), caret, caret)]);
    }
}

public class IUIAutomationTextRangeArray(IUIAutomationTextRange[] ranges)
{
    public int Length => ranges.Length;

    public IUIAutomationTextRange GetElement(int index) => ranges[index];
}

public class IUIAutomationTextRange(string text, int start, int end)
{
    private int _start = start;
    private int _end = end;

    public IUIAutomationTextRange Clone() => new(text, _start, _end);

    public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, IUIAutomationTextRange range,
        TextPatternRangeEndpoint targetEndpoint) => Set(endpoint, range.Get(targetEndpoint));

    /// <summary>
    /// Moves by characters, staying inside the text; returns how far it moved.
    /// </summary>
    public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
    {
        int from = Get(endpoint);
        Set(endpoint, Math.Clamp(from + count, 0, text.Length));
        return Get(endpoint) - from;
    }

    /// <summary>
    /// A maxLength of -1 means the whole range.
    /// </summary>
    public string GetText(int maxLength)
    {
        string range = text[_start.._end];
        return maxLength >= 0 && range.Length > maxLength ? range[..maxLength] : range;
    }

    private int Get(TextPatternRangeEndpoint endpoint) =>
        endpoint == TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start ? _start : _end;

    // An endpoint moved past the other one takes it along.
    private void Set(TextPatternRangeEndpoint endpoint, int at)
    {
        if (endpoint == TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start)
            (_start, _end) = (at, Math.Max(_end, at));
        else
            (_start, _end) = (Math.Min(_start, at), at);
    }
}

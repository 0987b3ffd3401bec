using System.Runtime.InteropServices;
using Interop.UIAutomationClient;

namespace ObreTec;

// The text around the caret in the focused element, through UI Automation's text pattern.
internal static class UIA
{
    private const TextPatternRangeEndpoint Start = TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start;
    private const TextPatternRangeEndpoint End = TextPatternRangeEndpoint.TextPatternRangeEndpoint_End;

    /// <summary>
    /// (null, null) when there is no focused text field or no caret in it.
    /// </summary>
    public static (string before, string after) GetContext(int maxChars)
    {
        try
        {
            CUIAutomation automation = new CUIAutomation();
            if (automation.GetFocusedElement()?.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId)
                is not IUIAutomationTextPattern pattern)
                return (null, null);
            IUIAutomationTextRangeArray selection = pattern.GetSelection();
            if (selection == null || selection.Length == 0)
                return (null, null);
            // The first selection range marks the caret.
            IUIAutomationTextRange caret = selection.GetElement(0);

            IUIAutomationTextRange before = caret.Clone();
            before.MoveEndpointByRange(End, caret, Start);
            before.MoveEndpointByUnit(Start, TextUnit.TextUnit_Character, -maxChars);

            IUIAutomationTextRange after = caret.Clone();
            after.MoveEndpointByRange(Start, caret, End);
            after.MoveEndpointByUnit(End, TextUnit.TextUnit_Character, maxChars);

            return (before.GetText(maxChars), after.GetText(maxChars));
        }
        catch (COMException)
        {
            // The element went away while it was read.
            return (null, null);
        }
    }
}

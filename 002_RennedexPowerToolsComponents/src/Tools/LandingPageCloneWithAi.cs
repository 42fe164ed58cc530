namespace Rennedex.PowerTools.Components.Tools;

/// <summary>The AI's first answer: a template from the catalogue and up to three questions.</summary>
public record CloneWithAiAnalysis(string SuggestedTemplateId, string Rationale, List<ClarifyingQuestion> ClarifyingQuestions);

public record ClarifyingQuestion(string Id, string Text, List<ClarifyingAnswerOption> Options);

public record ClarifyingAnswerOption(string Id, string Text);

/// <summary>Prompt pieces and reply clean-up shared by the clone steps.</summary>
public static class CloneWithAiPrompts
{
    public static string BuildLanguageInstruction(string culture) =>
        $"Target language: {culture}. Write every user-visible text in this language.";

    /// <summary>Removes Markdown code fences (``` or ```json) around a reply.</summary>
    public static string StripCodeFences(string text)
    {
        var t = text.Trim();
        if (!t.StartsWith("```", StringComparison.Ordinal))
        {
            return t;
        }
        var firstLineEnd = t.IndexOf('\n');
        t = firstLineEnd < 0 ? "" : t[(firstLineEnd + 1)..];
        var closing = t.LastIndexOf("```", StringComparison.Ordinal);
        return (closing < 0 ? t : t[..closing]).Trim();
    }

    /// <summary>The text from the first <paramref name="open"/> to the last <paramref name="close"/>; the whole text when either is missing.</summary>
    public static string ExtractJsonBlock(string text, char open, char close)
    {
        var start = text.IndexOf(open);
        var end = text.LastIndexOf(close);
        return start < 0 || end < start ? text : text[start..(end + 1)];
    }
}

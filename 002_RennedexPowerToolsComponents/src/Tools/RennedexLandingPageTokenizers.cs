/*
 * Splits HTML or CSS text into a flat list of (text, type) tokens by scanning characters with
 * index arithmetic. TokenizeHtml emits comments and text itself and hands each "<...>" span to
 * TokenizeTag, which appends to the same list. TokenizeCss keeps one flag that switches between
 * selector mode and declaration mode at each brace. Every token is a slice of the input, in source
 * order, so the token texts joined together give back the input.
 */
using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Regex-free tokenizers for HTML and CSS.
/// Returns (Text, TokenType) tokens.
/// </summary>
public static class RennedexLandingPageTokenizers
{
    /// <summary>
    /// TokenType is one of the fixed strings used below, such as "tag", "attr-value", "selector" or
    /// "punctuation".
    /// </summary>
    public record struct Token(string Text, string TokenType);

    public static List<Token> TokenizeHtml(string html)
    {
        var tokens = new List<Token>();
        if (string.IsNullOrEmpty(html)) return tokens;

        int i = 0;
        while (i < html.Length)
        {
            // HTML comment: <!-- ... -->
            if (html[i] == '<' && i + 3 < html.Length && html[i + 1] == '!' && html[i + 2] == '-' && html[i + 3] == '-')
            {
                int end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                // An unterminated comment runs to the end of the input. With end set to Length -
                // 3, the slice ends at Length and i stops the loop.
                if (end == -1) end = html.Length - 3;
                tokens.Add(new Token(html[i..(end + 3)], "comment"));
                i = end + 3;
                continue;
            }

            // Opening/closing tag: <tag attr="..." />
            if (html[i] == '<')
            {
                int tagEnd = html.IndexOf('>', i);
                // A '<' with no later '>' makes the rest of the input one tag. For "<p>Hi</p>" the
                // result is "<p", ">", text "Hi", "</p", ">".
                if (tagEnd == -1) tagEnd = html.Length - 1;
                var tagContent = html[i..(tagEnd + 1)];
                TokenizeTag(tagContent, tokens);
                i = tagEnd + 1;
                continue;
            }

            // Text between tags
            int nextTag = html.IndexOf('<', i);
            if (nextTag == -1) nextTag = html.Length;
            if (nextTag > i)
            {
                tokens.Add(new Token(html[i..nextTag], "text"));
            }
            i = nextTag;
        }

        return tokens;
    }

    /// <summary>
    /// Receives one span that starts with '&lt;' and ends at the first '&gt;' or at the end of the
    /// input. Example: &lt;a href="x"&gt; gives "&lt;a" tag, " " text, "href" attr-name, "=" text,
    /// "\"x\"" attr-value and "&gt;" tag.
    /// </summary>
    private static void TokenizeTag(string tag, List<Token> tokens)
    {
        // Opening bracket + optional slash
        int i = 1;
        if (i < tag.Length && tag[i] == '/') i++;

        // Tag name
        while (i < tag.Length && tag[i] != ' ' && tag[i] != '>' && tag[i] != '/' && tag[i] != '\n' && tag[i] != '\r')
            i++;
        tokens.Add(new Token(tag[..i], "tag"));

        // Attributes
        while (i < tag.Length && tag[i] != '>')
        {
            if (char.IsWhiteSpace(tag[i]))
            {
                int ws = i;
                while (i < tag.Length && char.IsWhiteSpace(tag[i])) i++;
                tokens.Add(new Token(tag[ws..i], "text"));
                continue;
            }

            if (tag[i] == '/')
            {
                tokens.Add(new Token("/", "tag"));
                i++;
                continue;
            }

            // Attribute name
            int attrStart = i;
            while (i < tag.Length && tag[i] != '=' && tag[i] != ' ' && tag[i] != '>' && tag[i] != '/')
                i++;
            // The name can be empty only when the current character is '='. That '=' is consumed
            // below, so each pass of the loop advances i.
            if (i > attrStart)
            {
                tokens.Add(new Token(tag[attrStart..i], "attr-name"));
            }

            // Equals sign
            if (i < tag.Length && tag[i] == '=')
            {
                tokens.Add(new Token("=", "text"));
                i++;

                // Quoted value
                if (i < tag.Length && (tag[i] == '"' || tag[i] == '\''))
                {
                    char quote = tag[i];
                    int valStart = i;
                    i++; // skip opening quote
                    while (i < tag.Length && tag[i] != quote) i++;
                    // An unclosed quote runs to the end of the span and may swallow the '>' there,
                    // in which case no closing token is added.
                    if (i < tag.Length) i++; // skip closing quote
                    tokens.Add(new Token(tag[valStart..i], "attr-value"));
                }
                else
                {
                    // Unquoted value
                    int valStart = i;
                    while (i < tag.Length && tag[i] != ' ' && tag[i] != '>')
                        i++;
                    if (i > valStart)
                    {
                        tokens.Add(new Token(tag[valStart..i], "attr-value"));
                    }
                }
            }
        }

        // Closing bracket
        if (i < tag.Length && tag[i] == '>')
        {
            tokens.Add(new Token(">", "tag"));
        }
    }

    /// <summary>
    /// Tokenize CSS: selectors, properties, values, comments, braces.
    /// </summary>
    public static List<Token> TokenizeCss(string css)
    {
        var tokens = new List<Token>();
        if (string.IsNullOrEmpty(css)) return tokens;

        int i = 0;
        // False while reading selectors and true between '{' and '}'. Only one level is tracked,
        // so the first '}' returns to selector mode.
        bool inBlock = false;

        while (i < css.Length)
        {
            // Whitespace
            if (char.IsWhiteSpace(css[i]))
            {
                int start = i;
                while (i < css.Length && char.IsWhiteSpace(css[i])) i++;
                tokens.Add(new Token(css[start..i], "text"));
                continue;
            }

            // Block comment: /* ... */
            if (i + 1 < css.Length && css[i] == '/' && css[i + 1] == '*')
            {
                int end = css.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end == -1) end = css.Length - 2;
                var commentText = css[i..(end + 2)];
                // A comment containing the "──" sequence is labelled scope-label instead of
                // comment. An unterminated comment runs to the end of the input.
                tokens.Add(new Token(commentText, commentText.Contains("──") ? "scope-label" : "comment"));
                i = end + 2;
                continue;
            }

            // Selector (outside block)
            if (!inBlock)
            {
                if (css[i] == '{')
                {
                    tokens.Add(new Token("{", "punctuation"));
                    inBlock = true;
                    i++;
                    continue;
                }
                // Selector text
                int selStart = i;
                // The selector runs up to '{' or a comment, so pseudo-classes and trailing spaces
                // stay inside it: "a:hover {" gives selector "a:hover " and then "{".
                while (i < css.Length && css[i] != '{' && !(css[i] == '/' && i + 1 < css.Length && css[i + 1] == '*'))
                    i++;
                if (i > selStart)
                {
                    tokens.Add(new Token(css[selStart..i], "selector"));
                }
                continue;
            }

            // Inside block
            if (css[i] == '}')
            {
                tokens.Add(new Token("}", "punctuation"));
                inBlock = false;
                i++;
                continue;
            }

            // Property/value colon
            if (css[i] == ':')
            {
                tokens.Add(new Token(":", "punctuation"));
                i++;
                // Value
                int valStart = i;
                // The value keeps the space after the colon and ends before ';', '}' or a comment:
                // "color: red;" gives property "color", ":", value " red" and ";". Without a ';',
                // the '}' is left for the next pass.
                while (i < css.Length && css[i] != ';' && css[i] != '}')
                {
                    if (css[i] == '/' && i + 1 < css.Length && css[i + 1] == '*')
                        break;
                    i++;
                }
                if (i > valStart)
                {
                    tokens.Add(new Token(css[valStart..i], "value"));
                }
                if (i < css.Length && css[i] == ';')
                {
                    tokens.Add(new Token(";", "punctuation"));
                    i++;
                }
                continue;
            }

            // Semicolon between properties
            if (css[i] == ';')
            {
                tokens.Add(new Token(";", "punctuation"));
                i++;
                continue;
            }

            // Property name
            int propStart = i;
            // Reached only on a character that is not whitespace, a comment start, '}', ':' or
            // ';', so the scan takes at least one character and the loop cannot stall.
            while (i < css.Length && css[i] != ':' && css[i] != '}' && css[i] != ';')
            {
                if (css[i] == '/' && i + 1 < css.Length && css[i + 1] == '*')
                    break;
                i++;
            }
            if (i > propStart)
            {
                tokens.Add(new Token(css[propStart..i], "property"));
            }
        }

        return tokens;
    }
}

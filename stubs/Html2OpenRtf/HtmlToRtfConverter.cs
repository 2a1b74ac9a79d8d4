// Stand-in for the Html2OpenRtf package (HTML to RTF), which can't be had here.
// A small real converter: paragraphs and line breaks, bold/italic/underline, headings, list
// items, table rows and cells, links rendered as their text, other tags dropped, entities
// decoded, and RTF escaping of \ { } and of non-ASCII characters (\uN?). The contents of
// <head>, <style>, <script> and <title> are skipped; images are dropped.

using System.Net;
using System.Text;

namespace Html2OpenRtf;

public static class HtmlToRtfConverter
{
    private const string Header =
        @"{\rtf1\ansi\ansicpg1252\deff0\uc1{\fonttbl{\f0\fswiss\fcharset0 Arial;}{\f1\fmodern\fcharset0 Courier New;}}" +
        "\r\n" + @"\viewkind4\pard\f0\fs20 ";

    private static readonly HashSet<string> SkippedContent =
        new(StringComparer.Ordinal) { "head", "style", "script", "title", "noscript", "template" };

    private static readonly HashSet<string> BlockTags = new(StringComparer.Ordinal)
    {
        "p", "div", "tr", "table", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol",
        "blockquote", "pre", "hr", "section", "article", "header", "footer", "address",
        "dl", "dt", "dd", "center", "form", "fieldset", "body", "html", "thead", "tbody", "tfoot",
    };

    /// <summary>Converts an HTML document or fragment into an RTF document.</summary>
    public static string ConvertHtmlToRtf(string html)
    {
        var w = new Writer();
        html ??= string.Empty;
        int i = 0;
        while (i < html.Length)
        {
            int lt = html.IndexOf('<', i);
            if (lt < 0)
            {
                w.Text(html.AsSpan(i));
                break;
            }
            if (lt > i)
                w.Text(html.AsSpan(i, lt - i));

            i = lt;
            if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
            {
                int end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                i = end < 0 ? html.Length : end + 3;
                continue;
            }

            if (!TryReadTag(html, i, out var name, out bool closing, out bool selfClosing, out int next))
            {
                // A lone '<' that opens no tag is text.
                w.Text("<");
                i++;
                continue;
            }
            i = next;

            if (name.Length == 0 || name[0] == '!' || name[0] == '?')
                continue; // doctype, processing instruction

            if (!closing && !selfClosing && SkippedContent.Contains(name))
            {
                i = SkipElementContent(html, i, name);
                continue;
            }

            w.Tag(name, closing, selfClosing);
        }
        return w.Finish();
    }

    /// <summary>Reads the tag starting at <paramref name="start"/> ('&lt;').</summary>
    private static bool TryReadTag(string html, int start, out string name, out bool closing,
        out bool selfClosing, out int next)
    {
        name = string.Empty;
        closing = false;
        selfClosing = false;
        next = start + 1;
        int p = start + 1;
        if (p >= html.Length)
            return false;
        if (html[p] == '/')
        {
            closing = true;
            p++;
        }
        if (p >= html.Length || !(char.IsAsciiLetter(html[p]) || html[p] == '!' || html[p] == '?'))
            return false;

        int nameStart = p;
        while (p < html.Length && !char.IsWhiteSpace(html[p]) && html[p] != '>' && html[p] != '/')
            p++;
        name = html[nameStart..p].ToLowerInvariant();

        // Find the end of the tag, stepping over quoted attribute values.
        char quote = '\0';
        while (p < html.Length)
        {
            char c = html[p];
            if (quote != '\0')
            {
                if (c == quote)
                    quote = '\0';
            }
            else if (c == '"' || c == '\'')
            {
                quote = c;
            }
            else if (c == '>')
            {
                selfClosing = p > start && html[p - 1] == '/';
                next = p + 1;
                return true;
            }
            p++;
        }
        next = html.Length;
        return true;
    }

    /// <summary>Returns the index just past the closing tag of <paramref name="name"/>.</summary>
    private static int SkipElementContent(string html, int from, string name)
    {
        string close = "</" + name;
        int p = from;
        while (true)
        {
            int at = html.IndexOf(close, p, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return html.Length;
            int after = at + close.Length;
            if (after >= html.Length || html[after] == '>' || char.IsWhiteSpace(html[after]))
            {
                int gt = html.IndexOf('>', after);
                return gt < 0 ? html.Length : gt + 1;
            }
            p = after;
        }
    }

    private sealed class Writer
    {
        private readonly StringBuilder _sb = new(Header);
        private int _bold, _italic, _underline, _pre, _listDepth;
        private bool _atLineStart = true;   // nothing written on the current paragraph yet
        private bool _pendingSpace;         // collapsed whitespace waiting for the next word
        private bool _firstCellInRow = true;

        public void Text(ReadOnlySpan<char> raw)
        {
            if (raw.IsEmpty)
                return;
            if (_pre > 0)
            {
                var text = WebUtility.HtmlDecode(raw.ToString()).Replace("\r\n", "\n").Replace('\r', '\n');
                foreach (char c in text)
                {
                    if (c == '\n')
                        Par();
                    else
                        Char(c);
                }
                return;
            }

            // Collapse runs of HTML white space to one space; &nbsp; survives as a hard space
            // because entities are decoded after collapsing.
            var collapsed = new StringBuilder(raw.Length);
            bool space = false;
            foreach (char c in raw)
            {
                if (c is ' ' or '\t' or '\r' or '\n' or '\f')
                {
                    space = true;
                    continue;
                }
                if (space)
                {
                    collapsed.Append(' ');
                    space = false;
                }
                collapsed.Append(c);
            }
            if (space)
                collapsed.Append(' ');

            var decoded = WebUtility.HtmlDecode(collapsed.ToString());
            foreach (char c in decoded)
            {
                if (c == ' ')
                {
                    if (!_atLineStart)
                        _pendingSpace = true;
                    continue;
                }
                if (_pendingSpace)
                {
                    _sb.Append(' ');
                    _pendingSpace = false;
                }
                Char(c);
            }
        }

        public void Tag(string name, bool closing, bool selfClosing)
        {
            switch (name)
            {
                case "br":
                    Par();
                    return;
                case "b" or "strong":
                    Toggle(ref _bold, closing, selfClosing, @"\b ", @"\b0 ");
                    return;
                case "i" or "em" or "cite" or "var" or "dfn":
                    Toggle(ref _italic, closing, selfClosing, @"\i ", @"\i0 ");
                    return;
                case "u" or "ins":
                    Toggle(ref _underline, closing, selfClosing, @"\ul ", @"\ulnone ");
                    return;
                case "td" or "th":
                    if (!closing)
                    {
                        if (!_firstCellInRow)
                        {
                            _sb.Append(@"\tab ");
                            _pendingSpace = false;
                            _atLineStart = false;
                        }
                        _firstCellInRow = false;
                    }
                    return;
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    if (closing)
                    {
                        Toggle(ref _bold, closing, selfClosing, @"\b ", @"\b0 ");
                        Block();
                    }
                    else
                    {
                        Block();
                        Toggle(ref _bold, closing, selfClosing, @"\b ", @"\b0 ");
                    }
                    return;
                case "pre":
                    Block();
                    if (selfClosing)
                        return;
                    if (closing && _pre > 0)
                    {
                        if (--_pre == 0)
                            _sb.Append(@"\f0 ");
                    }
                    else if (!closing && _pre++ == 0)
                    {
                        _sb.Append(@"\f1 ");
                    }
                    return;
                case "ul" or "ol":
                    Block();
                    if (!selfClosing)
                        _listDepth = Math.Max(0, _listDepth + (closing ? -1 : 1));
                    return;
                case "li":
                    Block();
                    if (!closing)
                    {
                        for (int d = 1; d < _listDepth; d++)
                            _sb.Append(@"\tab ");
                        _sb.Append(@"\bullet\tab ");
                        _atLineStart = false;
                    }
                    return;
                case "tr":
                    Block();
                    _firstCellInRow = true;
                    return;
                case "hr":
                    Block();
                    _sb.Append("\\pard\\brdrb\\brdrs\\brdrw10\\brsp20 \\par\r\n\\pard ");
                    _atLineStart = true;
                    return;
            }
            if (BlockTags.Contains(name))
                Block();
            // Every other tag (a, span, font, img, ...) is dropped; its text stays.
        }

        public string Finish()
        {
            _sb.Append("\r\n}");
            return _sb.ToString();
        }

        private void Toggle(ref int depth, bool closing, bool selfClosing, string on, string off)
        {
            if (selfClosing)
                return;
            if (closing)
            {
                if (depth == 0)
                    return;
                if (--depth == 0)
                {
                    FlushSpace();
                    _sb.Append(off);
                }
            }
            else if (depth++ == 0)
            {
                FlushSpace();
                _sb.Append(on);
            }
        }

        /// <summary>A space collapsed before a formatting change belongs before it.</summary>
        private void FlushSpace()
        {
            if (_pendingSpace)
            {
                _sb.Append(' ');
                _pendingSpace = false;
            }
        }

        /// <summary>Ends the current paragraph if it has any content.</summary>
        private void Block()
        {
            if (!_atLineStart)
                Par();
        }

        private void Par()
        {
            _sb.Append("\\par\r\n");
            _atLineStart = true;
            _pendingSpace = false;
        }

        private void Char(char c)
        {
            _atLineStart = false;
            switch (c)
            {
                case '\\':
                    _sb.Append(@"\\");
                    return;
                case '{':
                    _sb.Append(@"\{");
                    return;
                case '}':
                    _sb.Append(@"\}");
                    return;
                case '\t':
                    _sb.Append(@"\tab ");
                    return;
                case '\u00A0':
                    _sb.Append(@"\~");
                    return;
                case '\u00AD':
                    _sb.Append(@"\-");
                    return;
            }
            if (c < 0x20 || c == 0x7F)
                return; // other control characters have no RTF meaning
            if (c < 0x80)
            {
                _sb.Append(c);
                return;
            }
            // \uN takes a signed 16-bit number; '?' is the fallback for readers without Unicode.
            _sb.Append(@"\u").Append((int)(short)c).Append('?');
        }
    }
}

/*
 * Edits WordprocessingML as raw strings rather than parsed XML. SetColor rewrites the run
 * properties of every run in a text to one RGB colour. SetBackground adds shading to each run,
 * paragraph or table cell from a position in a StringBuilder onward. CleanupResultPart removes
 * empty proofing markers and adjusts xml:space on text elements. Tags are found by ordinal search,
 * and indexOfNodeStart accepts a tag name only when a '>' or space follows it, so "<w:r" does not
 * match "<w:rPr". The only field is a fixed tag table that no method changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using welvanix.core.framework.extensions;

namespace welvanix.core.framework.report.services.reportGenerator
{
  public sealed class WordReportHelper
  {
    // Treating improperly formed tags
    // The solution is not perfect. Correctly defined tags can sometimes be confused: <w:rPrChange><w:rPr> or <w:color ...> <w:colorSomething ...>
    // Tag formatting is also possible: <w:r> <w:rPr> </w:rPr><w:rPrChange><w:rPr> </w:rPrChange><w:rPr> </w:rPr> </w:r>
    // Parsing XML may have been a better but complicated solution.
    // Apparently Word expects the tags to be properly formed <w:rPr> after the element <w:p> or <w:r>. Otherwise, if the tag is misplaced, the document is no longer generated correctly.
    // but after applying the background, a document is generated in which the element <w:rPr> does not immediately follow one of the elements. <w:p> or <w:r>.
    // It therefore seems likely that Word does not care about misplaced tags being ignored, or is able to reposition them correctly.
    // let's leave it as it is, since the document is always generated correctly.

    const string ColorTextNodeStart = "<w:r";
    const string ColorTextNodeEnd = "</w:r>";
    const string ColorFormatNodeStart = "<w:rPr";
    const string ColorFormatNodeEnd = "</w:rPr>";
    const string ColorNodeStart = "<w:color ";

    const string ThemeColorNode = "w:themeColor=\"";

    private enum XmlPatterns
    {
      NodeStart,
      NodeEnd,
      FormatNodeStart,
      FormatNodeEnd
    };

    /// <summary>
    /// Tag strings per BackgroundScope: Text works on runs (w:r/w:rPr), Paragraph on w:p/w:pPr and
    /// TableCell on w:tc/w:tcPr.
    /// </summary>
    private readonly Dictionary<XmlPatterns, Dictionary<BackgroundScope, string>> xmlPatternBackgroundScopes = new Dictionary<XmlPatterns, Dictionary<BackgroundScope, string>>
    {
      {XmlPatterns.NodeStart, new Dictionary<BackgroundScope, string> {{BackgroundScope.Text, "<w:r"}, { BackgroundScope.Paragraph, "<w:p" }, {BackgroundScope.TableCell, "<w:tc"}}},
      {XmlPatterns.NodeEnd, new Dictionary<BackgroundScope, string> {{BackgroundScope.Text, "</w:r>"}, { BackgroundScope.Paragraph, "</w:p>" }, {BackgroundScope.TableCell, "</w:tc>"}}},
      {XmlPatterns.FormatNodeStart, new Dictionary<BackgroundScope, string> {{BackgroundScope.Text, "<w:rPr"}, { BackgroundScope.Paragraph, "<w:pPr" }, {BackgroundScope.TableCell, "<w:tcPr"}}},
      {XmlPatterns.FormatNodeEnd, new Dictionary<BackgroundScope, string> {{BackgroundScope.Text, "</w:rPr>"}, { BackgroundScope.Paragraph, "</w:pPr>" }, {BackgroundScope.TableCell, "</w:tcPr>"}}}
    };

    public string SetColor(string documentText, int textRgbColor)
    {
      // X6 gives six uppercase hex digits, so 0xFF0000 becomes "FF0000" and 255 becomes "0000FF".
      var colorValue = textRgbColor.ToString("X6");
      var colorTextNodeStart = indexOfNodeStart(documentText, ColorTextNodeStart, 0);
      while (colorTextNodeStart >= 0)
      {
        // Without a closing tag, the run is taken to reach the end of the text.
        var colorTextNodeEnd = documentText.IndexOf(ColorTextNodeEnd, colorTextNodeStart + ColorTextNodeStart.Length + 1, StringComparison.Ordinal);
        if (colorTextNodeEnd < 0)
          colorTextNodeEnd = documentText.Length;
        // Format node "<w:rPr>" is required to change the color
        var colorFormatNodeStart = indexOfNodeStart(documentText, ColorFormatNodeStart, colorTextNodeStart);
        // A w:rPr found beyond the run's end belongs to a later run, so it counts as missing. A
        // new w:rPr holding only the colour then goes right after the run's opening '>'.
        if (colorFormatNodeStart < 0 || colorFormatNodeStart > colorTextNodeEnd)
        {
          var newPosition = documentText.IndexOf('>', colorTextNodeStart) + 1;
          var colorNodeData = "<w:rPr><w:color w:val=\"" + colorValue + "\"/></w:rPr>";
          documentText = documentText.Substring(0, newPosition) + colorNodeData + documentText.Substring(newPosition);
        }
        else
        {
          var colorFormatNodeEnd = documentText.IndexOf(ColorFormatNodeEnd, colorFormatNodeStart + ColorFormatNodeStart.Length + 1, StringComparison.Ordinal);
          var colorNodeStart = documentText.IndexOf(ColorNodeStart, colorFormatNodeStart + ColorFormatNodeStart.Length + 1 /* excluding closing */, StringComparison.Ordinal);
          // With a w:rPr but no w:color inside it, the colour element is inserted right after the
          // w:rPr opening tag.
          if (colorNodeStart < 0 || colorNodeStart > colorFormatNodeEnd)
          {
            var newPosition = documentText.IndexOf('>', colorFormatNodeStart) + 1;
            var colorNodeData = "<w:color w:val=\"" + colorValue + "\"/>";
            documentText = documentText.Substring(0, newPosition) + colorNodeData + documentText.Substring(newPosition);
          }
          else
          {
            // An existing w:color keeps its tag, but everything from after "<w:color " up to "/>"
            // is replaced, so any other attributes on it are dropped.
            var newPosition = colorNodeStart + ColorNodeStart.Length;
            var endColorPosition = documentText.IndexOf("/>", newPosition, StringComparison.Ordinal);
            var colorAttribute = "w:val=\"" + colorValue + "\"";
            documentText = documentText.Substring(0, newPosition) + colorAttribute + documentText.Substring(endColorPosition);
          }
        }
        // The search resumes at the end index found before the insertion. The inserted markup
        // contains no "<w:r" followed by '>' or a space, so it is not taken for a new run.
        colorTextNodeStart = indexOfNodeStart(documentText, ColorTextNodeStart, colorTextNodeEnd);
      }

      // Remove theme color to apply RGB color.
      var themeColorStart = documentText.IndexOf(ThemeColorNode, StringComparison.Ordinal);
      while (themeColorStart > 0)
      {
        var themeColorEnd = documentText.IndexOf('"', themeColorStart + ThemeColorNode.Length + 1);
        documentText = documentText.Substring(0, themeColorStart) + documentText.Substring(themeColorEnd + 1);
        themeColorStart = documentText.IndexOf(ThemeColorNode, themeColorStart + colorValue.Length, StringComparison.Ordinal);
      }

      return documentText;
    }

    /// <summary>
    /// Example: searching "&lt;w:r" in "&lt;w:rPr&gt;&lt;w:r&gt;" skips the match at 0, where 'P'
    /// follows, and returns 7.
    /// </summary>
    private int indexOfNodeStart(string documentText, string nodeStart, int startPosition)
    {
      var result = documentText.IndexOf(nodeStart, Math.Min(documentText.Length - 1, startPosition), StringComparison.Ordinal);
      while (result >= 0 && documentText.Length > result + nodeStart.Length + 1 && (documentText[result + nodeStart.Length] != '>' && documentText[result + nodeStart.Length] != ' '))
        result = documentText.IndexOf(nodeStart, result + nodeStart.Length + 1, StringComparison.Ordinal);
      return result;
    }

    /// <summary>
    /// Theme colour attributes are removed first from resultStartPosition onward. The loop restarts
    /// at resultStartPosition after each removal until none remain.
    /// </summary>
    public void SetBackground(StringBuilder result, int resultStartPosition, int backgroundRgbColor, BackgroundScope scope)
    {
      // Remove theme color.
      for (var themeColorStart = result.IndexOf(ThemeColorNode, resultStartPosition); themeColorStart >= 0; themeColorStart = result.IndexOf(ThemeColorNode, resultStartPosition))
      {
        var themeColorEnd = result.IndexOf("\"", themeColorStart + ThemeColorNode.Length);
        if (themeColorEnd > themeColorStart)
        {
          result.Remove(themeColorStart, themeColorEnd - themeColorStart + 1);
        }
      }

      var first = true;

      // Each pass shades one element of the chosen scope and moves resultStartPosition past it, so
      // every such element from the start position to the end of the buffer gets shaded.
      while (resultStartPosition < result.Length)
      {
        var nextTagStart = result.IndexOf(xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope], resultStartPosition);
        // This skips matches such as "<w:rPr" or "<w:pPr", whose tag name continues past the scope
        // tag.
        while (nextTagStart >= 0 && result[nextTagStart + xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope].Length] != '>' && result[nextTagStart + xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope].Length] != ' ')
          nextTagStart = result.IndexOf(xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope], nextTagStart + xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope].Length);
        if (nextTagStart > 0 && first)
        {
          var ignore = true;
          for (var pos = nextTagStart - 1; pos >= 0; pos++)
          {
            if (!char.IsWhiteSpace(result[pos]))
            {
              ignore = false;
              break;
            }
          }
          if (ignore)
            nextTagStart = -1;
        }
        // Only on the first pass, and only when no element starts after the position, a
        // LastIndexOf search from resultStartPosition picks an element that starts before it.
        if (nextTagStart < 0 && first)
        {
          nextTagStart = result.LastIndexOf(xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope], resultStartPosition);
          while (nextTagStart >= 0 && result[nextTagStart + xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope].Length] != '>' && result[nextTagStart + xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope].Length] != ' ')
            nextTagStart = result.LastIndexOf(xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope], nextTagStart - xmlPatternBackgroundScopes[XmlPatterns.NodeStart][scope].Length);
        }
        first = false;
        if (nextTagStart < 0)
          break;

        // The element's end includes its closing tag. With no closing tag, the last character of
        // the buffer is used.
        var nextTagEnd = result.IndexOf(xmlPatternBackgroundScopes[XmlPatterns.NodeEnd][scope], nextTagStart);
        if (nextTagEnd < 0)
          nextTagEnd = result.Length - 1;
        else
          nextTagEnd += xmlPatternBackgroundScopes[XmlPatterns.NodeEnd][scope].Length;

        if (nextTagEnd - nextTagStart <= 0)
          break;

        // Define background color
        var backgroundValue = backgroundRgbColor.ToString("X6");

        // setBackground returns the net number of characters it added, so the next search starts
        // after the shaded element's closing tag.
        resultStartPosition = nextTagEnd + setBackground(result, nextTagStart, nextTagEnd, backgroundValue, scope);
      }
    }

    /// <summary>
    /// Shades one element by writing a w:shd with w:val "clear", w:color "auto" and the fill colour
    /// into the scope's property node. It returns the inserted length minus the removed length.
    /// </summary>
    private int setBackground(StringBuilder result, int startPosition, int endPosition, string colorValue, BackgroundScope scope)
    {
      var formatTagStart = result.IndexOf(xmlPatternBackgroundScopes[XmlPatterns.FormatNodeStart][scope], startPosition);
      var removedCount = 0;
      string newShdNode;
      // A property node found at or after endPosition belongs to a later element. A new property
      // node holding only the shading then goes right after the element's opening '>'.
      if (formatTagStart < 0 || formatTagStart >= endPosition)
      {
        formatTagStart = result.IndexOf(">", startPosition) + 1;
        newShdNode = xmlPatternBackgroundScopes[XmlPatterns.FormatNodeStart][scope] + "><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"" + colorValue + "\"/>" + xmlPatternBackgroundScopes[XmlPatterns.FormatNodeEnd][scope];
        result.Insert(formatTagStart, newShdNode);
      }
      else
      {
        var formatTagEnd = result.IndexOf(xmlPatternBackgroundScopes[XmlPatterns.FormatNodeEnd][scope], formatTagStart);
        var shdNodeStart = result.IndexOf("<w:shd", formatTagStart);
        // With no w:shd inside the property node, the shading is inserted just before the node's
        // closing tag. An existing w:shd is removed up to its first '>' and replaced at the same
        // spot.
        if (shdNodeStart < 0 || shdNodeStart > formatTagEnd)
        {
          shdNodeStart = formatTagEnd;
        }
        else
        {
          removedCount = result.IndexOf(">", shdNodeStart) - shdNodeStart + 1;
          result.Remove(shdNodeStart, removedCount);
        }
        // Add '<w:shd w:val="clear" w:color="auto" w:fill="FF0000"/>'
        newShdNode = "<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"" + colorValue + "\"/>";
        result.Insert(shdNodeStart, newShdNode);
      }
      // Example: replacing a 53-character shading element with a new one of the same length
      // returns 0.
      return newShdNode.Length - removedCount;
    }

    public string CleanupResultPart(string resultPart)
    {
      // Only these exact serialized forms, with a space before "/>", are removed.
      resultPart = resultPart
        .Replace("<w:proofErr w:type=\"spellStart\" /><w:proofErr w:type=\"spellEnd\" />", string.Empty)
        .Replace("<w:proofErr w:type=\"gramStart\" /><w:proofErr w:type=\"gramEnd\" />", string.Empty);

      // Word drops leading and trailing spaces in w:t text unless xml:space="preserve" is set. The
      // loop therefore adds the attribute where text starts or ends with whitespace and removes it
      // where neither does.
      var tStart = resultPart.Length > 0 ? indexOfNodeStart(resultPart, "<w:t", 0) : -1;
      while (tStart >= 0 && resultPart.Length > tStart + 4)
      {
        var tClose = resultPart.IndexOf('>', tStart + 4);
        if (tClose < tStart + 4)
          break;
        var tEnd = resultPart.IndexOf("</w:t>", tClose + 1, StringComparison.Ordinal);
        if (tEnd < tClose + 1)
          break;
        var preservePosition = resultPart.IndexOf(" xml:space=\"preserve\"", tStart + 4, StringComparison.Ordinal);
        if (preservePosition > tEnd)
          preservePosition = -1;
        // Example: "<w:t> a</w:t>" becomes "<w:t xml:space="preserve"> a</w:t>". For an empty
        // element the two checks land on the '<' of its closing tag and the '>' of its opening
        // tag, so neither counts as whitespace.
        if (char.IsWhiteSpace(resultPart[tClose + 1]) || char.IsWhiteSpace(resultPart[tEnd - 1]))
        {
          if (preservePosition < 0)
          {
            resultPart = resultPart.Insert(tClose, " xml:space=\"preserve\"");
            // 25 is the attribute's 21 characters plus 4, and the search below starts after this
            // element's shifted end.
            tStart = tEnd + 25;
          }
        }
        else if (preservePosition > 0)
        {
          // 21 is the length of the removed text ' xml:space="preserve"'.
          resultPart = resultPart.Substring(0, preservePosition) + resultPart.Substring(preservePosition + 21);
          tStart = tEnd - 21 + 4;
        }
        tStart = indexOfNodeStart(resultPart, "<w:t", tStart + 4);
      }
      return resultPart;
    }

  }
}

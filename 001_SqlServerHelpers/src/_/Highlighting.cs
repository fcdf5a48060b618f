/*
 * The contracts between the parser and HtmlHighlighter: 쁋 is the parsed document the highlighter
 * reads (its term groups and its text by absolute position), 쀒 the calls the highlighter takes.
 */
namespace 쁳
{
  internal interface 쁋
  {
    TermGroupSet 쁳();

    /// <summary>
    /// Text at an absolute position; with encode set it is HTML-encoded.
    /// </summary>
    string 쁳(int position, int length, bool encode);
  }

  internal interface 쀒
  {
    /// <summary>
    /// Whether the highlighter may stop before the end of the text.
    /// </summary>
    bool 쁳();

    void 쁳(쁋 document, int length);

    bool 쁳(string word, int position, int length, bool marked);

    bool 쁳(쀘 item);

    /// <summary>
    /// Appends the rest of the text; end is inclusive.
    /// </summary>
    void 쁳(int end);

    string 쁨();
  }
}

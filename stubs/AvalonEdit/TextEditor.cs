// Stand-in for AvalonEdit's TextEditor (the package is not served by the registry): a plain
// multi-line TextBox that holds the text the user types. Document.Text reads and writes that
// same text; line numbers and syntax highlighting are kept as settings and not drawn.
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            Document = new Document.TextDocument(this);
        }

        public Document.TextDocument Document { get; }

        public bool ShowLineNumbers { get; set; }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public class TextDocument
    {
        private readonly TextBox _editor;

        public TextDocument(TextBox editor)
        {
            _editor = editor;
        }

        public string Text
        {
            get { return _editor.Text; }
            set { _editor.Text = value; }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
    }

    public class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new HighlightingManager();

        public IHighlightingDefinition GetDefinition(string name)
        {
            return new Definition();
        }

        private class Definition : IHighlightingDefinition
        {
        }
    }
}

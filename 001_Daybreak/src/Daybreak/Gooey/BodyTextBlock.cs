using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Daybreak.Gooey
{
    /// <summary>
    /// Body text in one paragraph of a flow document, so that it can scroll and be selected.
    /// </summary>
    public class BodyTextBlock : FlowDocumentScrollViewer
    {
        private readonly Run _run;

        public string Text
        {
            get { return _run.Text; }
            set { _run.Text = value; }
        }

        public BodyTextBlock()
        {
            _run = new Run();
            var paragraph = new Paragraph(_run) { Style = Assets.ParagraphStyle() };
            Document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
        }
    }
}

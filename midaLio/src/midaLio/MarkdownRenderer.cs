using System.Windows.Documents;

namespace midaLio
{
    /// <summary>Renders the release notes of the update window; it hands on to Markdig.Wpf.</summary>
    internal static class MarkdownRenderer
    {
        public static FlowDocument RenderMarkdownToFlowDocument(string markdown) => Markdig.Wpf.Markdown.ToFlowDocument(markdown);
    }
}

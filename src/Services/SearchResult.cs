using System.Windows.Media;

namespace Harbor.Services;

public enum SearchResultKind { App, File, Folder, Calculation, Web }

/// <summary>One row in the search panel; Target is what opening it opens, or the value to copy.</summary>
public sealed class SearchResult
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public SearchResultKind Kind { get; set; }
    public string Target { get; set; } = "";
    public ImageSource? Icon { get; set; }
}

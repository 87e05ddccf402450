/*
 * Builds launcher search results from four independent sources: installed apps ranked by how their
 * names match the query, files and folders from the Windows Search index on a background task,
 * arithmetic evaluated from the query, and a web search link. Each public method returns
 * SearchResult values, and the caller decides which to run and how to merge them. Apart from the
 * compiled calculator regex, no state is shared, and each file search opens and releases its own
 * COM connection.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Harbor.Services;

public static class SearchService
{
    /// <summary>
    /// Screens calculator input to digits, whitespace, dots, commas, operators, parentheses and
    /// percent signs, so ordinary words never reach evaluation.
    /// </summary>
    private static readonly Regex MathExpression = new(@"^[\d\s\.,\+\-\*/\(\)%]+$", RegexOptions.Compiled);

    public static List<SearchResult> SearchApps(string query, int max = 8)
    {
        var q = query.Trim();
        if (q.Length == 0) return new List<SearchResult>();

        // Sorts by match score, then by name length so "Paint" beats "Paint 3D" at equal score.
        // The int.MaxValue sentinel drops names that don't contain the query.
        return AppCatalog.Apps
            .Select(a => (App: a, Score: Score(a.Name, q)))
            .Where(x => x.Score < int.MaxValue)
            .OrderBy(x => x.Score)
            .ThenBy(x => x.App.Name.Length)
            .Take(max)
            .Select(x =>
            {
                // Loads icons only for the apps that survive Take.
                x.App.EnsureIcon();
                return new SearchResult
                {
                    Title = x.App.Name,
                    Subtitle = "Application",
                    Kind = SearchResultKind.App,
                    Target = x.App.PinPath,
                    Icon = x.App.Icon
                };
            })
            .ToList();
    }

    /// <summary>0 = name starts with query, 1 = word starts with query, 2 = substring, else none.</summary>
    private static int Score(string name, string q)
    {
        var cmp = CultureInfo.CurrentCulture.CompareInfo;
        const CompareOptions opts = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        // Ignores case and diacritics under the current culture, so "cafe" matches "Café".
        if (cmp.IsPrefix(name, q, opts)) return 0;
        var idx = cmp.IndexOf(name, q, opts);
        if (idx < 0) return int.MaxValue;
        // Uses the character before the hit to tell word starts from mid-word matches. For "Visual
        // Studio" and "stu", idx is 7 and name[6] is a space, so the score is 1. For "Notepad" and
        // "pad", the preceding 'e' gives 2.
        return char.IsLetterOrDigit(name[idx - 1]) ? 2 : 1;
    }

    public static Task<List<SearchResult>> SearchFilesAsync(string query, CancellationToken token, int max = 12)
    {
        return Task.Run(() =>
        {
            var results = new List<SearchResult>();
            // Strips quotes, asterisks, percent signs and brackets from each word, since these
            // would break the CONTAINS literal or its term syntax.
            var words = Regex.Split(query.Trim(), @"\s+")
                .Select(w => Regex.Replace(w, @"[""'*%\[\]]", ""))
                .Where(w => w.Length > 0).ToList();
            if (words.Count == 0 || token.IsCancellationRequested) return results;

            // Turns each word into a quoted prefix term joined by AND, so "tax rep" becomes "tax*"
            // AND "rep*".
            var containsExpr = string.Join(" AND ", words.Select(w => $"\"{w}*\""));
            // Requests four times max rows because the loop skips missing or noise paths.
            var sql = $"SELECT TOP {max * 4} System.ItemUrl, System.ItemPathDisplay, System.ItemNameDisplay, System.ItemType " +
                      $"FROM SystemIndex WHERE CONTAINS(System.ItemNameDisplay, '{containsExpr}') " +
                      "ORDER BY System.DateModified DESC";

            dynamic? conn = null;
            try
            {
                var connType = Type.GetTypeFromProgID("ADODB.Connection");
                if (connType is null) return results;

                conn = Activator.CreateInstance(connType)!;
                conn.Open("Provider=Search.CollatorDSO;Extended Properties='Application=Windows';");
                dynamic rs = conn.Execute(sql);

                // Stops at the end of the recordset, on cancellation, or once max results are
                // kept.
                while (!(bool)rs.EOF && !token.IsCancellationRequested && results.Count < max)
                {
                    string? url = rs.Fields["System.ItemUrl"].Value as string;
                    string? dir = rs.Fields["System.ItemPathDisplay"].Value as string;
                    string? name = rs.Fields["System.ItemNameDisplay"].Value as string;
                    string? type = rs.Fields["System.ItemType"].Value as string;

                    var path = PathFromItemUrl(url);
                    if (path is not null && !IsNoisePath(path))
                    {
                        var isDir = string.Equals(type, "Directory", StringComparison.OrdinalIgnoreCase);
                        results.Add(new SearchResult
                        {
                            Title = name ?? Path.GetFileName(path),
                            Subtitle = Path.GetDirectoryName(dir ?? path) ?? path,
                            Kind = isDir ? SearchResultKind.Folder : SearchResultKind.File,
                            Target = path
                        });
                    }
                    rs.MoveNext();
                }
                rs.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Windows Search query failed", ex);
            }
            finally
            {
                if (conn is not null)
                {
                    // Guards Close because it can throw if Open failed. The COM object is released
                    // either way.
                    try { conn.Close(); } catch { }
                    Marshal.FinalReleaseComObject(conn);
                }
            }
            return results;
        }, token);
    }

    /// <summary>
    /// Checks directory segments only, so a path under ".git" or node_modules is rejected while a
    /// file named ".env" is kept.
    /// </summary>
    private static bool IsNoisePath(string path) =>
        path.Split('\\').SkipLast(1).Any(segment =>
            segment.StartsWith('.') || segment.Equals("node_modules", StringComparison.OrdinalIgnoreCase));

    private static string? PathFromItemUrl(string? url)
    {
        if (url is null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
        var path = url[5..].Replace('/', '\\');
        return File.Exists(path) || Directory.Exists(path) ? path : null;
    }

    public static SearchResult? TryCalculate(string query)
    {
        var q = query.Trim();
        if (q.Length < 3 || !MathExpression.IsMatch(q)) return null;
        // Requires an operator and a digit, so a bare "123" isn't offered as a calculation.
        if (!q.Any(c => "+-*/%".Contains(c)) || !q.Any(char.IsDigit)) return null;

        try
        {
            var expr = q.Replace(',', '.');
            // Rewrites a percent after a number as division by 100: "200*15%" becomes
            // "200*(15/100)" = 30. Any other % stays as Compute's modulo.
            expr = Regex.Replace(expr, @"(\d+(?:\.\d+)?)\s*%", "($1/100)"); // 20% -> 20/100
            // Converts the result to double because Compute can return integer or decimal types.
            // Parse or evaluation errors fall to the catch and yield null.
            var value = Convert.ToDouble(new System.Data.DataTable().Compute(expr, null), CultureInfo.InvariantCulture);
            if (double.IsNaN(value) || double.IsInfinity(value)) return null;

            // G12 hides floating noise, so 0.1+0.2 shows as 0.3.
            var text = value.ToString("G12", CultureInfo.CurrentCulture);
            return new SearchResult
            {
                Title = $"= {text}",
                Subtitle = $"{q}  ·  Enter to copy",
                Kind = SearchResultKind.Calculation,
                Target = text
            };
        }
        catch { return null; }
    }

    public static SearchResult WebSearch(string query) => new()
    {
        Title = $"Search the web for “{query.Trim()}”",
        Subtitle = "Opens your default browser",
        Kind = SearchResultKind.Web,
        Target = $"https://www.google.com/search?q={Uri.EscapeDataString(query.Trim())}"
    };
}

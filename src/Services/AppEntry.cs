using System.ComponentModel;
using System.Windows.Media;

namespace Harbor.Services;

/// <summary>
/// One installed app from Shell\AppsFolder. The icon is decoded on demand and announced through
/// PropertyChanged, so lists can bind to it before it exists.
/// </summary>
public sealed class AppEntry(string name, string id) : INotifyPropertyChanged
{
    private ImageSource? _icon;
    private bool _iconLoaded;

    public string Name { get; } = name;
    /// <summary>The AppsFolder item's path: an AUMID or a file path.</summary>
    public string Id { get; } = id;
    public string PinPath => AppCatalog.AppsFolderPrefix + Id;

    public ImageSource? Icon
    {
        get => _icon;
        private set
        {
            _icon = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Decodes the icon once; later calls return at once.</summary>
    public void EnsureIcon()
    {
        if (_iconLoaded) return;
        _iconLoaded = true;
        Icon = IconOverrides.ForApp(PinPath);
    }

    /// <summary>
    /// The next EnsureIcon decodes the icon again, from the current icon set; the old one shows until
    /// then.
    /// </summary>
    public void ResetIcon() => _iconLoaded = false;
}

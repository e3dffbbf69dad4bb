using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows;
using VisionBotStudio.Core.Localization;

namespace SelroTro.Setup;

/// <summary>
/// Notifies the wizard UI when its language or direction changes.
/// </summary>
public sealed class SetupLocalization : INotifyPropertyChanged
{
    private SetupLocalization()
    {
        // Language changes may be raised off the UI thread, so they are marshalled to the
        // dispatcher. Without a running application the refresh runs inline. The singleton never
        // unsubscribes.
        LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                Refresh();
                return;
            }
            _ = dispatcher.BeginInvoke(Refresh);
        };
    }

    /// <summary>The process-wide setup localization binding source.</summary>
    public static SetupLocalization Instance
    {
        get;
    } = new();

    /// <summary>Gets the catalog text for a key.</summary>
    public string this[string key] => SetupText.Text(key);

    /// <summary>Gets the current catalog's reading direction.</summary>
    public FlowDirection Direction =>
        LocalizationService.Instance.LanguageCode == "ar"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Refresh()
    {
        // "Item[]" tells WPF that every indexer value changed, so all key bindings re-read their
        // text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Direction)));
    }
}

/// <summary>Resolves a localization key against the setup localization catalog.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class SetupLocExtension : MarkupExtension
{
    /// <summary>Creates a binding to the named setup catalog key.</summary>
    public SetupLocExtension(string key)
    {
        Key = key;
    }

    /// <summary>The requested catalog key.</summary>
    public string Key
    {
        get;
    }

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The path "[key]" binds to the indexer above. OneWay lets the text follow language
        // changes.
        var binding = new Binding($"[{Key}]")
        {
            Source = SetupLocalization.Instance,
            Mode = BindingMode.OneWay,
        };
        return binding.ProvideValue(serviceProvider);
    }
}

internal sealed record SetupLanguageChoice(string Code, string Label);

internal static class SetupText
{
    internal static string Text(string key, params object[] arguments) =>
        LocalizationService.Instance.Text(key, arguments);
}

// Stand-in for WPFLocalizeExtension's markup extension (the package is not served here):
// {lex:Loc Key} binds to the key's text, which follows LocalizeDictionary.Culture.
using System.Windows.Data;
using System.Windows.Markup;
using WPFLocalizeExtension.Engine;

namespace WPFLocalizeExtension.Extensions;

public sealed class LocExtension : MarkupExtension
{
    public LocExtension() { }

    public LocExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocalizeDictionary.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
}

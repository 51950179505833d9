// Stand-in for WPF-UI 4.x (not served here): the {ui:SymbolIcon Name} markup extension.
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

[ContentProperty(nameof(Symbol))]
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension()
    {
    }

    public SymbolIconExtension(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(Symbol);
}

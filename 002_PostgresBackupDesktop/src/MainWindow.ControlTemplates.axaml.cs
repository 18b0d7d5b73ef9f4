/*
 * Builds MainWindow's control templates in code rather than in markup: a rounded card, a compact
 * pill and a StackPanel items panel. Each of the two border templates makes a Border named "bd"
 * and puts a ContentPresenter inside it, which it gets from the shared CreateContentPresenter
 * helper. Only the card forwards the templated control's background, border brush and thickness.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace PostgresBackup.Desktop;

public partial class MainWindow : Window
{
    /// <summary>Rounded card: the "bd" border takes the templated control's background, border brush and thickness.</summary>
    private static readonly IControlTemplate s_CardTemplate = new FuncControlTemplate((_, scope) =>
    {
        var border = new Border
        {
            Name = "bd",
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(14, 10, 14, 10),
        };
        // Registering "bd" in the template's name scope lets code or styles look the border up by
        // name once the template is applied.
        scope.Register("bd", border);
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Child = CreateContentPresenter();
        return border;
    });

    /// <summary>Compact pill: the "bd" border has a transparent background.</summary>
    private static readonly IControlTemplate s_PillTemplate = new FuncControlTemplate((_, scope) =>
    {
        var border = new Border
        {
            Name = "bd",
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            Padding = new Thickness(12, 5, 12, 5),
        };
        scope.Register("bd", border);
        // The pill binds no brush or thickness, so a Background set on the control does not show
        // here.
        border.Child = CreateContentPresenter();
        return border;
    });

    /// <summary>Items laid out in a plain StackPanel.</summary>
    private static readonly ITemplate<Panel?> s_StackItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel());

    private static ContentPresenter CreateContentPresenter()
    {
        var presenter = new ContentPresenter();
        // Both bindings read from the templated parent, so the presenter shows whatever content
        // and content template the owning content control holds.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        return presenter;
    }
}

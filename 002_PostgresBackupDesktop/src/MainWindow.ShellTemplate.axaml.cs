/*
 * Builds the main window's shell template in code: a two-column grid with a fixed sidebar and a
 * content column. The sidebar holds the brand, the scheduler status, the update and license
 * entries and the page list. The content column holds the busy and notice banners, the selected
 * page and a status bar. The root is meant as the template of a TabControl-style parent, whose
 * items panel and selected content reach PART_ItemsPresenter and PART_SelectedContentHost through
 * template bindings, with both parts registered in the name scope taken from the service provider.
 * Path-based bindings resolve against the inherited data context, which must expose the named
 * flags, texts and commands, while theme brushes come through SetResource and fixed colours
 * through Solid.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using FluentIcons.Avalonia.Internals;
using PostgresBackup.Desktop.Controls;

namespace PostgresBackup.Desktop;

public partial class MainWindow : Window
{
    private partial class ShellTemplate
    {
        /// <summary>
        /// The provider is consulted only for an INameScope. A null provider, or one without a name
        /// scope, still builds the whole tree, but the two PART_ parts are then only named and not
        /// registered, so a lookup through the name scope will not find them. Each call creates a
        /// new tree, including a new logo bitmap.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            // Static values below use template priority, so a local value set later on any of
            // these controls overrides them. The template value is kept underneath and returns
            // when that local value is cleared.
            const BindingPriority Template = BindingPriority.Template;

            // Binds the property to a resource lookup from the target's place in the tree instead
            // of copying a value once. The property therefore picks up the resource once the
            // element is attached where the key resolves, and follows later changes to that
            // resource. It uses the same priority as the Template constant above.
            static void SetResource(StyledElement target, AvaloniaProperty property, string key) =>
                target.Bind(property, target.GetResourceObservable(key), BindingPriority.Template);

            // The uint is read as ARGB with alpha in the top byte: 0xFFFFFFFF is opaque white, and
            // 0x00FFFFFF, used for the version link, is fully transparent. A new immutable brush
            // is made on each call.
            static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

            var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

            // Column 0 is a fixed 236 pixels for the sidebar and the star column 1 takes all
            // remaining width, so narrowing the window only shrinks the content area.
            var root = new Grid { ColumnDefinitions = new ColumnDefinitions("236,*") };

            // Sidebar
            var sidebar = new Border();
            // The sidebar stays in the default column 0; only the content grid sets Grid.Column.
            root.Children.Add(sidebar);
            SetResource(sidebar, Border.BackgroundProperty, "SidebarBrush");

            // Docking order decides the layout. Brand docks top, then the status tile, update
            // button and license button dock bottom in that order, so each later one sits above
            // the previous. The workspace caption docks top below the brand, and the items
            // presenter, as last child, fills what is left under DockPanel's default
            // LastChildFill.
            var sidebarDock = new DockPanel();
            sidebar.Child = sidebarDock;

            var brand = new StackPanel();
            sidebarDock.Children.Add(brand);
            brand.SetValue(DockPanel.DockProperty, Dock.Top, Template);
            brand.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, Template);
            // Thickness values run left, top, right, bottom: 22 in from the left, 24 below the top
            // edge and 28 of space before the workspace caption.
            brand.SetValue(Layoutable.MarginProperty, new Thickness(22, 24, 16, 28), Template);

            var logoFrame = new Border();
            brand.Children.Add(logoFrame);
            // A 38-pixel square with radius 10 gives rounded corners. The 26-pixel logo inside is
            // centred, leaving (38 − 26) / 2 = 6 pixels of gradient on each side.
            logoFrame.SetValue(Layoutable.WidthProperty, 38d, Template);
            logoFrame.SetValue(Layoutable.HeightProperty, 38d, Template);
            logoFrame.SetValue(Border.CornerRadiusProperty, new CornerRadius(10), Template);
            SetResource(logoFrame, Border.BackgroundProperty, "BrandGradientBrush");

            var logo = new Image();
            logoFrame.Child = logo;
            // The bitmap is loaded from the application's embedded assets when Build runs; if the
            // avares URI does not resolve, AssetLoader.Open throws and no tree is returned.
            logo.SetValue(Image.SourceProperty, new Bitmap(AssetLoader.Open(new Uri("avares://PostgresBackup/Assets/PostgresBackup_256.png"))), Template);
            logo.SetValue(Layoutable.WidthProperty, 26d, Template);
            logo.SetValue(Layoutable.HeightProperty, 26d, Template);
            // High-quality interpolation smooths the bitmap as it is scaled into the 26×26 box.
            RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);

            var brandText = new StackPanel();
            brand.Children.Add(brandText);
            brandText.SetValue(Layoutable.MarginProperty, new Thickness(12, 0, 0, 0), Template);
            brandText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);

            var productName = new TextBlock();
            brandText.Children.Add(productName);
            productName.SetValue(TextBlock.TextProperty, "PostgresBackup", Template);
            productName.SetValue(TextBlock.ForegroundProperty, Solid(0xFFFFFFFF), Template);
            productName.SetValue(TextBlock.FontSizeProperty, 16d, Template);
            productName.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);

            var tagline = new TextBlock();
            brandText.Children.Add(tagline);
            tagline.SetValue(TextBlock.TextProperty, "Clone · Back up · Restore", Template);
            // The tagline takes a theme colour through the resource lookup, while the product name
            // above uses fixed opaque white.
            SetResource(tagline, TextBlock.ForegroundProperty, "SidebarTextBrush");
            tagline.SetValue(TextBlock.FontSizeProperty, 11.5, Template);

            // Scheduler status
            var statusTile = new StatusTile();
            // Added before the update and license buttons, so with Dock.Bottom it occupies the
            // very bottom of the sidebar.
            sidebarDock.Children.Add(statusTile);
            statusTile.SetValue(DockPanel.DockProperty, Dock.Bottom, Template);
            statusTile.SetValue(Layoutable.MarginProperty, new Thickness(16, 0, 16, 20), Template);
            statusTile.SetValue(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12), Template);
            statusTile.SetValue(Border.CornerRadiusProperty, new CornerRadius(10), Template);
            SetResource(statusTile, Border.BackgroundProperty, "SidebarHoverBrush");
            // Gives screen readers one combined name for the tile. BoolText receives
            // SchedulerInstalled, with a pipe-separated pair of texts as its parameter. The Polite
            // live setting lets changes of that name be announced without interrupting the user.
            statusTile.Bind(AutomationProperties.NameProperty, new Binding("SchedulerInstalled")
            {
                Converter = BoolText,
                ConverterParameter = "Scheduler: Running|Scheduler: Stopped",
            });
            statusTile.SetValue(AutomationProperties.LiveSettingProperty, AutomationLiveSetting.Polite, Template);

            // The Auto column holds the 10-pixel dot and the star column gives the texts the rest
            // of the tile width.
            var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            statusTile.Child = statusGrid;

            var schedulerDot = new Ellipse();
            statusGrid.Children.Add(schedulerDot);
            schedulerDot.Classes.Add("schedDot");
            // The "on" class is present exactly while SchedulerInstalled is true. No fill is set
            // on the dot here, so its colour for either state comes only from styles matching
            // "schedDot" and "on". The anchor argument is passed as null with the null-forgiving
            // operator.
            schedulerDot.BindClass("on", new Binding("SchedulerInstalled"), null!);
            schedulerDot.SetValue(Layoutable.WidthProperty, 10d, Template);
            schedulerDot.SetValue(Layoutable.HeightProperty, 10d, Template);
            schedulerDot.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);

            var statusText = new StackPanel();
            statusGrid.Children.Add(statusText);
            statusText.SetValue(Grid.ColumnProperty, 1, Template);
            statusText.SetValue(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0), Template);

            var schedulerCaption = new TextBlock();
            statusText.Children.Add(schedulerCaption);
            schedulerCaption.SetValue(TextBlock.TextProperty, "Scheduler", Template);
            SetResource(schedulerCaption, TextBlock.ForegroundProperty, "SidebarTextBrush");
            schedulerCaption.SetValue(TextBlock.FontSizeProperty, 11d, Template);

            // Uses the same converter and flag as the tile's automation name, with shorter texts,
            // so the visible state and the announced name change together.
            var schedulerState = new TextBlock();
            statusText.Children.Add(schedulerState);
            schedulerState.Bind(TextBlock.TextProperty, new Binding("SchedulerInstalled")
            {
                Converter = BoolText,
                ConverterParameter = "Running|Stopped",
            });
            schedulerState.SetValue(TextBlock.ForegroundProperty, Solid(0xFFFFFFFF), Template);
            schedulerState.SetValue(TextBlock.FontSizeProperty, 13d, Template);
            schedulerState.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);

            // Update entry
            var updateButton = new Button();
            // Docked bottom after the status tile, so it sits directly above it.
            sidebarDock.Children.Add(updateButton);
            updateButton.SetValue(DockPanel.DockProperty, Dock.Bottom, Template);
            updateButton.Classes.Add("side");
            updateButton.Classes.Add("update");
            updateButton.SetValue(Layoutable.MarginProperty, new Thickness(16, 0, 16, 10), Template);
            // Shares OpenUpdateCommand with the version link in the status bar. The button is
            // shown only while IsUpdateAvailable is true, and otherwise takes no space in the dock
            // layout.
            updateButton.Bind(Button.CommandProperty, new Binding("OpenUpdateCommand"));
            updateButton.Bind(AutomationProperties.NameProperty, new Binding("UpdateNavLabel"));
            updateButton.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateAvailable"));

            var updateGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            updateButton.Content = updateGrid;

            var updateIcon = new AppIcon();
            updateGrid.Children.Add(updateIcon);
            // The glyph is a fixed literal here, unlike the license icon, whose glyph follows
            // IsLicensed.
            updateIcon.SetValue(AppIcon.GlyphProperty, "\uE896", Template);
            updateIcon.SetValue(GenericIcon.FontSizeProperty, 14d, Template);
            updateIcon.SetValue(TemplatedControl.ForegroundProperty, Solid(0xFFFFFFFF), Template);

            var updateText = new StackPanel();
            updateGrid.Children.Add(updateText);
            updateText.SetValue(Grid.ColumnProperty, 1, Template);
            updateText.SetValue(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0), Template);

            var updateTitle = new TextBlock();
            updateText.Children.Add(updateTitle);
            // Bound to the same UpdateNavLabel as the button's automation name. It trims with an
            // ellipsis to stay on one line in the narrow sidebar.
            updateTitle.Bind(TextBlock.TextProperty, new Binding("UpdateNavLabel"));
            updateTitle.SetValue(TextBlock.ForegroundProperty, Solid(0xFFFFFFFF), Template);
            updateTitle.SetValue(TextBlock.FontSizeProperty, 12.5, Template);
            updateTitle.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            updateTitle.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis, Template);

            var updateHint = new TextBlock();
            updateText.Children.Add(updateHint);
            updateHint.SetValue(TextBlock.TextProperty, "See what's new and install", Template);
            updateHint.SetValue(TextBlock.ForegroundProperty, Solid(0xFFC7D8FB), Template);
            updateHint.SetValue(TextBlock.FontSizeProperty, 11d, Template);

            // License entry
            var licenseButton = new Button();
            // Docked bottom after the update button, so it stacks above it. While the update
            // button is hidden, it sits directly above the status tile.
            sidebarDock.Children.Add(licenseButton);
            licenseButton.SetValue(DockPanel.DockProperty, Dock.Bottom, Template);
            licenseButton.Classes.Add("side");
            licenseButton.Classes.Add("license");
            licenseButton.SetValue(Layoutable.MarginProperty, new Thickness(16, 0, 16, 10), Template);
            licenseButton.Bind(Button.CommandProperty, new Binding("ChangeKeyCommand"));
            licenseButton.Bind(AutomationProperties.NameProperty, new Binding("ChangeKeyNavLabel"));

            var licenseGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            licenseButton.Content = licenseGrid;

            var licenseIcon = new AppIcon();
            licenseGrid.Children.Add(licenseIcon);
            licenseIcon.Classes.Add("licIcon");
            // The "licensed" and "expired" classes track IsLicensed and IsExpired independently,
            // so both can be present at once. No foreground is set on this icon, so any colouring
            // for these states has to come from styles.
            licenseIcon.BindClass("licensed", new Binding("IsLicensed"), null!);
            licenseIcon.BindClass("expired", new Binding("IsExpired"), null!);
            licenseIcon.SetValue(GenericIcon.FontSizeProperty, 14d, Template);
            // The glyph comes from BoolText with a pipe-separated pair of glyph strings as its
            // parameter, so the icon's shape follows IsLicensed.
            licenseIcon.Bind(AppIcon.GlyphProperty, new Binding("IsLicensed")
            {
                Converter = BoolText,
                ConverterParameter = "\uE73E|\uE8D7",
            });

            var licenseText = new StackPanel();
            licenseGrid.Children.Add(licenseText);
            licenseText.SetValue(Grid.ColumnProperty, 1, Template);
            licenseText.SetValue(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0), Template);

            var licenseTitle = new TextBlock();
            licenseText.Children.Add(licenseTitle);
            licenseTitle.Bind(TextBlock.TextProperty, new Binding("LicenseTitle"));
            licenseTitle.SetValue(TextBlock.ForegroundProperty, Solid(0xFFFFFFFF), Template);
            licenseTitle.SetValue(TextBlock.FontSizeProperty, 12.5, Template);
            licenseTitle.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            // Title and detail wrap instead of trimming, so long license texts make the button
            // taller rather than being cut.
            licenseTitle.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, Template);

            var licenseDetail = new TextBlock();
            licenseText.Children.Add(licenseDetail);
            licenseDetail.Bind(TextBlock.TextProperty, new Binding("LicenseDetail"));
            SetResource(licenseDetail, TextBlock.ForegroundProperty, "SidebarTextBrush");
            licenseDetail.SetValue(TextBlock.FontSizeProperty, 11d, Template);
            licenseDetail.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, Template);

            // Page list
            var workspaceCaption = new TextBlock();
            // Docked top after the brand, so it sits below the brand and above the page list.
            sidebarDock.Children.Add(workspaceCaption);
            workspaceCaption.SetValue(DockPanel.DockProperty, Dock.Top, Template);
            workspaceCaption.SetValue(TextBlock.TextProperty, "WORKSPACE", Template);
            workspaceCaption.SetValue(TextBlock.ForegroundProperty, Solid(0xFF5B6E8A), Template);
            workspaceCaption.SetValue(TextBlock.FontSizeProperty, 10.5, Template);
            workspaceCaption.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            workspaceCaption.SetValue(Layoutable.MarginProperty, new Thickness(26, 0, 0, 8), Template);

            // The last dock child, so it fills the space between the caption and the bottom-docked
            // entries. Its PART_ name is set and registered so it can be found through the
            // template's name scope. Its panel comes from the templated parent's ItemsPanel
            // through a template binding.
            var itemsPresenter = new ItemsPresenter();
            sidebarDock.Children.Add(itemsPresenter);
            itemsPresenter.Name = "PART_ItemsPresenter";
            nameScope?.Register("PART_ItemsPresenter", itemsPresenter);
            itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));

            // Content area
            var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            // Row 0 (Auto) holds the banners, row 1 (star) the selected page and row 2 (Auto) the
            // status bar. Showing a banner therefore pushes the page down and shrinks it rather
            // than overlapping it.
            root.Children.Add(content);
            content.SetValue(Grid.ColumnProperty, 1, Template);

            // Both banners stack here. When both are visible the busy banner is above the notice,
            // and with neither visible row 0 takes no height.
            var banners = new StackPanel();
            content.Children.Add(banners);
            banners.SetValue(Grid.RowProperty, 0, Template);

            // Work in progress banner
            var busyBanner = new Border();
            banners.Children.Add(busyBanner);
            SetResource(busyBanner, Border.BackgroundProperty, "PrimarySoftBrush");
            busyBanner.SetValue(Border.BorderBrushProperty, Solid(0xFFC7D8FB), Template);
            busyBanner.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1), Template);
            busyBanner.SetValue(Decorator.PaddingProperty, new Thickness(32, 12, 32, 12), Template);
            // IsBusy drives three things: this banner's visibility, the spin class on its icon and
            // the status bar's working panel.
            busyBanner.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
            busyBanner.SetValue(AutomationProperties.LiveSettingProperty, AutomationLiveSetting.Polite, Template);
            busyBanner.SetValue(AutomationProperties.NameProperty, "Work in progress", Template);

            // Columns hold the badge (Auto), the texts and progress bar (star) and the elapsed
            // time (Auto, right-aligned).
            var busyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            busyBanner.Child = busyGrid;

            var busyBadge = new Border();
            busyGrid.Children.Add(busyBadge);
            busyBadge.SetValue(Layoutable.WidthProperty, 32d, Template);
            busyBadge.SetValue(Layoutable.HeightProperty, 32d, Template);
            // Radius 16 is half of the 32-pixel side, which makes the white badge a circle.
            busyBadge.SetValue(Border.CornerRadiusProperty, new CornerRadius(16), Template);
            busyBadge.SetValue(Border.BackgroundProperty, Solid(0xFFFFFFFF), Template);
            busyBadge.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);

            var busyIcon = new AppIcon();
            busyBadge.Child = busyIcon;
            busyIcon.SetValue(AppIcon.GlyphProperty, "\uE895", Template);
            busyIcon.SetValue(GenericIcon.FontSizeProperty, 15d, Template);
            // The "spin" class is present only while IsBusy is true. No animation is set here, so
            // the icon turns only if a style supplies one.
            busyIcon.BindClass("spin", new Binding("IsBusy"), null!);
            SetResource(busyIcon, TemplatedControl.ForegroundProperty, "PrimaryBrush");
            busyIcon.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, Template);

            var busyText = new StackPanel();
            busyGrid.Children.Add(busyText);
            busyText.SetValue(Grid.ColumnProperty, 1, Template);
            busyText.SetValue(Layoutable.MarginProperty, new Thickness(14, 0, 16, 0), Template);
            busyText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);

            var busyTitle = new TextBlock();
            busyText.Children.Add(busyTitle);
            // Title, Detail and Elapsed are bound without converters, so each shows whatever its
            // property renders to as text.
            busyTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            busyTitle.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            busyTitle.SetValue(TextBlock.FontSizeProperty, 13.5, Template);
            busyTitle.SetValue(TextBlock.ForegroundProperty, Solid(0xFF1E3A8A), Template);
            busyTitle.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis, Template);

            var busyDetail = new TextBlock();
            busyText.Children.Add(busyDetail);
            busyDetail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            busyDetail.SetValue(TextBlock.FontSizeProperty, 12d, Template);
            SetResource(busyDetail, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            busyDetail.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis, Template);
            busyDetail.SetValue(Layoutable.MarginProperty, new Thickness(0, 2, 0, 6), Template);

            // Indeterminate, so it shows activity without a progress value. Height and MinHeight
            // are both 4, so no larger minimum can outweigh Height and make the bar taller.
            // MinWidth 0 lets it narrow to its column.
            var busyProgress = new ProgressBar();
            busyText.Children.Add(busyProgress);
            busyProgress.SetValue(ProgressBar.IsIndeterminateProperty, true, Template);
            busyProgress.SetValue(Layoutable.HeightProperty, 4d, Template);
            busyProgress.SetValue(Layoutable.MinHeightProperty, 4d, Template);
            busyProgress.SetValue(Layoutable.MinWidthProperty, 0d, Template);
            SetResource(busyProgress, TemplatedControl.ForegroundProperty, "PrimaryBrush");
            busyProgress.SetValue(TemplatedControl.BackgroundProperty, Solid(0xFFD6E3FD), Template);
            busyProgress.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), Template);

            var elapsedPanel = new StackPanel();
            busyGrid.Children.Add(elapsedPanel);
            elapsedPanel.SetValue(Grid.ColumnProperty, 2, Template);
            elapsedPanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);
            elapsedPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, Template);

            var elapsedCaption = new TextBlock();
            elapsedPanel.Children.Add(elapsedCaption);
            elapsedCaption.SetValue(TextBlock.TextProperty, "ELAPSED", Template);
            elapsedCaption.SetValue(TextBlock.FontSizeProperty, 10d, Template);
            elapsedCaption.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            SetResource(elapsedCaption, TextBlock.ForegroundProperty, "TextMutedBrush");
            elapsedCaption.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, Template);

            var elapsedValue = new TextBlock();
            elapsedPanel.Children.Add(elapsedValue);
            elapsedValue.Bind(TextBlock.TextProperty, new Binding("Elapsed"));
            elapsedValue.SetValue(TextBlock.FontSizeProperty, 18d, Template);
            elapsedValue.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            elapsedValue.SetValue(TextBlock.ForegroundProperty, Solid(0xFF1E3A8A), Template);
            SetResource(elapsedValue, TextBlock.FontFamilyProperty, "MonoFont");
            elapsedValue.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, Template);

            // Notice bar
            var notice = new Border();
            // Added after the busy banner, so it appears below it in the stack.
            banners.Children.Add(notice);
            notice.Classes.Add("notice");
            // The "warning" class follows HasWarning, while the bar's visibility follows
            // HasNotice, so a warning flag alone does not show the bar. No background or border
            // brush is set here, so the bar's colours come only from styles on "notice" and
            // "warning".
            notice.BindClass("warning", new Binding("HasWarning"), null!);
            notice.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1), Template);
            notice.SetValue(Decorator.PaddingProperty, new Thickness(32, 14, 32, 14), Template);
            notice.Bind(Visual.IsVisibleProperty, new Binding("HasNotice"));
            notice.SetValue(AutomationProperties.LiveSettingProperty, AutomationLiveSetting.Polite, Template);
            // The automation name is the notice message, so with the Polite live setting a changed
            // message is announced.
            notice.Bind(AutomationProperties.NameProperty, new Binding("NoticeMessage"));

            var noticeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            notice.Child = noticeGrid;

            // A plain Panel overlays both icons in one cell. Their opposite HasWarning bindings
            // leave exactly one of them visible at a time.
            var noticeIcons = new Panel();
            noticeGrid.Children.Add(noticeIcons);
            noticeIcons.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, Template);
            noticeIcons.SetValue(Layoutable.MarginProperty, new Thickness(0, 1, 14, 0), Template);

            var successIcon = new AppIcon();
            noticeIcons.Children.Add(successIcon);
            successIcon.SetValue(AppIcon.GlyphProperty, "\uE73E", Template);
            successIcon.SetValue(GenericIcon.FontSizeProperty, 18d, Template);
            SetResource(successIcon, TemplatedControl.ForegroundProperty, "SuccessBrush");
            // The leading "!" in the path negates the bool, so this icon shows while HasWarning is
            // false and the warning icon below shows while it is true.
            successIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasWarning"));

            var warningIcon = new AppIcon();
            noticeIcons.Children.Add(warningIcon);
            warningIcon.SetValue(AppIcon.GlyphProperty, "\uE7BA", Template);
            warningIcon.SetValue(GenericIcon.FontSizeProperty, 18d, Template);
            SetResource(warningIcon, TemplatedControl.ForegroundProperty, "WarningBrush");
            warningIcon.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));

            var noticeText = new StackPanel();
            noticeGrid.Children.Add(noticeText);
            noticeText.SetValue(Grid.ColumnProperty, 1, Template);
            noticeText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);

            var noticeMessage = new TextBlock();
            noticeText.Children.Add(noticeMessage);
            noticeMessage.Bind(TextBlock.TextProperty, new Binding("NoticeMessage"));
            noticeMessage.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            noticeMessage.SetValue(TextBlock.FontSizeProperty, 14d, Template);
            noticeMessage.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, Template);

            var noticeDetail = new TextBlock();
            noticeText.Children.Add(noticeDetail);
            noticeDetail.Bind(TextBlock.TextProperty, new Binding("NoticeDetail"));
            noticeDetail.SetValue(TextBlock.FontSizeProperty, 12.5, Template);
            noticeDetail.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, Template);
            noticeDetail.SetValue(Layoutable.MarginProperty, new Thickness(0, 3, 0, 0), Template);
            SetResource(noticeDetail, TextBlock.ForegroundProperty, "TextSecondaryBrush");

            var noticeActions = new StackPanel();
            noticeGrid.Children.Add(noticeActions);
            noticeActions.SetValue(Grid.ColumnProperty, 2, Template);
            noticeActions.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, Template);
            noticeActions.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);
            noticeActions.SetValue(Layoutable.MarginProperty, new Thickness(16, 0, 0, 0), Template);

            // UpdateActionLabel supplies both the content and the visibility.
            // ObjectConverters.IsNotNull hides the button only for null, so an empty string still
            // shows an empty button.
            var noticeAction = new Button();
            noticeActions.Children.Add(noticeAction);
            noticeAction.Classes.Add("primary");
            noticeAction.Bind(ContentControl.ContentProperty, new Binding("UpdateActionLabel"));
            noticeAction.Bind(Button.CommandProperty, new Binding("GoToUpdateCommand"));
            noticeAction.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0), Template);
            noticeAction.Bind(Visual.IsVisibleProperty, new Binding("UpdateActionLabel")
            {
                Converter = ObjectConverters.IsNotNull,
            });

            // Dismiss shows whenever the notice is visible and runs DismissNoticeCommand; its text
            // and automation name are fixed.
            var dismissButton = new Button();
            noticeActions.Children.Add(dismissButton);
            dismissButton.Classes.Add("secondary");
            dismissButton.SetValue(ContentControl.ContentProperty, "Dismiss", Template);
            dismissButton.Bind(Button.CommandProperty, new Binding("DismissNoticeCommand"));
            dismissButton.SetValue(AutomationProperties.NameProperty, "Dismiss notice", Template);

            // Selected page
            var contentHost = new ContentPresenter();
            // Named and registered as PART_SelectedContentHost. Its content and content template
            // follow the parent's SelectedContent and SelectedContentTemplate through template
            // bindings, so changing the selection swaps what appears here.
            content.Children.Add(contentHost);
            contentHost.Name = "PART_SelectedContentHost";
            nameScope?.Register("PART_SelectedContentHost", contentHost);
            contentHost.SetValue(Grid.RowProperty, 1, Template);
            // The 32-pixel left and right margins line up with the 32-pixel horizontal padding of
            // the banners and the status bar.
            contentHost.SetValue(Layoutable.MarginProperty, new Thickness(32, 28, 32, 20), Template);
            contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
            contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));

            // Status bar
            var statusBar = new Border();
            content.Children.Add(statusBar);
            statusBar.SetValue(Grid.RowProperty, 2, Template);
            statusBar.SetValue(Border.BackgroundProperty, Solid(0xFFFFFFFF), Template);
            SetResource(statusBar, Border.BorderBrushProperty, "BorderBrush");
            statusBar.SetValue(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0), Template);
            statusBar.SetValue(Decorator.PaddingProperty, new Thickness(32, 9, 32, 9), Template);

            // Columns hold the icon, the message, the working indicator and the version link. The
            // message column is star, so long text trims there. The working panel collapses when
            // not busy, and the version link stays at the right edge.
            var statusBarGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            statusBar.Child = statusBarGrid;

            var statusIcon = new AppIcon();
            statusBarGrid.Children.Add(statusIcon);
            statusIcon.SetValue(AppIcon.GlyphProperty, "\uE946", Template);
            statusIcon.SetValue(GenericIcon.FontSizeProperty, 13d, Template);
            SetResource(statusIcon, TemplatedControl.ForegroundProperty, "TextMutedBrush");
            statusIcon.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0), Template);

            var statusMessage = new TextBlock();
            statusBarGrid.Children.Add(statusMessage);
            statusMessage.SetValue(Grid.ColumnProperty, 1, Template);
            SetResource(statusMessage, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            statusMessage.SetValue(TextBlock.FontSizeProperty, 12.5, Template);
            statusMessage.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis, Template);
            statusMessage.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);
            // TokenDisplay passes through ReadyIfEmpty before display. The result trims with an
            // ellipsis to fit the star column.
            statusMessage.Bind(TextBlock.TextProperty, new Binding("TokenDisplay")
            {
                Converter = ReadyIfEmpty,
            });

            var workingPanel = new StackPanel();
            statusBarGrid.Children.Add(workingPanel);
            workingPanel.SetValue(Grid.ColumnProperty, 2, Template);
            workingPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, Template);
            // Bound to IsBusy like the busy banner, so the status bar shows the working indicator
            // exactly while the banner is visible.
            workingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

            var workingProgress = new ProgressBar();
            workingPanel.Children.Add(workingProgress);
            workingProgress.SetValue(ProgressBar.IsIndeterminateProperty, true, Template);
            workingProgress.SetValue(Layoutable.WidthProperty, 120d, Template);
            workingProgress.SetValue(Layoutable.MinWidthProperty, 0d, Template);
            workingProgress.SetValue(Layoutable.HeightProperty, 4d, Template);
            workingProgress.SetValue(Layoutable.MinHeightProperty, 4d, Template);
            SetResource(workingProgress, TemplatedControl.ForegroundProperty, "PrimaryBrush");
            SetResource(workingProgress, TemplatedControl.BackgroundProperty, "PrimarySoftBrush");
            workingProgress.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), Template);
            workingProgress.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);

            var workingText = new TextBlock();
            workingPanel.Children.Add(workingText);
            workingText.SetValue(TextBlock.TextProperty, "Working…", Template);
            SetResource(workingText, TextBlock.ForegroundProperty, "PrimaryBrush");
            workingText.SetValue(TextBlock.FontSizeProperty, 12.5, Template);
            workingText.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            workingText.SetValue(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0), Template);
            workingText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);

            // Runs the same OpenUpdateCommand as the sidebar update button. The tooltip and
            // automation name share CopyVersionTooltip.
            var versionLink = new Button();
            statusBarGrid.Children.Add(versionLink);
            versionLink.SetValue(Grid.ColumnProperty, 3, Template);
            versionLink.Classes.Add("link");
            versionLink.Classes.Add("versionLink");
            versionLink.SetValue(Layoutable.MarginProperty, new Thickness(24, 0, 0, 0), Template);
            versionLink.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, Template);
            versionLink.Bind(Button.CommandProperty, new Binding("OpenUpdateCommand"));
            versionLink.Bind(ToolTip.TipProperty, new Binding("CopyVersionTooltip"));
            versionLink.Bind(AutomationProperties.NameProperty, new Binding("CopyVersionTooltip"));

            var versionContent = new StackPanel();
            versionLink.Content = versionContent;
            versionContent.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, Template);
            // Alpha 0 gives a transparent but non-null background. The whole panel, including the
            // gaps between the texts, then takes pointer hits instead of only the glyphs.
            versionContent.SetValue(Panel.BackgroundProperty, Solid(0x00FFFFFF), Template);

            var versionLabel = new TextBlock();
            versionContent.Children.Add(versionLabel);
            versionLabel.Bind(TextBlock.TextProperty, new Binding("CopyVersionLabel"));
            versionLabel.SetValue(TextBlock.FontSizeProperty, 12d, Template);
            SetResource(versionLabel, TextBlock.ForegroundProperty, "TextMutedBrush");

            var whatsNew = new TextBlock();
            versionContent.Children.Add(whatsNew);
            whatsNew.Classes.Add("notes");
            whatsNew.SetValue(TextBlock.TextProperty, " · What's new", Template);
            whatsNew.SetValue(TextBlock.FontSizeProperty, 12d, Template);
            SetResource(whatsNew, TextBlock.ForegroundProperty, "PrimaryBrush");
            // whatsNew and updateAvailable bind to opposite forms of IsUpdateAvailable, so exactly
            // one suffix follows the version label; both carry the "notes" class.
            whatsNew.Bind(Visual.IsVisibleProperty, new Binding("!IsUpdateAvailable"));

            var updateAvailable = new TextBlock();
            versionContent.Children.Add(updateAvailable);
            updateAvailable.Classes.Add("notes");
            updateAvailable.SetValue(TextBlock.TextProperty, " · Update available", Template);
            updateAvailable.SetValue(TextBlock.FontSizeProperty, 12d, Template);
            updateAvailable.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, Template);
            SetResource(updateAvailable, TextBlock.ForegroundProperty, "PrimaryBrush");
            updateAvailable.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateAvailable"));

            // Returns the root grid; every control created above is reachable from it through
            // Children, Child or Content.
            return root;
        }
    }
}

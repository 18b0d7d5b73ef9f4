/*
 * Builds the job list's cell controls in code. Each method returns a new control whose bindings
 * read from the row's data context, which is a job item. The job cell places an icon beside the
 * job name and a target line. That target line is computed from the job's server id, its database
 * name and the window's server list. Brushes and converters are looked up on the window at build
 * time, and a missing resource becomes null through the as cast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PostgresBackup.Desktop.Controls;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class MainWindow : Window
{
	private Control BuildJobCell()
	{
		var panel = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };

		var iconHost = new Border
		{
			Width = 34,
			Height = 34,
			CornerRadius = new CornerRadius(8),
			Background = this.FindResource("PrimarySoftBrush") as IBrush
		};
		// Docking the icon left, with the text stack added last, lets the text fill the remaining
		// width.
		DockPanel.SetDock(iconHost, Dock.Left);

		var icon = new AppIcon
		{
			Glyph = "\uE74E",
			FontSize = 15,
			Foreground = this.FindResource("PrimaryBrush") as IBrush,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		iconHost.Child = icon;
		panel.Children.Add(iconHost);

		var texts = new StackPanel
		{
			Margin = new Thickness(12, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center
		};
		panel.Children.Add(texts);

		var name = new TextBlock { FontWeight = FontWeight.SemiBold };
		name.Classes.Add("cellText");
		name.Bind(TextBlock.TextProperty, new Binding("Name"));
		name.Bind(ToolTip.TipProperty, new Binding("Name"));
		texts.Children.Add(name);

		var target = new TextBlock { FontSize = 12 };
		target.Classes.Add("cellMuted");
		target.Classes.Add("jobTarget");
		// The missing class is set only while this block's own displayed text equals this exact
		// warning string, so the converter's output must match it character for character.
		target.BindClass("missing", new Binding("Text")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.Self),
			Converter = ObjectConverters.Equal,
			ConverterParameter = "⚠ Server missing — edit this job"
		}, null);

		var targetText = new MultiBinding
		{
			Converter = this.FindResource("JobTarget") as IMultiValueConverter
		};
		targetText.Bindings.Add(new Binding("ServerId"));
		targetText.Bindings.Add(new Binding("DatabaseName"));
		// The row's data context is the job, so the server list is reached through the ancestor
		// window's DataContext instead.
		targetText.Bindings.Add(new Binding("DataContext.Servers")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
		});
		// A change in Count makes the converter run again when servers are added or removed, even
		// though the Servers reference itself stays the same.
		targetText.Bindings.Add(new Binding("DataContext.Servers.Count")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
		});
		target.Bind(TextBlock.TextProperty, targetText);
		texts.Children.Add(target);

		return panel;
	}

	private Control BuildScheduleCell()
	{
		var text = new TextBlock();
		text.Classes.Add("cellMuted");
		text.Bind(TextBlock.TextProperty, new Binding("Schedule"));
		text.FontSize = 12;
		text.Bind(ToolTip.TipProperty, new Binding("Schedule"));
		return text;
	}

	private Control BuildServerCell()
	{
		var text = new TextBlock();
		text.Classes.Add("cellText");
		text.Bind(TextBlock.TextProperty, new Binding("ServerName"));
		return text;
	}

	private Control BuildStatusCell()
	{
		var text = new TextBlock();
		text.Classes.Add("cellText");
		text.Bind(TextBlock.TextProperty, new Binding("LastStatus"));
		// The status text stays short, and hovering shows the fuller LastMessage.
		text.Bind(ToolTip.TipProperty, new Binding("LastMessage"));
		return text;
	}

	private Control BuildLastRunCell()
	{
		var text = new TextBlock();
		text.Classes.Add("cellMuted");
		// Without the FriendlyDate resource the converter is null and LastRunAt is shown
		// unconverted.
		text.Bind(TextBlock.TextProperty, new Binding("LastRunAt")
		{
			Converter = this.FindResource("FriendlyDate") as IValueConverter
		});
		return text;
	}
}

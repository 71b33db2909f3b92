/*
 * Builds, in code, the visual tree for one row in the list of installed versions: a selectable
 * header button, an update button beside it, and a strip of actions beneath it. Almost every value
 * is bound by property name against the row's inherited data context, so the view model decides
 * what is visible, selected or busy. Colours come from resources looked up by key, and fixed
 * captions go through TExtension with the caller's service provider. BuildRow assembles the tree
 * and returns the outer Border, calling CreateSmallButton, BindPath, SetResource and SetText for
 * each piece.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TimeLinkLauncher.Controls;
using Spinner = TimeLinkLauncher.Controls.Spinner;
using TimeLinkLauncher.ViewModels;

namespace TimeLinkLauncher.Views;

public sealed partial class HomeView : UserControl
{
    private partial class VersionRowTemplate
    {
        // Row template for one installed version.
        public static Control BuildRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("vrow");
            // The "selected" class is switched on and off by IsSelected, so styles for selected
            // rows can target this Border.
            row.BindClass("selected", new Binding("IsSelected"), null);
            row.Background = Brushes.Transparent;
            // This is bound to a resource observable rather than set to a fixed brush, so the line
            // colour follows later changes to the "GlassLine" resource.
            SetResource(row, Border.BorderBrushProperty, "GlassLine");
            // The thickness comes from the view model's Separator property, so each row decides
            // for itself whether it draws a dividing line.
            BindPath(row, Border.BorderThicknessProperty, "Separator");

            // A Panel lays all its children over the same area, so the marker and the grid
            // overlap. The marker is added first and is therefore drawn beneath the grid.
            var layers = new Panel();
            row.Child = layers;

            var marker = new Border();
            layers.Children.Add(marker);
            marker.Width = 3;
            marker.HorizontalAlignment = HorizontalAlignment.Left;
            // This gives a 3-pixel bar on the left edge, inset 10 pixels at top and bottom and
            // rounded only on its right corners. It is visible only while IsSelected is true.
            marker.Margin = new Thickness(0, 10, 0, 10);
            marker.CornerRadius = new CornerRadius(0, 2, 2, 0);
            SetResource(marker, Border.BackgroundProperty, "Brand");
            BindPath(marker, Visual.IsVisibleProperty, "IsSelected");

            var grid = new Grid();
            layers.Children.Add(grid);
            // Column 0 takes the remaining width for the header button and column 1 sizes to the
            // update button. Row 0 is the header and row 1 holds the details strip.
            grid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            grid.RowDefinitions = new RowDefinitions("Auto,Auto");

            // Header: the clickable row itself.
            var rowButton = new Button();
            grid.Children.Add(rowButton);
            rowButton.Classes.Add("row");
            // Clicking anywhere in the header area runs SelectCommand on the data context.
            BindPath(rowButton, Button.CommandProperty, "SelectCommand");
            rowButton.Background = Brushes.Transparent;

            var header = new Grid();
            rowButton.Content = header;
            // This is a fixed 20-pixel badge column, a stretching text column and an auto-sized
            // tag column. With the 16-pixel left margin and the 14-pixel spacing, the text column
            // starts 16 + 20 + 14 = 50 pixels from the row's left edge.
            header.ColumnDefinitions = new ColumnDefinitions("20,*,Auto");
            header.ColumnSpacing = 14;
            header.Margin = new Thickness(16, 13, 16, 13);

            // The star and the ring share one 20-pixel cell; IsDefault and ShowRing must stay
            // opposites or both or neither will show.
            var badge = new Panel();
            header.Children.Add(badge);
            badge.VerticalAlignment = VerticalAlignment.Center;

            var defaultStar = new Icon();
            badge.Children.Add(defaultStar);
            defaultStar.Kind = "star";
            defaultStar.Width = 17;
            defaultStar.Height = 17;
            SetResource(defaultStar, Icon.ForegroundProperty, "Warn");
            BindPath(defaultStar, Visual.IsVisibleProperty, "IsDefault");

            var ring = new Ellipse();
            badge.Children.Add(ring);
            ring.Width = 14;
            ring.Height = 14;
            SetResource(ring, Shape.StrokeProperty, "InkFaint");
            ring.StrokeThickness = 1.5;
            BindPath(ring, Visual.IsVisibleProperty, "ShowRing");

            var info = new StackPanel();
            header.Children.Add(info);
            Grid.SetColumn(info, 1);
            info.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            info.Children.Add(title);
            BindPath(title, TextBlock.TextProperty, "Version");
            title.FontWeight = FontWeight.SemiBold;
            // The text column is star-sized, so a long version name is cut with an ellipsis
            // instead of pushing the tags out of view.
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var subtitle = new TextBlock();
            info.Children.Add(subtitle);
            subtitle.Classes.Add("faint");
            BindPath(subtitle, TextBlock.TextProperty, "Meta");
            BindPath(subtitle, Visual.IsVisibleProperty, "ShowMeta");
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;

            // This is shown only while IsDeleting is true. It sits in the same vertical stack as
            // the title, so it adds a line beneath it rather than replacing anything.
            var busy = new StackPanel();
            info.Children.Add(busy);
            busy.Orientation = Orientation.Horizontal;
            busy.Spacing = 6;
            BindPath(busy, Visual.IsVisibleProperty, "IsDeleting");

            var spinner = new Spinner();
            busy.Children.Add(spinner);
            spinner.Width = 12;
            spinner.Height = 12;
            spinner.VerticalAlignment = VerticalAlignment.Center;

            var busyText = new TextBlock();
            busy.Children.Add(busyText);
            busyText.Classes.Add("faint");
            BindPath(busyText, TextBlock.TextProperty, "DeletingText");

            // The update line's visibility comes from ShowUpdateLine, which is separate from
            // HasUpdate on the update button, so the two can show independently.
            var update = new StackPanel();
            info.Children.Add(update);
            update.Orientation = Orientation.Horizontal;
            update.Spacing = 4;
            BindPath(update, Visual.IsVisibleProperty, "ShowUpdateLine");

            var updateIcon = new Icon();
            update.Children.Add(updateIcon);
            updateIcon.Kind = "arrowUp";
            updateIcon.Width = 12;
            updateIcon.Height = 12;
            SetResource(updateIcon, Icon.ForegroundProperty, "BrandInk");
            updateIcon.VerticalAlignment = VerticalAlignment.Center;

            var updateText = new TextBlock();
            update.Children.Add(updateText);
            updateText.FontSize = 12;
            updateText.FontWeight = FontWeight.Medium;
            SetResource(updateText, TextBlock.ForegroundProperty, "BrandInk");
            BindPath(updateText, TextBlock.TextProperty, "UpdateLine");

            var tags = new StackPanel();
            header.Children.Add(tags);
            Grid.SetColumn(tags, 2);
            tags.Orientation = Orientation.Horizontal;
            tags.Spacing = 6;
            tags.VerticalAlignment = VerticalAlignment.Center;

            var defaultChip = new Border();
            tags.Children.Add(defaultChip);
            defaultChip.Classes.Add("chip");
            defaultChip.Classes.Add("quiet");
            // This uses the same IsDefault flag as the star badge, so the chip and the star appear
            // together.
            BindPath(defaultChip, Visual.IsVisibleProperty, "IsDefault");

            var defaultChipText = new TextBlock();
            defaultChip.Child = defaultChipText;
            // The caption goes through SetText, so it may end up as a binding instead of a fixed
            // string.
            SetText(defaultChipText, TextBlock.TextProperty, "Default", serviceProvider);

            var channelTag = new Border();
            tags.Children.Add(channelTag);
            channelTag.Classes.Add("tag");
            // The "rc" and "nightly" classes are toggled independently. If IsCandidate and
            // IsNightly are both true, both classes apply and the styles decide the result.
            channelTag.BindClass("rc", new Binding("IsCandidate"), null);
            channelTag.BindClass("nightly", new Binding("IsNightly"), null);

            var channelText = new TextBlock();
            channelTag.Child = channelText;
            BindPath(channelText, TextBlock.TextProperty, "Channel");

            // Update button beside the header.
            var updateButton = new Button();
            // The update button is a sibling of rowButton in column 1, not nested inside it.
            // Pressing it therefore runs UpdateCommand without also running the header's
            // SelectCommand.
            grid.Children.Add(updateButton);
            Grid.SetColumn(updateButton, 1);
            updateButton.Classes.Add("primary");
            updateButton.Classes.Add("small");
            updateButton.Margin = new Thickness(0, 0, 14, 0);
            BindPath(updateButton, Button.CommandProperty, "UpdateCommand");
            BindPath(updateButton, Visual.IsVisibleProperty, "HasUpdate");
            updateButton.VerticalAlignment = VerticalAlignment.Center;

            var updateContent = new StackPanel();
            updateButton.Content = updateContent;
            updateContent.Orientation = Orientation.Horizontal;
            updateContent.Spacing = 8;

            var updateButtonIcon = new Icon();
            updateContent.Children.Add(updateButtonIcon);
            updateButtonIcon.Kind = "arrowUp";
            updateButtonIcon.Width = 14;
            updateButtonIcon.Height = 14;

            var updateButtonText = new TextBlock();
            updateContent.Children.Add(updateButtonText);
            SetText(updateButtonText, TextBlock.TextProperty, "Update", serviceProvider);

            // Details shown below the header.
            var details = new Grid();
            grid.Children.Add(details);
            Grid.SetRow(details, 1);
            // Spanning both columns lets the details strip run underneath the update button as
            // well as the header.
            Grid.SetColumnSpan(details, 2);
            details.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            // The 50-pixel left margin matches where the header's text column starts, so the
            // details line up under the version name.
            details.Margin = new Thickness(50, 0, 12, 12);
            BindPath(details, Visual.IsVisibleProperty, "ShowActions");

            var defaultHint = new StackPanel();
            // defaultHint and otherActions both stay in column 0 with no SetColumn call, so they
            // share one cell. The star-sized column 1 pushes the tools to the right edge.
            details.Children.Add(defaultHint);
            defaultHint.Orientation = Orientation.Horizontal;
            defaultHint.Spacing = 6;
            BindPath(defaultHint, Visual.IsVisibleProperty, "ShowDefaultNote");
            defaultHint.Margin = new Thickness(4, 0, 0, 0);

            var hintStar = new Icon();
            defaultHint.Children.Add(hintStar);
            hintStar.Kind = "star";
            hintStar.Width = 13;
            hintStar.Height = 13;
            SetResource(hintStar, Icon.ForegroundProperty, "Warn");
            hintStar.VerticalAlignment = VerticalAlignment.Center;

            var hintText = new TextBlock();
            defaultHint.Children.Add(hintText);
            hintText.Classes.Add("faint");
            // The English sentence is the key handed to TExtension, not necessarily the text that
            // appears.
            SetText(hintText, TextBlock.TextProperty, "Your default: the Play button starts this one", serviceProvider);
            hintText.VerticalAlignment = VerticalAlignment.Center;

            var otherActions = new StackPanel();
            details.Children.Add(otherActions);
            otherActions.Orientation = Orientation.Horizontal;
            otherActions.Spacing = 8;
            BindPath(otherActions, Visual.IsVisibleProperty, "ShowOtherActions");

            // Play and Set as default are only offered through this panel, so they appear only
            // when ShowOtherActions is true.
            otherActions.Children.Add(CreateSmallButton("PlayCommand", "play", "Play this version", serviceProvider));
            otherActions.Children.Add(CreateSmallButton("SetDefaultCommand", "starLine", "Set as default", serviceProvider));

            var tools = new StackPanel();
            details.Children.Add(tools);
            Grid.SetColumn(tools, 2);
            tools.Orientation = Orientation.Horizontal;
            tools.Spacing = 8;

            var savesButton = CreateSmallButton("SavesCommand", "disk", "Saves", serviceProvider);
            // The tooltip is resolved through the same SetText path as the captions, using the
            // attached ToolTip.Tip property.
            SetText(savesButton, ToolTip.TipProperty, "Import or export your saves, which every version shares", serviceProvider);
            tools.Children.Add(savesButton);

            var folderButton = new Button();
            tools.Children.Add(folderButton);
            folderButton.Classes.Add("icon");
            BindPath(folderButton, Button.CommandProperty, "FolderCommand");
            SetText(folderButton, ToolTip.TipProperty, "Open folder", serviceProvider);
            // The content is only an icon, so the tooltip carries the button's text.
            folderButton.Content = new Icon { Kind = "folder" };

            var deleteButton = new Button();
            tools.Children.Add(deleteButton);
            deleteButton.Classes.Add("icon");
            deleteButton.Classes.Add("iconbad");
            BindPath(deleteButton, Button.CommandProperty, "DeleteCommand");
            SetText(deleteButton, ToolTip.TipProperty, "Delete", serviceProvider);
            deleteButton.Content = new Icon { Kind = "trash" };

            // No DataContext is set here, so every binding in the row resolves against whatever
            // the row inherits from where the caller places it.
            return row;
        }

        /// <summary>
        /// Makes a "small" button whose Command is bound by path and whose content is a 14-pixel
        /// icon followed by a caption. The caller adds it to a panel and can add more to it, as the
        /// Saves button gets a tooltip afterwards.
        /// </summary>
        private static Button CreateSmallButton(string commandPath, string iconKind, string textKey, IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("small");
            BindPath(button, Button.CommandProperty, commandPath);

            var content = new StackPanel();
            button.Content = content;
            content.Orientation = Orientation.Horizontal;
            content.Spacing = 8;

            var icon = new Icon();
            content.Children.Add(icon);
            icon.Kind = iconKind;
            icon.Width = 14;
            icon.Height = 14;

            var text = new TextBlock();
            content.Children.Add(text);
            SetText(text, TextBlock.TextProperty, textKey, serviceProvider);

            return button;
        }

        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
        {
            // The binding has a path and no explicit source, so it resolves against the target's
            // DataContext and updates as that context changes.
            target.Bind(property, new Binding(path));
        }

        private static void SetResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // GetResourceObservable yields the current value for the key and yields again whenever
            // the resource changes, so a theme switch reaches the control without rebuilding the
            // row.
            target.Bind(property, target.GetResourceObservable(key));
        }

        private static void SetText(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // ProvideValue may return either a binding or a plain value, so the result is checked
            // before it is applied.
            var value = new TExtension(key).ProvideValue(serviceProvider);
            // A binding is attached so the text can change later; any other value is stored once
            // with SetValue.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Clipture.Core.Capture;

namespace Clipture.App.Controls;

/// <summary>
/// One button per toolbar item; the selected item (the current drawing tool) shows in the accent
/// colour.
/// </summary>
public partial class CaptureToolbarControl : UserControl
{
    private readonly Dictionary<CaptureToolbarItemId, Button> buttons = [];
    private IReadOnlyList<CaptureToolbarItem> items = [];
    private CaptureToolbarItemId? selectedItem;

    public CaptureToolbarControl()
    {
        InitializeComponent();
    }

    public event EventHandler<CaptureToolbarItem>? ItemInvoked;

    public IReadOnlyList<CaptureToolbarItem> Items
    {
        get => items;
        set
        {
            items = value;
            ItemsPanel.Children.Clear();
            buttons.Clear();
            foreach (var item in items)
            {
                if (item.IsDivider)
                {
                    var divider = new Rectangle { Width = 1, Height = 20, Margin = new Thickness(5, 0, 5, 0), Opacity = 0.4 };
                    divider.SetResourceReference(Shape.FillProperty, "SecondaryTextBrush");
                    ItemsPanel.Children.Add(divider);
                }

                var button = new Button
                {
                    Content = item.DisplaysTitle ? $"{item.Glyph}  {item.Title}" : item.Glyph,
                    ToolTip = item.ToolTip,
                    MinWidth = 32,
                    Height = 32,
                    Margin = new Thickness(1, 0, 1, 0),
                    Padding = new Thickness(8, 0, 8, 0),
                    FontSize = 15,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    // Keys stay with the window and the canvas, so Enter completes rather than
                    // pressing the last button clicked.
                    Focusable = false
                };
                button.Click += (_, _) => ItemInvoked?.Invoke(this, item);
                buttons[item.Id] = button;
                ItemsPanel.Children.Add(button);
            }

            RefreshSelection();
        }
    }

    public CaptureToolbarItemId? SelectedItem
    {
        get => selectedItem;
        set
        {
            selectedItem = value;
            RefreshSelection();
        }
    }

    public void SetItemEnabled(CaptureToolbarItemId id, bool enabled)
    {
        if (buttons.TryGetValue(id, out var button))
        {
            button.IsEnabled = enabled;
        }
    }

    public Button? ButtonFor(CaptureToolbarItemId id) => buttons.GetValueOrDefault(id);

    private void RefreshSelection()
    {
        foreach (var (id, button) in buttons)
        {
            button.SetResourceReference(ForegroundProperty, id == selectedItem ? "AccentBrush" : "PrimaryTextBrush");
            button.FontWeight = id == selectedItem ? FontWeights.Bold : FontWeights.Normal;
        }
    }
}

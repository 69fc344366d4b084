using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;

namespace ZenlaLor.App.Views;

/// <summary>Help glyph that shows its hint text as a tooltip and exposes it
/// to screen readers through AutomationProperties.</summary>
public sealed class HintIcon : TextBlock {
    /// <summary>
    /// The change callback keeps the tooltip and the automation properties in step with Hint; null
    /// becomes an empty string.
    /// </summary>
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(HintIcon),
            new PropertyMetadata(string.Empty, (d, e) => ((HintIcon)d).SyncTooltipText((string)e.NewValue ?? string.Empty)));

    public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }

    private readonly TextBlock _tipText;

    public HintIcon() {
        // The tooltip holds one TextBlock that is reused, so long hints wrap at 300 wide instead
        // of making one wide line.
        _tipText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 300 };
        Text = "?";
        FontSize = 14;
        Cursor = Cursors.Help;
        // Focusable so that keyboard users can reach the tooltip and screen readers can reach the
        // help text.
        Focusable = true;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(8, 0, 0, 0);
        // Resource references, not fixed values, so the glyph font and colours follow the theme
        // when it changes.
        SetResourceReference(FontFamilyProperty, "FluentFontSymbol");
        SetResourceReference(ForegroundProperty, "BrushTextMuted");
        ToolTip = _tipText;
        ToolTipService.SetInitialShowDelay(this, 150);
        // Shows after 150 ms and stays up to 30 seconds, long enough to read a long hint.
        ToolTipService.SetShowDuration(this, 30_000);
        MouseEnter += (_, _) => SetResourceReference(ForegroundProperty, "BrushTextHover");
        MouseLeave += (_, _) => SetResourceReference(ForegroundProperty, "BrushTextMuted");
        // Swallow the click so it does not bubble to a host control;
        // the help is informational, not an action.
        MouseLeftButtonDown += (_, e) => e.Handled = true;
        MouseLeftButtonUp += (_, e) => e.Handled = true;
    }

    private void SyncTooltipText(string? value) {
        _tipText.Text = value ?? string.Empty;
        AutomationProperties.SetHelpText(this, value);
        // The hint serves as the accessible name too, because the visible text is only "?".
        AutomationProperties.SetName(this, value);
    }
}

using System;
using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MainForm
{
    private void BindFooterLayout(ColumnStyle paneWidth, Control devicePane, ColumnStyle scanTimeWidth, TableLayoutPanel footer)
    {
        void UpdateActionPaneWidth()
        {
            // Reboot must fit in 45% of the pane and stop in 55%. A 90 px reboot button needs a
            // pane of at least 200 px.
            var preferredRebootWidth = (int)Math.Ceiling(ButtonWidth(reboot) * 100D / 45);
            var preferredStopWidth = (int)Math.Ceiling(ButtonWidth(stopMining) * 100D / 55);
            var requiredActionWidth = Math.Max(preferredRebootWidth, preferredStopWidth);
            var requiredFirmwareWidth = Math.Max(ButtonWidth(install), ButtonWidth(remove));
            // One extra pixel absorbs rounding between the two percentage columns. The pane never
            // drops below MinimumActionPaneWidth.
            paneWidth.Width = Math.Max(MinimumActionPaneWidth, Math.Max(requiredActionWidth + 1, requiredFirmwareWidth) + devicePane.Padding.Horizontal);
        }
        void ApplyScanTimeWidth()
        {
            // 23:59:59 serves as a sample of the widest clock text; 12 px pads the label.
            scanTimeWidth.Width = TextRenderer.MeasureText(F("Обход: {0:HH:mm:ss}", new DateTime(2000, 1, 1, 23, 59, 59)), scanTime.Font).Width + 12;
        }
        UpdateActionPaneWidth();
        ApplyScanTimeWidth();
        Resize += (_, _) => UpdateActionPaneWidth();
        // A language change relabels the buttons without resizing the window.
        foreach (var button in new[] { reboot, stopMining, install, remove }) button.TextChanged += (_, _) => UpdateActionPaneWidth();
        DpiChanged += (_, _) => BeginInvoke(UpdateActionPaneWidth);
        scanTime.TextChanged += (_, _) => ApplyScanTimeWidth();
        DpiChanged += (_, _) => BeginInvoke(ApplyScanTimeWidth);
        // The progress column collapses to zero width while the bar is hidden.
        firmwareProgress.VisibleChanged += (_, _) => footer.ColumnStyles[2].Width = firmwareProgress.Visible ? 120 : 0;
    }
}

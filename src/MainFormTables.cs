using System;
using System.Linq;
using System.Windows.Forms;

namespace Toolkit720;

internal sealed partial class MainForm
{
    private void BindColumnWidths((string Name, string Label, int LogicalWidth)[] specs)
    {
        // BeginInvoke defers the width pass until the DPI change has been processed.
        DpiChanged += (_, _) => BeginInvoke(() => ApplyColumnWidths(specs));
    }

    private void ApplyColumnWidths((string Name, string Label, int LogicalWidth)[] specs)
    {
        // The checkbox column stays at least 35 px even at low scaling.
        devices.Columns["Checked"]!.Width = Math.Max(35, LogicalToDeviceUnits(31));
        foreach (var spec in specs)
        {
            var column = devices.Columns[spec.Name]!;
            // Width targets the widest possible content: the longest dotted address, or the widest
            // localized status with the sort arrow.
            var label = spec.Name switch
            {
                "Ip" => "255.255.255.255",
                "Status" => new[] { "Нет связи", "Перегрев", "Нет хешрейта", "Стоит вент.", "В работе", "Нет данных" }
                    .Select(key => "▲  " + L(key))
                    .MaxBy(text => TextRenderer.MeasureText(text, devices.Font).Width),
                _ => column.HeaderText,
            };
            // Example: logical 100 at 150% gives 150; text measuring 140 gives 164, so 164 wins.
            column.Width = Math.Max(LogicalToDeviceUnits(spec.LogicalWidth), TextRenderer.MeasureText(label, devices.Font).Width + 24);
        }
    }

    private void ApplyColumnHeaders((string Name, string Label, int LogicalWidth)[] specs)
    {
        // Only the first 13 specs have plain labels. Pool and worker headers are numbered below.
        foreach (var spec in specs.Take(13))
        {
            devices.Columns[spec.Name]!.HeaderText = L(spec.Label);
        }
        for (var index = 1; index <= 3; index++)
        {
            devices.Columns[$"Pool{index}"]!.HeaderText = F("Пул {0}", index);
            devices.Columns[$"Worker{index}"]!.HeaderText = F("Воркер {0}", index);
        }
        ApplyColumnWidths(specs);
    }
}

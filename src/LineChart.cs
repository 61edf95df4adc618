/*
 * Draws a rolling chart of CPU percent and RAM megabytes on a dark, double-buffered control.
 * Callers push one sample pair through Add, which trims both lists together to MaxPoints and
 * requests a repaint. OnPaint then draws a fixed 0–100% grid, a RAM scale in gigabytes on the
 * right, both lines and a caption with the latest values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PalManager;

/// <summary>Simple live CPU/RAM line chart (no third-party chart library needed on .NET 8).</summary>
class LineChart : Control
{
    public readonly List<float> Cpu = new();
    public readonly List<float> Ram = new();
    /// <summary>
    /// Also sets the horizontal spacing, so a partly filled chart is right-aligned rather than
    /// stretched.
    /// </summary>
    public int MaxPoints = 300;   // ~10 min at 2 s sampling

    public LineChart()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(20, 20, 24);
    }

    public void Add(float cpu, float ram)
    {
        Cpu.Add(cpu); Ram.Add(ram);
        // Trimming both lists in step keeps each index pointing at the same sample.
        while (Cpu.Count > MaxPoints) { Cpu.RemoveAt(0); Ram.RemoveAt(0); }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int h = Height - 30, w = Width - 70, x0 = 50, y0 = 10;

        void Draw(List<float> v, float max, Color color)
        {
            if (v.Count < 2) return;
            var raw = new PointF[v.Count];
            // With 100 of 300 samples, the first point is offset by 200 slots, about two-thirds
            // across, and the newest lands at x0 + w.
            for (int i = 0; i < v.Count; i++)
                raw[i] = new PointF(x0 + (float)(w * (i + MaxPoints - v.Count)) / (MaxPoints - 1),
                                    y0 + h - h * Math.Clamp(v[i] / max, 0f, 1f));
            using var pen = new Pen(color, 1.6f);
            g.DrawLines(pen, raw);            // straight connected segments
        }

        using var grid = new Pen(Color.FromArgb(55, 55, 62));
        using var small = new Font("Segoe UI", 8f);
        for (int i = 0; i <= 4; i++)
        {
            int y = y0 + h * i / 4;
            g.DrawLine(grid, x0, y, x0 + w, y);
            g.DrawString((100 - i * 25) + "%", small, Brushes.Orange, 4, y - 7);
        }
        // Scale tops out 15% above the RAM peak, at least 1024 MB; a 2000 MB peak gives 2300,
        // labelled 2.2G.
        float maxRam = Math.Max(1024f, Ram.Count > 0 ? Ram.Max() * 1.15f : 1024f);
        for (int i = 0; i <= 4; i++)
        {
            int y = y0 + h * i / 4;
            g.DrawString((maxRam * (4 - i) / 4f / 1024f).ToString("0.0") + "G", small, Brushes.DeepSkyBlue, x0 + w + 2, y - 7);
        }
        Draw(Cpu, 100f, Color.Orange);
        Draw(Ram, maxRam, Color.DeepSkyBlue);

        string now = Cpu.Count > 0 ? $"CPU {Cpu[^1]:0.0}%   RAM {Ram[^1]:N0} MB" : "No data (server not running)";
        g.DrawString("— CPU %   — RAM   (last ~10 min)   " + now, small, Brushes.Gainsboro, x0, y0 + h + 8);
    }
}

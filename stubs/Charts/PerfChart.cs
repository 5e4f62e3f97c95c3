// Stand-in for the SpPerfChart control (PerfChart, ChartPen), which no package registry serves:
// a small own replacement that draws the appended values as a scrolling line over a gradient and grid.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace SpPerfChart
{
    // Absolute: the chart spans 0..100; Relative: it spans the smallest to the largest visible value.
    public enum ScaleMode
    {
        Absolute,
        Relative
    }

    // Disabled: the chart redraws on every ChartAppend; Simple: it redraws every TimerInterval ms.
    public enum TimerMode
    {
        Disabled,
        Simple
    }

    public class ChartPen
    {
        public Color Color { get; set; } = Color.Black;
        public DashStyle DashStyle { get; set; } = DashStyle.Solid;
        public float Width { get; set; } = 1f;

        internal Pen CreatePen()
        {
            return new Pen(Color, Width) { DashStyle = DashStyle };
        }
    }

    public class PerfChartStyle
    {
        public bool AntiAliasing { get; set; } = true;
        public ChartPen AvgLinePen { get; set; } = new ChartPen();
        public Color BackgroundColorBottom { get; set; } = Color.DarkBlue;
        public Color BackgroundColorTop { get; set; } = Color.RoyalBlue;
        public ChartPen ChartLinePen { get; set; } = new ChartPen { Color = Color.White, Width = 2f };
        public ChartPen HorizontalGridPen { get; set; } = new ChartPen { Color = Color.SteelBlue };
        public ChartPen VerticalGridPen { get; set; } = new ChartPen { Color = Color.SteelBlue };
        public bool ShowAverageLine { get; set; }
        public bool ShowHorizontalGridLines { get; set; } = true;
        public bool ShowVerticalGridLines { get; set; } = true;
    }

    public class PerfChart : UserControl
    {
        private const int MaxValues = 10000;
        private const int GridSpacing = 50;

        // Pixels between two values drawn side by side.
        public readonly int valueSpacing = 5;

        private readonly List<decimal> values = new List<decimal>();
        private readonly Timer timer = new Timer();
        private TimerMode timerMode = TimerMode.Disabled;
        private string unit = "";

        public PerfChart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            timer.Interval = 1000;
            timer.Tick += (s, e) => Invalidate();
        }

        public PerfChartStyle PerfChartStyle { get; } = new PerfChartStyle();

        public ScaleMode ScaleMode { get; set; } = ScaleMode.Absolute;

        public int TimerInterval
        {
            get { return timer.Interval; }
            set { timer.Interval = value; }
        }

        public TimerMode TimerMode
        {
            get { return timerMode; }
            set
            {
                timerMode = value;
                timer.Enabled = value != TimerMode.Disabled;
            }
        }

        public void Clear()
        {
            values.Clear();
            Invalidate();
        }

        public void ChartAppend(decimal value)
        {
            values.Add(value);
            if (values.Count > MaxValues)
                values.RemoveRange(0, values.Count - MaxValues);
            if (timerMode == TimerMode.Disabled)
                Invalidate();
        }

        public void SetUnit(string unit)
        {
            this.unit = unit ?? "";
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rc = ClientRectangle;
            if (rc.Width < 2 || rc.Height < 2)
                return;
            PerfChartStyle style = PerfChartStyle;
            g.SmoothingMode = style.AntiAliasing ? SmoothingMode.AntiAlias : SmoothingMode.None;

            using (LinearGradientBrush brush = new LinearGradientBrush(rc, style.BackgroundColorTop, style.BackgroundColorBottom, LinearGradientMode.Vertical))
                g.FillRectangle(brush, rc);

            if (style.ShowVerticalGridLines)
                using (Pen pen = style.VerticalGridPen.CreatePen())
                    for (int x = rc.Right - 1; x >= rc.Left; x -= GridSpacing)
                        g.DrawLine(pen, x, rc.Top, x, rc.Bottom);
            if (style.ShowHorizontalGridLines)
                using (Pen pen = style.HorizontalGridPen.CreatePen())
                    for (int y = rc.Bottom - 1; y >= rc.Top; y -= GridSpacing)
                        g.DrawLine(pen, rc.Left, y, rc.Right, y);

            // the newest value sits at the right edge, older ones follow to the left
            int count = Math.Min(values.Count, rc.Width / valueSpacing + 1);
            int first = values.Count - count;
            double min = 0, max = 100, sum = 0;
            if (ScaleMode == ScaleMode.Relative && count > 0)
            {
                min = double.MaxValue;
                max = double.MinValue;
                for (int i = first; i < values.Count; i++)
                {
                    min = Math.Min(min, (double)values[i]);
                    max = Math.Max(max, (double)values[i]);
                }
                double pad = max > min ? (max - min) * 0.05 : Math.Max(Math.Abs(max) * 0.05, 1);
                min -= pad;
                max += pad;
            }
            for (int i = first; i < values.Count; i++)
                sum += (double)values[i];

            float top = rc.Top + 1, height = rc.Height - 3;
            Func<double, float> toY = v => top + height - (float)((Math.Min(Math.Max(v, min), max) - min) / (max - min) * height);

            if (count > 1)
            {
                PointF[] points = new PointF[count];
                for (int i = 0; i < count; i++)
                    points[i] = new PointF(rc.Right - 1 - (count - 1 - i) * valueSpacing, toY((double)values[first + i]));
                using (Pen pen = style.ChartLinePen.CreatePen())
                    g.DrawLines(pen, points);
            }
            if (style.ShowAverageLine && count > 0)
                using (Pen pen = style.AvgLinePen.CreatePen())
                {
                    float y = toY(sum / count);
                    g.DrawLine(pen, rc.Left, y, rc.Right, y);
                }

            using (Brush text = new SolidBrush(style.ChartLinePen.Color))
            {
                if (count > 0)
                {
                    g.DrawString(FormatValue(max) + " " + unit, Font, text, rc.Left + 2, rc.Top + 2);
                    SizeF size = g.MeasureString(unit, Font);
                    g.DrawString(FormatValue(min) + " " + unit, Font, text, rc.Left + 2, rc.Bottom - size.Height - 2);
                }
                else
                {
                    g.DrawString(unit, Font, text, rc.Left + 2, rc.Top + 2);
                }
            }
        }

        private static string FormatValue(double value)
        {
            return value.ToString("0.####", CultureInfo.CurrentCulture);
        }
    }
}

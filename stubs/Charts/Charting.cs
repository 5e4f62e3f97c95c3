// Stand-in for the System.Windows.Forms.DataVisualization charting library, which Mono ships only as an
// empty skeleton: a small own replacement that draws line series inside chart areas with titled, labelled axes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Only the line type exists here; the library's enumeration also offers many other chart
    /// types, such as Point, Column, Bar and Area, so no other ChartType can be set.
    /// </summary>
    public enum SeriesChartType
    {
        Line
    }

    public abstract class ChartNamedElement
    {
        private string name = "";

        internal Chart Chart;

        public string Name
        {
            get { return name; }
            set { name = value; Changed(); }
        }

        internal void Changed()
        {
            Chart?.Invalidate();
        }
    }

    /// <summary>
    /// Names are not checked on insert, so duplicates are kept and the name indexer returns the
    /// first match; the library's collection throws an ArgumentException when an element with an
    /// existing name is added.
    /// </summary>
    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        private readonly Chart chart;

        internal ChartNamedElementCollection(Chart chart)
        {
            this.chart = chart;
        }

        public T this[string name]
        {
            get
            {
                foreach (T item in this)
                    if (item.Name == name)
                        return item;
                throw new ArgumentException("No element named '" + name + "'.", nameof(name));
            }
        }

        protected override void InsertItem(int index, T item)
        {
            item.Chart = chart;
            base.InsertItem(index, item);
            chart.Invalidate();
        }

        protected override void SetItem(int index, T item)
        {
            item.Chart = chart;
            base.SetItem(index, item);
            chart.Invalidate();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            chart.Invalidate();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            chart.Invalidate();
        }
    }

    public class LabelStyle
    {
        private readonly Axis axis;
        private string format = "";

        internal LabelStyle(Axis axis)
        {
            this.axis = axis;
        }

        // a .NET format string ("0.##") or a composite one ("{0:0.##}")
        public string Format
        {
            get { return format; }
            set { format = value ?? ""; axis.Changed(); }
        }

        internal string FormatValue(double value)
        {
            if (format.Length == 0)
                return value.ToString();
            return format.Contains("{") ? string.Format(format, value) : value.ToString(format);
        }
    }

    /// <summary>
    /// Only crossing, limits, title and label format are kept; the library's axis also has
    /// Interval, grid and tick-mark settings, which this stub always chooses itself in Chart.Range
    /// and draws in fixed styles.
    /// </summary>
    public class Axis
    {
        private readonly ChartArea area;
        private double crossing = double.NaN, minimum = double.NaN, maximum = double.NaN;
        private string title = "";

        internal Axis(ChartArea area)
        {
            this.area = area;
            LabelStyle = new LabelStyle(this);
        }

        // where this axis crosses the other one: NaN or double.MinValue at its minimum, double.MaxValue at its maximum
        public double Crossing
        {
            get { return crossing; }
            set { crossing = value; Changed(); }
        }

        public LabelStyle LabelStyle { get; }

        // NaN: taken from the data
        public double Minimum
        {
            get { return minimum; }
            set { minimum = value; Changed(); }
        }

        public double Maximum
        {
            get { return maximum; }
            set { maximum = value; Changed(); }
        }

        public string Title
        {
            get { return title; }
            set { title = value ?? ""; Changed(); }
        }

        internal void Changed()
        {
            area.Changed();
        }
    }

    public class ChartArea : ChartNamedElement
    {
        public ChartArea()
        {
            AxisX = new Axis(this);
            AxisY = new Axis(this);
        }

        public Axis AxisX { get; }
        public Axis AxisY { get; }
    }

    public class Legend : ChartNamedElement
    {
        private bool enabled = true;

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; Changed(); }
        }
    }

    public class DataPoint
    {
        internal Series Series;
        private int borderWidth;

        public DataPoint(double x, double y)
        {
            XValue = x;
            YValues = new[] { y };
        }

        /// <summary>
        /// XValue and YValues are fixed at construction here, while the library's DataPoint lets
        /// both be set afterwards.
        /// </summary>
        public double XValue { get; }
        public double[] YValues { get; }

        // the width of the line that leads to this point; 0: the series' BorderWidth
        public int BorderWidth
        {
            get { return borderWidth; }
            set { borderWidth = value; Series?.Changed(); }
        }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series series;

        internal DataPointCollection(Series series)
        {
            this.series = series;
        }

        /// <summary>
        /// This returns nothing, while the library's AddXY returns the index of the added point and
        /// also has an overload that takes object values.
        /// </summary>
        public void AddXY(double x, double y)
        {
            Add(new DataPoint(x, y));
        }

        protected override void InsertItem(int index, DataPoint item)
        {
            item.Series = series;
            base.InsertItem(index, item);
            series.Changed();
        }

        protected override void SetItem(int index, DataPoint item)
        {
            item.Series = series;
            base.SetItem(index, item);
            series.Changed();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            series.Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            series.Changed();
        }
    }

    public class Series : ChartNamedElement
    {
        private int borderWidth = 1;
        private string chartArea = "", legend = "";
        private SeriesChartType chartType = SeriesChartType.Line;

        public Series()
        {
            Points = new DataPointCollection(this);
        }

        public int BorderWidth
        {
            get { return borderWidth; }
            set { borderWidth = value; Changed(); }
        }

        public string ChartArea
        {
            get { return chartArea; }
            set { chartArea = value ?? ""; Changed(); }
        }

        public SeriesChartType ChartType
        {
            get { return chartType; }
            set { chartType = value; Changed(); }
        }

        public string Legend
        {
            get { return legend; }
            set { legend = value ?? ""; Changed(); }
        }

        public DataPointCollection Points { get; }
    }

    public class Chart : Control, ISupportInitialize
    {
        /// <summary>
        /// Each series is drawn in one of these five fixed colours, picked by its position in the
        /// Series collection; the library instead takes colours from its selected palette and lets
        /// a series set its own Color, a property this stub's Series lacks.
        /// </summary>
        private static readonly Color[] Palette = { Color.RoyalBlue, Color.OrangeRed, Color.SeaGreen, Color.DarkViolet, Color.Goldenrod };
        private const float Gap = 4;
        private bool initializing;

        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            ChartAreas = new ChartNamedElementCollection<ChartArea>(this);
            Legends = new ChartNamedElementCollection<Legend>(this);
            Series = new ChartNamedElementCollection<Series>(this);
        }

        public ChartNamedElementCollection<ChartArea> ChartAreas { get; }
        public ChartNamedElementCollection<Legend> Legends { get; }
        public ChartNamedElementCollection<Series> Series { get; }

        public void BeginInit()
        {
            initializing = true;
        }

        public void EndInit()
        {
            initializing = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (initializing || ChartAreas.Count == 0)
                return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rc = ClientRectangle;
            float legendWidth = DrawLegends(g, rc);
            float areaHeight = (float)rc.Height / ChartAreas.Count;
            for (int i = 0; i < ChartAreas.Count; i++)
                DrawArea(g, ChartAreas[i], new RectangleF(rc.Left, rc.Top + i * areaHeight, rc.Width - legendWidth, areaHeight));
        }

        private List<Series> SeriesOf(ChartArea area)
        {
            List<Series> list = new List<Series>();
            foreach (Series s in Series)
                if (s.ChartArea == area.Name || (ChartAreas.IndexOf(area) == 0 && !ContainsArea(s.ChartArea)))
                    list.Add(s);
            return list;
        }

        private bool ContainsArea(string name)
        {
            foreach (ChartArea a in ChartAreas)
                if (a.Name == name)
                    return true;
            return false;
        }

        private Color ColorOf(Series s)
        {
            return Palette[Series.IndexOf(s) % Palette.Length];
        }

        // draws the enabled legends at the right edge and returns the width they take
        private float DrawLegends(Graphics g, Rectangle rc)
        {
            List<Series> shown = new List<Series>();
            foreach (Series s in Series)
                foreach (Legend l in Legends)
                    if (l.Enabled && (s.Legend == l.Name || s.Legend.Length == 0))
                    {
                        shown.Add(s);
                        break;
                    }
            if (shown.Count == 0)
                return 0;
            float width = 0;
            foreach (Series s in shown)
                width = Math.Max(width, g.MeasureString(s.Name, Font).Width);
            width += 30 + 2 * Gap;
            float y = rc.Top + Gap;
            foreach (Series s in shown)
            {
                float h = Font.GetHeight(g);
                using (Pen pen = new Pen(ColorOf(s), s.BorderWidth))
                    g.DrawLine(pen, rc.Right - width + Gap, y + h / 2, rc.Right - width + Gap + 20, y + h / 2);
                using (Brush b = new SolidBrush(ForeColor))
                    g.DrawString(s.Name, Font, b, rc.Right - width + Gap + 26, y);
                y += h + Gap;
            }
            return width;
        }

        private static void Range(Axis axis, List<Series> series, bool x, out double min, out double max, out double step)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (Series s in series)
                foreach (DataPoint p in s.Points)
                {
                    double v = x ? p.XValue : p.YValues[0];
                    if (double.IsNaN(v) || double.IsInfinity(v))
                        continue;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
            if (lo > hi)
            {
                lo = 0;
                hi = 1;
            }
            min = double.IsNaN(axis.Minimum) ? lo : axis.Minimum;
            max = double.IsNaN(axis.Maximum) ? hi : axis.Maximum;
            if (max < min)
            {
                double t = min;
                min = max;
                max = t;
            }
            if (max == min)
            {
                double d = min == 0 ? 1 : Math.Abs(min) * 0.1;
                if (double.IsNaN(axis.Minimum)) min -= d;
                if (double.IsNaN(axis.Maximum)) max += d;
                if (max == min) max = min + d;
            }
            step = NiceStep((max - min) / 5);
            if (double.IsNaN(axis.Minimum)) min = Math.Floor(min / step) * step;
            if (double.IsNaN(axis.Maximum)) max = Math.Ceiling(max / step) * step;
        }

        private static double NiceStep(double raw)
        {
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double f = raw / mag;
            return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * mag;
        }

        private static List<double> Ticks(double min, double max, double step)
        {
            List<double> ticks = new List<double>();
            for (double v = Math.Ceiling(min / step - 1e-9) * step; v <= max + step * 1e-9 && ticks.Count < 100; v += step)
                ticks.Add(Math.Abs(v) < step * 1e-9 ? 0 : v);
            return ticks;
        }

        private static float Crossing(Axis axis, double min, double max, float atMin, float atMax)
        {
            double c = axis.Crossing;
            if (double.IsNaN(c) || c <= min) return atMin;
            if (c >= max) return atMax;
            return (float)(atMin + (c - min) / (max - min) * (atMax - atMin));
        }

        private void DrawArea(Graphics g, ChartArea area, RectangleF bounds)
        {
            List<Series> series = SeriesOf(area);
            double xMin, xMax, xStep, yMin, yMax, yStep;
            Range(area.AxisX, series, true, out xMin, out xMax, out xStep);
            Range(area.AxisY, series, false, out yMin, out yMax, out yStep);
            List<double> xTicks = Ticks(xMin, xMax, xStep), yTicks = Ticks(yMin, yMax, yStep);

            float fontHeight = Font.GetHeight(g);
            float yLabelWidth = 0;
            foreach (double v in yTicks)
                yLabelWidth = Math.Max(yLabelWidth, g.MeasureString(area.AxisY.LabelStyle.FormatValue(v), Font).Width);
            float left = bounds.Left + Gap + (area.AxisY.Title.Length > 0 ? fontHeight + Gap : 0) + yLabelWidth + Gap;
            float bottom = bounds.Bottom - Gap - (area.AxisX.Title.Length > 0 ? fontHeight + Gap : 0) - fontHeight - Gap;
            float lastLabel = xTicks.Count > 0 ? g.MeasureString(area.AxisX.LabelStyle.FormatValue(xTicks[xTicks.Count - 1]), Font).Width : 0;
            RectangleF plot = RectangleF.FromLTRB(left, bounds.Top + Gap + fontHeight / 2, bounds.Right - Gap - lastLabel / 2, bottom);
            if (plot.Width < 2 || plot.Height < 2)
                return;

            Func<double, float> toX = v => (float)Math.Max(-1e6, Math.Min(1e6, plot.Left + (v - xMin) / (xMax - xMin) * plot.Width));
            Func<double, float> toY = v => (float)Math.Max(-1e6, Math.Min(1e6, plot.Bottom - (v - yMin) / (yMax - yMin) * plot.Height));

            using (Pen grid = new Pen(Color.Gainsboro))
            using (Brush text = new SolidBrush(ForeColor))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
            using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                foreach (double v in xTicks)
                {
                    float x = toX(v);
                    g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                    g.DrawString(area.AxisX.LabelStyle.FormatValue(v), Font, text, x, plot.Bottom + Gap, center);
                }
                foreach (double v in yTicks)
                {
                    float y = toY(v);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    g.DrawString(area.AxisY.LabelStyle.FormatValue(v), Font, text, plot.Left - Gap, y, right);
                }
                if (area.AxisX.Title.Length > 0)
                    g.DrawString(area.AxisX.Title, Font, text, plot.Left + plot.Width / 2, bounds.Bottom - Gap - fontHeight, center);
                if (area.AxisY.Title.Length > 0)
                {
                    GraphicsState state = g.Save();
                    g.TranslateTransform(bounds.Left + Gap, plot.Top + plot.Height / 2);
                    g.RotateTransform(-90);
                    g.DrawString(area.AxisY.Title, Font, text, 0, 0, center);
                    g.Restore(state);
                }
            }

            using (Pen axisPen = new Pen(Color.Black))
            {
                float xAxisY = Crossing(area.AxisX, yMin, yMax, plot.Bottom, plot.Top);
                float yAxisX = Crossing(area.AxisY, xMin, xMax, plot.Left, plot.Right);
                g.DrawLine(axisPen, plot.Left, xAxisY, plot.Right, xAxisY);
                g.DrawLine(axisPen, yAxisX, plot.Top, yAxisX, plot.Bottom);
            }

            GraphicsState clip = g.Save();
            g.SetClip(plot);
            foreach (Series s in series)
            {
                List<PointF> run = new List<PointF>();
                int runWidth = 0;
                foreach (DataPoint p in s.Points)
                {
                    int width = p.BorderWidth > 0 ? p.BorderWidth : s.BorderWidth;
                    if (double.IsNaN(p.XValue) || double.IsNaN(p.YValues[0]))
                    {
                        DrawRun(g, ColorOf(s), runWidth, run);
                        run.Clear();
                        continue;
                    }
                    PointF pt = new PointF(toX(p.XValue), toY(p.YValues[0]));
                    if (run.Count > 0 && width != runWidth)
                    {
                        PointF last = run[run.Count - 1];
                        DrawRun(g, ColorOf(s), runWidth, run);
                        run.Clear();
                        run.Add(last);
                    }
                    runWidth = width;
                    run.Add(pt);
                }
                DrawRun(g, ColorOf(s), runWidth, run);
            }
            g.Restore(clip);
        }

        private static void DrawRun(Graphics g, Color color, int width, List<PointF> run)
        {
            if (run.Count < 2)
                return;
            using (Pen pen = new Pen(color, Math.Max(1, width)) { LineJoin = LineJoin.Round })
                g.DrawLines(pen, run.ToArray());
        }
    }
}

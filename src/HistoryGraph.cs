/*
 * Renders a sample on each OnRender; setting Sample invalidates the element, and the render pass
 * reads the summary's mode, the records and the events. Time runs from the first record's
 * timestamp to the last's, value from zero to just above the largest plotted value, and the x and
 * y lambdas map both onto a plot rectangle inside the margins. Bands are drawn first so the axes,
 * labels and line lie over them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DataTrac
{
    /// <summary>
    /// Draws a sample over time: its events as shaded bands (paused grey, fault red) and its
    /// records' flow, or inlet pressure for a constant pressure sample, as a line.
    /// </summary>
    public class HistoryGraph : FrameworkElement
    {
        private const double MARGIN = 40.0;

        private IHistoryGraphSample sample;

        public IHistoryGraphSample Sample
        {
            get
            {
                return sample;
            }
            set
            {
                sample = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // The white background is painted even when nothing else is, as before a sample is set
            // or when the control is too small to hold the margins.
            if (sample == null || ActualWidth <= 2 * MARGIN || ActualHeight <= 2 * MARGIN)
            {
                return;
            }

            List<IHistoryGraphRecord> records = sample.GetRecords().ToList();
            if (records.Count == 0)
            {
                return;
            }

            bool pressure = sample.GetSummary().OperatingMode == OperatingMode.Pressure;
            Func<IHistoryGraphRecord, double> value = r => pressure ? r.InletPressure : r.Flow;
            DateTime start = records[0].Timestamp;
            // At least one second, so a single record or equal first and last timestamps do not
            // divide by zero in x.
            double seconds = Math.Max(1.0, (records[records.Count - 1].Timestamp - start).TotalSeconds);
            // Ten percent headroom above the highest value; all-zero values still give a top of 1.
            double top = Math.Max(1.0, records.Max(value) * 1.1);
            Rect plot = new Rect(MARGIN, MARGIN / 2, ActualWidth - 1.5 * MARGIN, ActualHeight - 1.5 * MARGIN);
            // For example, at a width of 400 the plot spans 40 to 380, so a record 30 s into a 60
            // s sample lands at 40 + 340 × 0.5 = 210.
            Func<DateTime, double> x = t => plot.Left + plot.Width * (t - start).TotalSeconds / seconds;
            // Screen y grows downward, so zero sits on the bottom edge.
            Func<double, double> y = v => plot.Bottom - plot.Height * v / top;

            foreach (HistoryEvent ev in sample.GetEvents() ?? Enumerable.Empty<HistoryEvent>())
            {
                if (ev.Status != EventStatus.Running)
                {
                    // Each band is clipped to the plot, and a negative width from an event outside
                    // the records' span becomes zero.
                    double left = Math.Max(plot.Left, x(ev.StartTime));
                    double right = Math.Min(plot.Right, x(ev.StartTime + ev.Duration));
                    Brush band = ev.Status == EventStatus.Fault ? Brushes.MistyRose : Brushes.Gainsboro;
                    dc.DrawRectangle(band, null, new Rect(left, plot.Top, Math.Max(0, right - left), plot.Height));
                }
            }

            Pen axis = new Pen(Brushes.Gray, 1);
            dc.DrawLine(axis, plot.BottomLeft, plot.BottomRight);
            dc.DrawLine(axis, plot.BottomLeft, plot.TopLeft);
            DrawText(dc, top.ToString("0.#"), new Point(2, plot.Top));
            DrawText(dc, "0", new Point(2, plot.Bottom - 12));
            DrawText(dc, start.ToString("t"), new Point(plot.Left, plot.Bottom + 2));
            DrawText(dc, records[records.Count - 1].Timestamp.ToString("t"), new Point(plot.Right - 40, plot.Bottom + 2));

            StreamGeometry line = new StreamGeometry();
            using (StreamGeometryContext ctx = line.Open())
            {
                ctx.BeginFigure(new Point(x(start), y(value(records[0]))), false, false);
                ctx.PolyLineTo(records.Skip(1).Select(r => new Point(x(r.Timestamp), y(value(r)))).ToList(), true, false);
            }
            dc.DrawGeometry(null, new Pen(Brushes.SteelBlue, 2), line);
        }

        private void DrawText(DrawingContext dc, string text, Point at)
        {
            dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                          new Typeface("Segoe UI"), 10, Brushes.Black,
                                          VisualTreeHelper.GetDpi(this).PixelsPerDip), at);
        }
    }
}

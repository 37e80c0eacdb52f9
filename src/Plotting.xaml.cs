/*
 * Hosts an OxyPlot PlotView inside the control's stack panel, with a time x axis and a
 * concentration y axis, all styled in midnight blue. Callers show one line series at a time
 * through addSeries, which also relabels the y axis unit by sensor type. Zoom and pan can be
 * switched per axis, and switching them off resets that axis so a zoomed or panned view does not
 * persist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for Plotting.xaml
    /// </summary>
    public partial class Plotting : UserControl
    {
        public OxyPlot.Wpf.PlotView plot_wiew;
        public LinearAxis xAxis;
        public LinearAxis yAxis;
        public SENSORTYPE sensorType;

        public Plotting(string title, string legend, SENSORTYPE sensor_type, LineSeries seriesData)
        {
            InitializeComponent();
            sensorType = sensor_type;
            plot_wiew = new OxyPlot.Wpf.PlotView();
            plot_wiew.MinHeight = 400;
            plot_wiew.Model = new OxyPlot.PlotModel { Title = title };
            plot_wiew.Foreground = Brushes.MidnightBlue;
            plot_wiew.Model.LegendTextColor = OxyColors.MidnightBlue;
            plot_wiew.Model.LegendTitleColor = OxyColors.MidnightBlue;
            plot_wiew.Model.PlotAreaBorderColor = OxyColors.MidnightBlue;
            plot_wiew.Model.TextColor = OxyColors.MidnightBlue;
            plot_wiew.Model.TitleColor = OxyColors.Black;

            // The x axis is a DateTimeAxis kept in a LinearAxis field, so callers reach it through
            // the base type. The y axis has a fixed lower bound of 0.01.
            xAxis = new DateTimeAxis { Position = AxisPosition.Bottom, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.None };
            yAxis = new LinearAxis { Title = "Concentration", Position = AxisPosition.Left, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.None ,Minimum = 0.01};
            plot_wiew.Model.Axes.Add(xAxis);
            plot_wiew.Model.Axes.Add(yAxis);

            plotting_stackpanel.Children.Add(plot_wiew);
            // Zoom and pan start off on both axes, which also resets them to their automatic
            // ranges.
            XZoomEnable(false);
            YZoomEnable(false);
        }

        public void addSeries(LineSeries series, string title, SENSORTYPE sensor_type)
        {
         
                // Clearing first keeps at most one series in the model. The y unit follows
                // sensor_type on every call: C2H4 gives ppm, and every other sensor type gives %.
                plot_wiew.Model.Series.Clear();
                plot_wiew.Model.Series.Add(series);
                plot_wiew.Model.Title = title;
            if (sensor_type == SENSORTYPE.C2H4)
                yAxis.Title = "Concentration (ppm)";
            else
                yAxis.Title = "Concentration (%)";
            xAxis.Title = "Time";



        }
        /// <summary>
        /// Returns every axis of the model to its automatic range, including any the user zoomed or
        /// panned.
        /// </summary>
        public void plotReset() { plot_wiew.Model.ResetAllAxes(); }
        public void XZoomEnable(Boolean zoomable)
        {
            xAxis.IsZoomEnabled = zoomable;
            xAxis.IsPanEnabled = zoomable;
            // Turning zoom off also discards any zoom or pan the user applied to this axis.
            if (!zoomable)
            {
                xAxis.Reset();
            }
        }
        public void YZoomEnable(Boolean zoomable)
        {
            yAxis.IsZoomEnabled = zoomable;
            yAxis.IsPanEnabled = zoomable;
            if (!zoomable)
            {
                yAxis.Reset();
            }
        }
    }
}

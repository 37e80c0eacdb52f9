// Stand-in for the OxyPlot.Wpf package (not served here): a plot host that keeps its PlotModel
// up to date but draws nothing, since it is a renderer.
using System.Windows.Controls;
using OxyPlot;

namespace OxyPlot.Wpf
{
    public abstract class PlotBase : Control
    {
        /// <summary>
        /// A plain field, not a dependency property, so a worker thread can read it without
        /// touching the control.
        /// </summary>
        protected PlotModel model;

        /// <summary>
        /// Recalculates the model's axes and data; callable from any thread.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            var current = model;
            if (current == null) return;
            lock (current.SyncRoot)
            {
                ((IPlotModel)current).Update(updateData);
            }
        }
    }

    public class PlotView : PlotBase
    {
        public PlotModel Model
        {
            get { return model; }
            set { model = value; }
        }
    }
}

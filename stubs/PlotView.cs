// Stand-in for the OxyPlot.Wpf package's PlotView, which is not served here. It stands for a
// renderer, so it draws nothing; a mouse press is laid out and handed to the model as the real
// control would.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }
        public ControlTemplate DefaultTrackerTemplate { get; set; }

        /// <summary>
        /// A transparent fill makes the whole area take mouse presses.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }

        /// <summary>
        /// The model is laid out over the control's area first, into a stream that keeps nothing,
        /// so that its axes turn the press position into data values.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (Model == null)
            {
                return;
            }
            new SvgExporter { Width = ActualWidth, Height = ActualHeight }.Export(Model, Stream.Null);
            var position = e.GetPosition(this);
            Model.HandleMouseDown(this, new OxyMouseDownEventArgs
            {
                // Both enums list left, middle, right and the X buttons in order; OxyPlot's starts
                // with None.
                ChangedButton = (OxyMouseButton)(e.ChangedButton + 1),
                Position = new ScreenPoint(position.X, position.Y)
            });
        }
    }
}

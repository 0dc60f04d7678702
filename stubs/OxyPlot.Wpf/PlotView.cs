// Stand-in for OxyPlot.Wpf's PlotView, which the package registry does not serve. It is not the
// OxyPlot.Wpf package: it shows a PlotModel rendered by the served OxyPlot.SkiaSharp PngExporter
// at the control's size, again on each InvalidatePlot and resize, and offers no mouse interaction
// (the view models unbind their controllers' inputs).
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace OxyPlot.Wpf
{
    public class PlotView : FrameworkElement, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(
            nameof(Controller), typeof(IPlotController), typeof(PlotView), new PropertyMetadata(null));

        private BitmapSource image;
        private bool renderQueued;

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IPlotController Controller
        {
            get => (IPlotController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IPlotController ActualController => Controller ?? new PlotController();

        IController IView.ActualController => ActualController;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        /// <summary>
        /// The view models call this through PlotModel.InvalidatePlot, also from worker threads:
        /// the model is drawn once on the UI thread for any number of calls before it.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            if (renderQueued) return;
            renderQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RenderModel));
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            // A model belongs to one view at a time, so the old one is released first.
            if (e.OldValue is IPlotModel oldModel) oldModel.AttachPlotView(null);
            if (e.NewValue is IPlotModel newModel) newModel.AttachPlotView(view);
            view.InvalidatePlot();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidatePlot();
        }

        private void RenderModel()
        {
            renderQueued = false;
            var model = Model;
            int width = (int)ActualWidth, height = (int)ActualHeight;
            if (model == null || width <= 0 || height <= 0)
            {
                image = null;
            }
            else
            {
                using var stream = new MemoryStream();
                lock (model.SyncRoot)
                {
                    new OxyPlot.SkiaSharp.PngExporter { Width = width, Height = height }.Export(model, stream);
                }
                stream.Position = 0;
                image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (image != null)
            {
                drawingContext.DrawImage(image, new Rect(0, 0, ActualWidth, ActualHeight));
            }
        }

        public void HideTracker() { }

        public void HideZoomRectangle() { }

        public void SetClipboardText(string text) => Clipboard.SetText(text);

        public void SetCursorType(CursorType cursorType) { }

        public void ShowTracker(TrackerHitResult trackerHitResult) { }

        public void ShowZoomRectangle(OxyRect rectangle) { }
    }
}

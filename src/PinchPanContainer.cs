using TordeNia.Extensions;
using Xamarin.Forms;

namespace TordeNia
{
    // Holds one view that a pinch zooms about the pinch point, from its own size up to dblMaxScale
    // times it, and that a pan moves while zoomed, never so far that an edge of the container shows.
    public class PinchPanContainer : ContentView
    {
        private const double dblMaxScale = 4;
        private double dblPanStartX;
        private double dblPanStartY;

        public PinchPanContainer()
        {
            PinchGestureRecognizer objPinch = new PinchGestureRecognizer();
            objPinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(objPinch);

            PanGestureRecognizer objPan = new PanGestureRecognizer();
            objPan.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(objPan);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                // Scaling about the top left corner lets the translation alone keep the pinch point
                // in place.
                Content.AnchorX = 0;
                Content.AnchorY = 0;
            }
            else if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the change since the last update; ScaleOrigin is relative to this
                // container, so 0.5 is its middle.
                double dblScale = (Content.Scale * e.Scale).Clamp(1, dblMaxScale);
                double dblPinchX = e.ScaleOrigin.X * Width;
                double dblPinchY = e.ScaleOrigin.Y * Height;
                double dblX = dblPinchX - (dblPinchX - Content.TranslationX) * dblScale / Content.Scale;
                double dblY = dblPinchY - (dblPinchY - Content.TranslationY) * dblScale / Content.Scale;
                Content.Scale = dblScale;
                MoveContent(dblX, dblY);
            }
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (e.StatusType == GestureStatus.Started)
            {
                dblPanStartX = Content.TranslationX;
                dblPanStartY = Content.TranslationY;
            }
            else if (e.StatusType == GestureStatus.Running)
            {
                MoveContent(dblPanStartX + e.TotalX, dblPanStartY + e.TotalY);
            }
        }

        // The scaled content keeps covering the container, so at scale 1 it cannot move at all.
        private void MoveContent(double dblX, double dblY)
        {
            Content.TranslationX = dblX.Clamp(Width - Content.Width * Content.Scale, 0);
            Content.TranslationY = dblY.Clamp(Height - Content.Height * Content.Scale, 0);
        }
    }
}

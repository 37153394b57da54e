/*
 * Shows a full-page view of a caller's image by reusing its source.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageViewerPage : ContentPage
    {
        public ImageViewerPage(Image visitLogImage)
        {
            // This must run first, because it builds the XAML controls, including
            // imgFullImageView.
            InitializeComponent();
            imgFullImageView.Source = visitLogImage.Source;
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {

        }
    }
}

// Stand-in for the CardsView package (PanCardView), which no registry here serves: the carousel the
// visit log page puts its photos in. It shows the view its template builds for the current item, with
// that item as the view's BindingContext; its arrow children move to the previous or next item.
using System.Collections;
using Xamarin.Forms;

namespace PanCardView
{
    public class CarouselView : Layout<View>
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(CarouselView), null,
            propertyChanged: (objBindable, objOld, objNew) => ((CarouselView)objBindable).ShowItem(0));

        private DataTemplate objItemTemplate;
        private View objCurrentView;

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => objItemTemplate;
            set
            {
                objItemTemplate = value;
                ShowItem(SelectedIndex);
            }
        }

        public int SelectedIndex { get; private set; }

        // Replaces the shown view with the one built for the item at the given index; an index
        // outside the items leaves the current item shown.
        public void ShowItem(int intIndex)
        {
            if (ItemsSource != null && (intIndex < 0 || intIndex >= ItemsSource.Count))
            {
                return;
            }
            if (objCurrentView != null)
            {
                Children.Remove(objCurrentView);
                objCurrentView = null;
            }
            SelectedIndex = intIndex;
            if (ItemsSource == null || objItemTemplate == null)
            {
                return;
            }
            objCurrentView = (View)objItemTemplate.CreateContent();
            objCurrentView.BindingContext = ItemsSource[intIndex];
            Children.Insert(0, objCurrentView);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View objChild in Children)
            {
                LayoutChildIntoBoundingRegion(objChild, new Rectangle(x, y, width, height));
            }
        }
    }
}

namespace PanCardView.Controls
{
    public class ArrowControl : ContentView
    {
        protected ArrowControl(int intStep)
        {
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => (Parent as CarouselView)?.ShowItem(((CarouselView)Parent).SelectedIndex + intStep))
            });
        }

        public int ToFadeDuration { get; set; }
    }

    public class LeftArrowControl : ArrowControl
    {
        public LeftArrowControl() : base(-1)
        {
        }
    }

    public class RightArrowControl : ArrowControl
    {
        public RightArrowControl() : base(1)
        {
        }
    }
}

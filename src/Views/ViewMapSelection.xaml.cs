/*
 * A WPF user control that plays a short horizontal grow-in animation on its map list whenever the
 * list's items change and at least one item remains. The constructor subscribes to the Items
 * collection's change notifications once the XAML is loaded.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PERSP.Views
{
    /// <summary>
    /// Interaction logic for ViewMapSelection.xaml
    /// </summary>
    public partial class ViewMapSelection : UserControl
    {

        public ViewMapSelection()
        {
            // This must run first, because lsbMap is only assigned once the XAML is loaded.
            InitializeComponent();

            ((INotifyCollectionChanged)lsbMap.Items).CollectionChanged += ViewMapSelection_CollectionChanged;
        }

        void ViewMapSelection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Clearing the list also raises the event, but with zero items nothing is animated.
            if (lsbMap.Items != null && lsbMap.Items.Count > 0)
            {
                // this code is for expanding the list box with an animation when it's displayed.
                ScrollViewer scrollViewer = Utils.GetChildOfType<ScrollViewer>(lsbMap);

                // If no scroll viewer is found, the animation is skipped.
                if (scrollViewer != null)
                {

                    ScaleTransform horizTransform = new ScaleTransform();

                    // Each change sets a new transform, so every add or remove restarts the scale
                    // from 0.
                    scrollViewer.RenderTransform = horizTransform;

                    // Scales X from 0 to 1 over 200 ms, widening from the left edge, since the
                    // default render origin is (0,0).
                    DoubleAnimation horizAnimation =
                        new DoubleAnimation(0.0d, 1.0d, new Duration(TimeSpan.FromMilliseconds(200)));

                    horizTransform.BeginAnimation(ScaleTransform.ScaleXProperty, horizAnimation);
                }


            }
        }


    }
}

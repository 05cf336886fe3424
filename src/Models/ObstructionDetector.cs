/*
 * Decides whether an element is covered by other content on its phone page by hit-testing four
 * marker elements. IsElementObstructed finds the enclosing page and frame, then checks each marker
 * in turn. For each marker, its rectangle is mapped into frame coordinates, turned to portrait and
 * hit-tested, and the topmost hit must be the marker or one of its descendants. The first marker
 * that fails stops the checks and yields the covering element. Any exception, or a missing page or
 * frame, reports not obstructed. In test mode a red overlay is placed over the highest ancestor of
 * the covering element that still ranks above the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace TelvoVan.Models
{
	static class ObstructionDetector
    {
        /// <summary>
        /// Starts at the parent, so a page passed in itself is not returned; climbs until a
        /// PhoneApplicationPage or the root, giving null when no ancestor is a page.
        /// </summary>
        static PhoneApplicationPage GetPage(DependencyObject target)
        {
            DependencyObject current = VisualTreeHelper.GetParent(target);
            while (current != null)
            {
                if (current is PhoneApplicationPage)
                {
                    break;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return current as PhoneApplicationPage;
        }

        /// <summary>
        /// Same climb as GetPage, looking for the hosting PhoneApplicationFrame instead.
        /// </summary>
        static PhoneApplicationFrame GetFrame(DependencyObject target)
        {
            DependencyObject current = VisualTreeHelper.GetParent(target);
            while (current != null)
            {
                if (current is PhoneApplicationFrame)
                {
                    break;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return current as PhoneApplicationFrame;
        }

        static Rect TransformBoundsToPortrait(Rect bounds, PhoneApplicationPage page)
        {
            // In PageOrientation the portrait values are odd, so any orientation with the low bit
            // set needs no rotation.
            if ((((int)page.Orientation) & 1) > 0)
            {
                return bounds;
            }
            // Rotates the rectangle into portrait and swaps width and height; e.g. bounds (10, 20,
            // 100, 50) on a page 800 high become (730, 10, 50, 100).
            if (page.Orientation == PageOrientation.LandscapeLeft)
            {
                return new Rect(
                    page.ActualHeight - (bounds.Y + bounds.Height),
                    bounds.X,
                    bounds.Height,
                    bounds.Width);
            }
            // Every other orientation, LandscapeRight included, uses the mirrored rotation
            // measured from the page width.
            return new Rect(
                bounds.Y,
                page.ActualWidth - (bounds.X + bounds.Width),
                bounds.Height,
                bounds.Width);
        }

        /// <summary>
        /// The target is used only to find its page and frame; the four markers are what gets
        /// hit-tested.
        /// </summary>
        public static bool IsElementObstructed(
            FrameworkElement target,
            FrameworkElement visibilityCheckMarker1,
            FrameworkElement visibilityCheckMarker2,
            FrameworkElement visibilityCheckMarker3,
            FrameworkElement visibilityCheckMarker4,
            out FrameworkElement culpritElement,
            bool isTest)
        {
            culpritElement = null;

            try
            {
                var page = GetPage(target);
                if (page == null)
                {
                    return false;
                }
                var frame = GetFrame(target);
                if (frame == null)
                {
                    return false;
                }

                try
                {
                    // The && chain stops at the first marker not on top, so culpritElement holds
                    // that marker's covering element; when all four pass it stays null and false
                    // is returned.
                    if (IsElementOnTop(frame, page, visibilityCheckMarker1, out culpritElement, isTest)
                        && IsElementOnTop(frame, page, visibilityCheckMarker2, out culpritElement, isTest)
                        && IsElementOnTop(frame, page, visibilityCheckMarker3, out culpritElement, isTest)
                        && IsElementOnTop(frame, page, visibilityCheckMarker4, out culpritElement, isTest)
                        )
                    {
                        return false;
                    }
                    return true;
                }
                catch
                {
                    // Failures from layout or hit-testing, such as an empty hit list, count as not
                    // obstructed.
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Climbs from the covering element while its parent still ranks above the marker by the
        /// four-argument IsElementOnTop, returning the highest such ancestor.
        /// </summary>
        private static FrameworkElement GetRootCoveringElement(
            PhoneApplicationFrame frame,
            PhoneApplicationPage page, 
            FrameworkElement target,
            DependencyObject culpritElement)
        {
            DependencyObject current = culpritElement;
            while(IsElementOnTop(frame, page, target, (FrameworkElement)VisualTreeHelper.GetParent(current)))
            {
                current = VisualTreeHelper.GetParent(current);
            }
            return (FrameworkElement)current;
        }

        static bool IsElementOnTop(
            PhoneApplicationFrame frame,
            PhoneApplicationPage page,
            FrameworkElement firstElement,
            FrameworkElement secondElement)
        {
            // Both elements' full bounds are mapped into frame coordinates and turned to portrait
            // before hit-testing against the page.
            var firstTransform = firstElement.TransformToVisual(frame);
            var secondTransform = secondElement.TransformToVisual(frame);

            var firstBounds = TransformBoundsToPortrait(
                firstTransform.TransformBounds(new Rect(0, 0, firstElement.ActualWidth, firstElement.ActualHeight)),
                page);

            var secondBounds = TransformBoundsToPortrait(
                secondTransform.TransformBounds(new Rect(0, 0, secondElement.ActualWidth, secondElement.ActualHeight)),
                page);

            var firstHits = (List<UIElement>)VisualTreeHelper.FindElementsInHostCoordinates(firstBounds, page);
            var secondHits = (List<UIElement>)VisualTreeHelper.FindElementsInHostCoordinates(secondBounds, page);

            // IndexOf gives -1 for an element missing from its own hit list; the result is true
            // only when firstElement's position in its list is greater than secondElement's in
            // theirs, e.g. 2 against 0.
            if (firstHits.Count > 0 && secondHits.Count > 0)
            {
                int firstIndex = firstHits.IndexOf(firstElement);
                int secondIndex = secondHits.IndexOf(secondElement);

                if (firstIndex > secondIndex)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops elements named VisibilityCheckWarningText so they never count as covering. It
        /// collects them first and removes them in a second pass, because changing a list while
        /// enumerating it with foreach throws. The same list is edited and returned, and each hit
        /// is cast to FrameworkElement.
        /// </summary>
        private static List<UIElement> RemoveVisibilityCheckWarningText(List<UIElement> covers)
        {
            List<UIElement> removableCovers = new List<UIElement>();

            foreach (var cover in covers)
            {
                if (((FrameworkElement)cover).Name == "VisibilityCheckWarningText")
                {
                    removableCovers.Add(cover);
                }
            }

            foreach (var cover in removableCovers)
            {
                covers.Remove(cover);
            }

            return covers;
        }

        static bool IsElementOnTop(
            PhoneApplicationFrame frame,
            PhoneApplicationPage page, 
            FrameworkElement marker,
            out FrameworkElement culpritElement,
            bool isTest)
        {
            culpritElement = null;
            var transform = marker.TransformToVisual(frame);
            // The rectangle is inset one pixel on every side, so a 10 by 10 marker is tested as 8
            // by 8 at (1, 1), keeping elements that only touch its edge out of the hits.
            Rect markerBounds = TransformBoundsToPortrait(
                transform.TransformBounds(new Rect(1, 1, marker.ActualWidth - 2, marker.ActualHeight - 2)), page);

            var covers = (List<UIElement>)VisualTreeHelper.FindElementsInHostCoordinates(markerBounds, page);
            covers = RemoveVisibilityCheckWarningText(covers);
            // The first hit is taken as the topmost; the marker is on top when that hit is the
            // marker or one of its descendants. An empty list makes First throw.
            var result = IsElementChildOf(covers.First(), marker);
            if (result == false)
            {
                culpritElement = (FrameworkElement)covers.First();

                var root = GetRootCoveringElement(frame, page, marker, covers.First());

                if (isTest)
                {
                    AddCollisionMarker(root);
                }
            }
            return result;
        }

        static void AddCollisionMarker(FrameworkElement culpritFrameworkElement)
        {
            Border collisionMarker = new Border();
            // Alpha 200 of 255 gives a mostly opaque red, and copying layout, transform and grid
            // cell puts the overlay over the same area as the culprit.
            collisionMarker.Background = new SolidColorBrush(Color.FromArgb(200, 255, 0, 0));
            collisionMarker.Margin = culpritFrameworkElement.Margin;
            collisionMarker.Width = culpritFrameworkElement.ActualWidth;
            collisionMarker.Height = culpritFrameworkElement.ActualHeight;
            collisionMarker.VerticalAlignment = culpritFrameworkElement.VerticalAlignment;
            collisionMarker.HorizontalAlignment = culpritFrameworkElement.HorizontalAlignment;
            collisionMarker.RenderTransform = culpritFrameworkElement.RenderTransform;
            collisionMarker.RenderTransformOrigin = culpritFrameworkElement.RenderTransformOrigin;
            collisionMarker.SetValue(Grid.RowProperty, (int)culpritFrameworkElement.GetValue(Grid.RowProperty));
            collisionMarker.SetValue(Grid.ColumnProperty, (int)culpritFrameworkElement.GetValue(Grid.ColumnProperty));
            // ZIndex one higher draws it above the culprit within the shared Panel; an element
            // whose parent is not a Panel gets no overlay.
            collisionMarker.SetValue(Canvas.ZIndexProperty, (int)culpritFrameworkElement.GetValue(Canvas.ZIndexProperty) + 1);
            if (culpritFrameworkElement.Parent is Panel)
            {
                var parent = (Panel)culpritFrameworkElement.Parent;
                parent.Children.Add(collisionMarker);
            }
        }

        /// <summary>
        /// True when element is parent itself or any visual descendant of it; the walk ends at the
        /// tree root with false.
        /// </summary>
        static bool IsElementChildOf(DependencyObject element, DependencyObject parent)
        {
            DependencyObject current = element;
            while (current != null)
            {
                if (current == parent)
                {
                    return true;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }
    }
}

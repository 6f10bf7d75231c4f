/*
 * Lays out its children inside the largest 4:3 rectangle that fits the available space, and places
 * all of them at the top-left corner.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows;

namespace WABSPublisherForExpressionEncoder
{
      class BrowserPanel : System.Windows.Controls.Panel
    {
        private Size m_Size;
        protected override Size MeasureOverride(Size availableSize)
        {

            // Example: 800 by 400 available gives min(800, 533.33), so 533.33 by 400.
            double size = Math.Min(availableSize.Width, availableSize.Height * 4 / 3);
            m_Size = new Size(size, size * 3 / 4);
            foreach (UIElement child in this.Children)
            {
               // Every child must be a FrameworkElement or this cast throws. The size is truncated
               // to whole units.
               FrameworkElement el = (FrameworkElement)child;
                el.Width = (int)m_Size.Width;
                el.Height = (int)m_Size.Height;
                child.Measure(m_Size);
            }


            return m_Size;

        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size arrangeSize = new Size(0, 0);

            foreach (UIElement child in this.Children)
            {
                // Returns the size of the last child, or 0 by 0 when there are none.
                arrangeSize = new Size(child.DesiredSize.Width, child.DesiredSize.Height);

                child.Arrange(new System.Windows.Rect(new System.Windows.Point(), arrangeSize));
            }
           

            // Return result to end outer panel.
            return arrangeSize;
        }

    }
}

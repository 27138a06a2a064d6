/*
 * An Image that turns its bitmap gray and half transparent while disabled and restores it when
 * enabled again. Overriding the IsEnabled and Source metadata sends both property changes to one
 * callback. That callback calls UpdateImage only when the enabled state and the grayscale state
 * disagree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Battery_Insider
{
    public class AutoDisableImage : Image
    {
        protected bool IsGrayscaled
        {
            get
            {
                // Any FormatConvertedBitmap counts as grayscaled, including one assigned from
                // outside.
                return this.Source is FormatConvertedBitmap;
            }
        }

        static AutoDisableImage()
        {
            IsEnabledProperty.OverrideMetadata(typeof(AutoDisableImage),
            new FrameworkPropertyMetadata(true, OnAutoDisableImagePropertyChanged));

            SourceProperty.OverrideMetadata(typeof(AutoDisableImage),
            new FrameworkPropertyMetadata(null, OnAutoDisableImagePropertyChanged));
        }

        private static void OnAutoDisableImagePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            if (source is AutoDisableImage ai && ai.IsEnabled == ai.IsGrayscaled)
            {
                ai.UpdateImage();
            }
        }

        protected void UpdateImage()
        {
            if (this.Source == null)
            {
                return;
            }

            if (this.IsEnabled)
            {
                if (this.IsGrayscaled)
                {
                    // Assigning Source runs the callback again, but the states now agree, so no
                    // further update follows.
                    this.Source = ((FormatConvertedBitmap)this.Source).Source;
                    this.OpacityMask = null;
                    this.Opacity = 1;
                }
            }
            else if (!this.IsGrayscaled)
            {
                if (this.Source is BitmapSource bmp)
                {
                    // Gray8 has no alpha channel, so the original bitmap is reused as an opacity
                    // mask to keep its transparent areas.
                    this.Source = new FormatConvertedBitmap(bmp, PixelFormats.Gray8, null, 0);
                    this.OpacityMask = new ImageBrush(bmp);
                    this.Opacity = 0.5;
                }
            }
        }
    }
}

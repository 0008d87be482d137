/*
 * Shows one banner. A supplied image sets the control's image size to its pixel dimensions, large
 * banners get a wider layout, and a mouse press opens the banner's link.
 */
using _belraDex.Public;
using Core.Logger;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для BannerControl.xaml
    /// </summary>
    public partial class BannerControl : UserControl
    {
        public BannerItem item { get; set; }
        /// <summary>
        /// The 230 by 230 default is the size used when no image was loaded.
        /// </summary>
        public int RealWidth { get; set; } = 230;
        public int RealHeight { get; set; } = 230;

        public BannerControl(BannerItem panel, BitmapImage back, bool IsBig)
        {
            InitializeComponent();
            if (back != null)
            {
                img.Source = back;
                RealWidth = back.PixelWidth;
                RealHeight = back.PixelHeight;
            }
            if (IsBig)
            {
                // Large banners widen the control to 420 and the inner grid to 400; small ones
                // keep the sizes from the markup.
                Width = 420;
                MainGrid.Width = 400;
            }
            item = panel;
            // The control is its own DataContext so the markup can bind to item and the size
            // properties.
            DataContext = this;
            Cursor = Cursors.Hand;
            MouseDown += (s, e) =>
            {
                // Banners without a link still show a hand cursor but do nothing on click; errors
                // opening a link are logged, not thrown.
                if (item.link != null)
                {
                    try
                    {
                        ExternalLink.SafeOpen(panel.link);
                    }
                    catch (Exception ex)
                    {
                        LogService.Instance.Warning("Error opening ad link '"+panel.link+"': " + ex.Message);
                    }
                }
            };
        }
        
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes are applied on Loaded, after the constructor has set them from the image.
            img.Width = RealWidth;
            img.Height = RealHeight;
        }
    }
}

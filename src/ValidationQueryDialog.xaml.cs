/*
 * Asks the user a yes/no question about validating a product while checking in the background
 * whether validation is possible. The static Show opens the dialog modally over the active window,
 * blurs that window while it is open and returns true only on Yes. After the first render, the
 * dialog asks the REST API for the product's build, its build item and its update distribution.
 * CanBeValidated becomes true only if an update binary is found, and stays null until that check
 * ends. Its changes reach the bound markup through PropertyChanged.
 */
namespace Launcher
{
    using _belraDex.Public;
    using Core.Logger;
    using System.Windows;
    using System.Windows.Media.Animation;
    using System;
    using System.ComponentModel;
    using System.Windows.Media.Effects;
    using System.Windows.Input;
    using System.Linq;

    /// <summary>
    /// Логика взаимодействия для ValidationQueryDialog.xaml
    /// </summary>
    public partial class ValidationQueryDialog : Window, INotifyPropertyChanged
    {
        private Product ValidateProduct;
        private bool? canBeValidated = null;
        /// <summary>
        /// The event fires only on a real change, including moves between null, false and true.
        /// </summary>
        public bool? CanBeValidated { get { return canBeValidated; } set { if (canBeValidated != value) { canBeValidated = value; NotifyPropertyChanged(nameof(CanBeValidated)); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public ValidationQueryDialog(Product product)
        {
            InitializeComponent();
            ValidateProduct = product;
            // The window is its own DataContext so the markup can bind to CanBeValidated.
            this.DataContext = this;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape counts as No.
                DialogResult = false;
                this.Close();
            }
        }

        public static bool Show(Product product)
        {
            var dialog = new ValidationQueryDialog(product);
            // Only the currently active window becomes the owner; if none is active, the dialog
            // opens without an owner and nothing is blurred.
            var wnd = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            var blur = new BlurEffect { RenderingBias = RenderingBias.Performance };
            DoubleAnimation blurAnim = null;
            if (wnd != null)
            {
                dialog.Owner = wnd;

                // The blur radius animates up to 15 over 250 ms while the dialog is open.
                blurAnim = new DoubleAnimation(15, TimeSpan.FromMilliseconds(250));
                blur.BeginAnimation(BlurEffect.RadiusProperty, blurAnim);
                dialog.Owner.Effect = blur;
            }
            dialog.ShowDialog();
            if (wnd != null)
            {
                // After the dialog closes the radius animates back to 1, and the effect stays
                // attached to the owner.
                blurAnim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
                blur.BeginAnimation(BlurEffect.RadiusProperty, blurAnim);
            }
            // Closing by any path other than Yes leaves DialogResult false or null, and both give
            // false.
            return dialog.DialogResult == true;
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            // Without a product there is nothing to check.
            if (ValidateProduct == null)
            {
                CanBeValidated = false;
                return;
            }

            try
            {
                // The request passes the build number minus one. The result is then searched for
                // the entry whose id equals the current build, and that entry's first build is
                // used.
                var version = await RestApi.API.GetComponentsVersion(ValidateProduct.ProductData.Id, ValidateProduct.ProductData.Build-1);
                var build = version?.FirstOrDefault(f => f.id == ValidateProduct.ProductData.Build)?.builds?.FirstOrDefault();
                if (build == null)
                {
                    CanBeValidated = false;
                    return;
                }
                
                var item = await RestApi.API.GetComponentBuildItem(build.build_id);
                if(item==null)
                {
                    CanBeValidated = false;
                    return;
                }

                var distrib = await RestApi.API.GetComponentBuildDistrib(build.guid, build.build_id);
                // All resources of the Update distributions are flattened and the first Bin
                // resource is taken; a null distrib short-circuits the whole chain to null and
                // fails the check.
                var package = distrib?.distrib.Where(d => d.Type == DistributionType.Update).SelectMany(d=>d.resources).FirstOrDefault(r => r.Type == ResourceType.Bin);
                if (package == null)
                {
                    CanBeValidated = false;
                    return;
                }
                CanBeValidated = true;
            }
            catch(Exception error)
            {
                // Any API error is logged and treated as not validatable.
                LogService.Instance.Exception(error);
                CanBeValidated = false;
            }
        }
    }
}

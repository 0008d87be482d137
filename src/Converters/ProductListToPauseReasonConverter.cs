/*
 * Picks the localized text explaining why a product's progress is paused. It takes the products
 * list and the product from a multi-binding, then checks the other products for a running game, an
 * installation or a validation.
 */
using Launcher.Properties;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Launcher.Converters
{
    [ValueConversion(typeof(ProductsList), typeof(string))]
    public class ProductListToPauseReasonConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(values?.ElementAtOrDefault(0) is ProductsList productsList))
            {
                return default;
            }
            
            if (!(values?.ElementAtOrDefault(1) is Product product))
            {
                return default;
            }
            
            // The checks run in priority order: a running game wins over another product
            // installing, and that wins over one validating. The product itself is excluded from
            // every check.
            if (productsList.Items.Any(w => w.IsRunning && w != product))
            {
                return Resources.ResourceManager.GetString("ProgressBar.SuspendedByGameRun");
            }

            if (productsList.Items.Any(w => w.State == ProductState.Installing && w != product))
            {
                return Resources.ResourceManager.GetString("ProgressBar.SuspendedByInstallation");
            }

            if (productsList.Items.Any(w => w.State == ProductState.Validating && w != product))
            {
                return Resources.ResourceManager.GetString("ProgressBar.SuspendedByValidation");
            }

            // When no other product is busy, no reason is shown.
            return default;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

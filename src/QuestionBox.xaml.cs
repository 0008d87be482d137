/*
 * Modal yes/no dialog; the static Show methods build it, fill its texts and return true only when
 * the user picks Yes. While the dialog is open, the active window becomes its owner and is
 * blurred, and the blur is animated back down after the dialog closes. Escape and the No button
 * both close it with a false result.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Linq;

namespace Launcher
{
    /// <summary>
    /// Логика взаимодействия для QuestionBox.xaml
    /// </summary>
    public partial class QuestionBox : Window
    {
        public QuestionBox()
        {
            InitializeComponent();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Lets the borderless window be dragged by its header with the left mouse button.
        /// </summary>
        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Escape works the same as No.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Resolves the header, message and button texts from resources by tag, then fills the
        /// message's placeholders from args.
        /// </summary>
        public static bool ShowLocalized(string HeaderTag, string MessageTag, string Yes, string No, params object[] args)
        {
            var message = Properties.Resources.ResourceManager.GetString(MessageTag);

            return Show(Properties.Resources.ResourceManager.GetString(HeaderTag), string.Format(message, args),
                Properties.Resources.ResourceManager.GetString(Yes), Properties.Resources.ResourceManager.GetString(No));
        }
        /// <summary>
        /// Uses the default resource tags for the Yes and No button labels.
        /// </summary>
        public static bool ShowLocalized(string HeaderTag, string MessageTag, params object[] args)
        {
            return ShowLocalized(HeaderTag, MessageTag, "querydialog.Yes", "querydialog.No", args);
        }

        public static bool Show(string Header, string Message, string Yes, string No)
        {
            var w = new QuestionBox();
            w.HeaderText.Text = Header;
            w.MessageText.Text = Message;
            w.NoButton.Content = No;
            w.YesButton.Content = Yes;

            // The currently active window becomes the owner. When no window is active, the dialog
            // opens without an owner and without blur.
            var owner = System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            BlurEffect blur = null;
            DoubleAnimation radiusAnimation = null;
            // center it
            if (owner!=null)
            {
                w.Owner = owner;
                blur = new BlurEffect()
                {
                    RenderingBias = RenderingBias.Performance
                };
                 // Animates the owner's blur radius up to 15 over 250 ms.
                 radiusAnimation = new DoubleAnimation(15, System.TimeSpan.FromMilliseconds(250));
                 blur.BeginAnimation(BlurEffect.RadiusProperty, radiusAnimation);
                 w.Owner.Effect = blur;
            }
            
            
            w.ShowDialog();

            if (owner != null)
            {
                // Animates the radius down to 1 instead of removing the effect, so the owner keeps
                // its BlurEffect afterwards.
                radiusAnimation = new DoubleAnimation(1, System.TimeSpan.FromMilliseconds(250));
                blur.BeginAnimation(BlurEffect.RadiusProperty, radiusAnimation);
            }
            
            // DialogResult is nullable, and closing the window any other way leaves it null, which
            // counts as false.
            return w.DialogResult == true;
        }
    }
}

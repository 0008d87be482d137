/*
 * Provides a custom modal message window. The static Show attaches the window to the currently
 * active window as its owner, blurs that owner while the dialog is open, and removes the blur
 * afterwards. ShowLocalized looks up a resource string by tag, formats it with the arguments and
 * hands the result to Show. Inside the window, Escape or OK closes it, and Ctrl+C copies the text
 * and plays a copy animation.
 */
using Launcher.Properties;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Launcher
{
    public sealed partial class MessageBox : Window
    {
        public MessageBox()
        {
            InitializeComponent();
        }

        void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        public static void ShowLocalized(string MessageTag, params object[] args)
        {
            // A missing resource key becomes "#tag#", so the tag is still visible. A format item
            // whose index is beyond the supplied arguments makes string.Format throw.
            Show(string.Format(Properties.Resources.ResourceManager.GetString(MessageTag) ?? ("#" + MessageTag + "#"), args));
        }

        public static void Show(string Message)
        {
            MessageBox w = new();
            w.MessageText.Text = Message;

            // This is null when none of this application's windows is active. In that case the
            // dialog gets no owner and no blur.
            Window caller = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);

            BlurEffect blur = null;
            DoubleAnimation da = null;

            if (caller != null)
            {
                w.Owner = caller;
                blur = new BlurEffect() { RenderingBias = RenderingBias.Performance };
                // A new BlurEffect starts at radius 5, so this animates the radius from 5 to 15
                // over 250 ms.
                da = new DoubleAnimation(15, System.TimeSpan.FromMilliseconds(250));
                blur.BeginAnimation(BlurEffect.RadiusProperty, da);
                w.Owner.Effect = blur;
            }

            // This blocks until the dialog closes, so the unblur below runs only after the dialog
            // is dismissed.
            w.ShowDialog();

            if (caller != null)
            {
                // After ShowDialog returns, the blur animates back to radius 1, then the effect is
                // removed from the owner unless another dialog has set its own.
                da = new DoubleAnimation(1, System.TimeSpan.FromMilliseconds(250));
                da.Completed += (s, e) => { if (caller.Effect == blur) caller.Effect = null; };
                blur.BeginAnimation(BlurEffect.RadiusProperty, da);
            }
        }

        void Ok_click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();

            // Modifiers must be exactly Control, so Ctrl+Shift+C does not copy.
            if ((Keyboard.Modifiers == ModifierKeys.Control) && (e.Key == Key.C))
            {
                Clipboard.SetText(MessageText.Text);
                (FindResource("animate") as Storyboard).Begin(TextCopied);
            }
        }
    }
}

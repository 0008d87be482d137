/*
 * Exposes content text, tooltip text and a nullable check state as dependency properties that the
 * control's markup can bind to.
 */
using System.Windows;
using System.Windows.Controls;

namespace Launcher.Theme
{
    public partial class CheckBoxWithToolTip : UserControl
    {
        /// <summary>
        /// An empty-string default means unset content and tooltip read as "" rather than null.
        /// </summary>
        public static readonly DependencyProperty CheckBoxContentProperty = DependencyProperty.Register("CheckBoxContent", typeof(string), typeof(CheckBoxWithToolTip), new PropertyMetadata(""));
        public static readonly DependencyProperty TextToolTipProperty = DependencyProperty.Register("TextToolTip", typeof(string), typeof(CheckBoxWithToolTip), new PropertyMetadata(""));
        /// <summary>
        /// A nullable bool permits the indeterminate state. No BindsTwoWayByDefault flag is set, so
        /// a binding to IsChecked is one-way unless it sets its Mode.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(CheckBoxWithToolTip), new FrameworkPropertyMetadata(false));

        public CheckBoxWithToolTip()
        {
            InitializeComponent();
        }

        public string CheckBoxContent
        {
            get => (string)GetValue(CheckBoxContentProperty);
            set => SetValue(CheckBoxContentProperty, value);
        }

        public string TextToolTip
        {
            get => (string)GetValue(TextToolTipProperty);
            set => SetValue(TextToolTipProperty, value);
        }

        /// <summary>
        /// Bindings and styles write the dependency property directly and bypass these setters, so
        /// logic added to them would not run in those cases.
        /// </summary>
        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }
    }
}

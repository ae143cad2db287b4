using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlvaLix
{
    /// <summary>The answer of an <see cref="SqDialog"/>: the result of the button pressed.</summary>
    public enum SqDialogResult
    {
        None,
        Yes,
        No
    }

    /// <summary>The icon shown beside the content of an <see cref="SqDialog"/>.</summary>
    public enum SqDialogIcon
    {
        Question
    }

    /// <summary>Modal dialog built in code: an icon, the caller's content and a row of buttons.</summary>
    public class SqDialog : Window
    {
        /// <summary>Result of the button pressed; None when the dialog was closed otherwise.</summary>
        public SqDialogResult Result { get; private set; }

        private SqDialog(string title, UIElement content, SqDialogIcon icon, SqDialogButton[] buttons)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            MaxWidth = 480;
            ResizeMode = ResizeMode.NoResize;
            Background = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FFF3F3F3"));
            Window mainWindow = Application.Current == null ? null : Application.Current.MainWindow;
            if (mainWindow != null && mainWindow != this)
            {
                Owner = mainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;

            TextBlock iconText = new TextBlock();
            iconText.Text = icon == SqDialogIcon.Question ? "?" : "";
            iconText.FontSize = 32;
            iconText.FontWeight = FontWeights.Bold;
            iconText.Foreground = Brushes.SteelBlue;
            iconText.Margin = new Thickness(0, 0, 16, 0);
            iconText.VerticalAlignment = VerticalAlignment.Top;

            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.Children.Add(iconText);
            Grid.SetColumn(iconText, 0);
            body.Children.Add(content);
            Grid.SetColumn(content, 1);

            StackPanel buttonRow = new StackPanel();
            buttonRow.Orientation = Orientation.Horizontal;
            buttonRow.HorizontalAlignment = HorizontalAlignment.Right;
            buttonRow.Margin = new Thickness(0, 16, 0, 0);

            SqDialogButton cancelButton = null;
            Button defaultButton = null;
            foreach (SqDialogButton sqButton in buttons)
            {
                Button button = new Button();
                button.Content = sqButton.Label; // "_" marks the accelerator key
                button.MinWidth = 75;
                button.Height = 24;
                button.Margin = new Thickness(8, 0, 0, 0);
                button.IsDefault = sqButton.IsDefault;
                if (sqButton.IsPrimary)
                {
                    button.Background = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF0078D7"));
                    button.Foreground = Brushes.White;
                }
                SqDialogResult buttonResult = sqButton.Result;
                button.Click += (s, args) => CloseWith(buttonResult);
                buttonRow.Children.Add(button);

                if (sqButton.IsCancel)
                    cancelButton = sqButton;
                if (sqButton.IsDefault)
                    defaultButton = button;
            }

            PreviewKeyDown += (s, args) =>
            {
                if (args.Key == Key.Escape && cancelButton != null)
                {
                    args.Handled = true;
                    CloseWith(cancelButton.Result);
                }
            };
            Loaded += (s, args) =>
            {
                if (defaultButton != null)
                    defaultButton.Focus();
            };

            StackPanel layout = new StackPanel();
            layout.Margin = new Thickness(16);
            layout.Children.Add(body);
            layout.Children.Add(buttonRow);
            Content = layout;
        }

        private void CloseWith(SqDialogResult result)
        {
            Result = result;
            Close();
        }

        /// <summary>Shows a modal dialog and returns it once closed; its Result tells which button was pressed.</summary>
        public static SqDialog ShowCustom(string title, UIElement content, SqDialogIcon icon, SqDialogButton[] buttons)
        {
            SqDialog dialog = new SqDialog(title, content, icon, buttons);
            dialog.ShowDialog();
            return dialog;
        }
    }
}

/*
 * Modal text prompt: the caller reads the trimmed text from InputValue after OK or Enter closes it
 * with true, while Cancel or Escape closes it with false.
 */
using System.Windows;

namespace SelneRia.Views;

public partial class InputDialog : Window
{
    public string InputValue { get; private set; } = "";

    public InputDialog(string title, string description, string label, string defaultValue = "")
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        DescText.Text = description;
        LabelText.Text = label;
        InputBox.Text = defaultValue;
        InputBox.Focus();
        InputBox.SelectAll();

        InputBox.KeyDown += (_, ea) =>
        {
            // Enter goes through the OK handler, which ignores its arguments, so InputValue is set
            // before the dialog closes.
            if (ea.Key == System.Windows.Input.Key.Enter) { Ok_Click(null!, null!); }
            if (ea.Key == System.Windows.Input.Key.Escape) { DialogResult = false; }
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        InputValue = InputBox.Text.Trim();
        // Setting DialogResult closes the window, which works only when it was opened with
        // ShowDialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

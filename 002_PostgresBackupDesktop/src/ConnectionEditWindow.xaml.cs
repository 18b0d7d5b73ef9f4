using System.Windows;
using PostgresBackup.Desktop.Mvvm;

namespace PostgresBackup.Desktop;

public partial class ConnectionEditWindow : Window
{
    public ConnectionEditWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Left untouched for an empty password, so the box stays empty instead of being set to
        // blank or whitespace.
        if (DataContext is ConnectionEditModel model && !string.IsNullOrWhiteSpace(model.Password))
        {
            PasswordBox.Password = model.Password;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConnectionEditModel model)
        {
            model.Password = PasswordBox.Password;
            // Read straight from the box, so a value typed here wins over any binding that has not
            // yet updated.
            model.ConnectionString = ConnectionStringBox.Text;
            // With no name: a connection-string entry is called "PostgreSQL server", otherwise the
            // host name is used.
            model.Name = string.IsNullOrWhiteSpace(model.Name)
                ? string.IsNullOrWhiteSpace(model.ConnectionString) ? model.Host : "PostgreSQL server"
                : model.Name;
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PostgresBackup.Desktop.Views;

public partial class DatabasePickerView : UserControl
{
    public DatabasePickerView()
    {
        InitializeComponent();
    }
}

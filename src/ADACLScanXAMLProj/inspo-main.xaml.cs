using System.Windows;


namespace ADACLScanXAMLProj

{

    public partial class MainWindow : Window
    {
    }

}

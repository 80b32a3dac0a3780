namespace AldaRio.Client.CS {
    
    
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        internal System.Windows.Controls.PasswordBox AccessKeyPasswordBox;
        
        internal System.Windows.Controls.PasswordBox ProxyPasswordBox;
        
        internal System.Windows.Controls.ScrollViewer RoutingScrollViewer;

        internal System.Windows.Controls.Grid RouteKeyEditorHost;

        internal System.Windows.Controls.TextBox RouteKeyTextBox;

        internal System.Windows.Controls.Primitives.Popup RouteKeySuggestionsPopup;

        internal System.Windows.Controls.ListBox RouteKeySuggestionsListBox;

        internal System.Windows.Controls.PasswordBox TargetProxyProfilePasswordBox;
        
        private bool _contentLoaded;
        
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/AldaRio.Client.CS;component/mainwindow.xaml", System.UriKind.Relative);
            
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
    }
}

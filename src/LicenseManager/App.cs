namespace LicenseManager {
  public class App : System.Windows.Application {
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent() {
      this.StartupUri = new System.Uri("Window1.xaml", System.UriKind.Relative);
    }

    [System.STAThreadAttribute()]
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public static void Main() {
      LicenseManager.App app = new LicenseManager.App();
      app.InitializeComponent();
      app.Run();
    }
  }
}

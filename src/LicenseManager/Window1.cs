namespace LicenseManager {
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using Northwoods.Codec;
  using Microsoft.Win32;
  using System.IO;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Reflection;
  using System.Windows.Input;

  /// <summary>
  /// Interaction logic for Window1.xaml
  /// </summary>
  public partial class Window1 : Window {

    /// <summary>
    /// Initialize the window.
    /// </summary>
    public Window1() {
      // InitializeComponent must run first, because it creates the window's named elements that
      // are filled in below.
      InitializeComponent();
      // Only major and minor are kept. A license counts as current when its (major, minor) pair is
      // not below them.
      Version asmversion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
      AssemblyMajorVersion = asmversion.Major;
      AssemblyMinorVersion = asmversion.Minor;
      this.Title += "  " + asmversion.Major.ToString(CultureInfo.InvariantCulture) + "." + asmversion.Minor.ToString(CultureInfo.InvariantCulture);
      String name = "";
      try {
        // MachineName can throw when the name cannot be read. The empty fallback then fails every
        // machine-bound key check.
        name = Environment.MachineName;  // this name is not always reliable
      } catch (Exception) { }
      this.CurrentMachineName = name;
      this.MachineNameTextBlock.Text = this.CurrentMachineName;
      String username = "";
      try {
        // UserName can also throw. An empty value makes every user-bound check fail.
        username = Environment.UserName;  // this name is not always reliable
      } catch (Exception) { }
      this.CurrentUserName = username;
      this.UserNameTextBlock.Text = this.CurrentUserName;
      // UpdateUI compares keys against CurrentMachineName, so it must run after both names are
      // set.
      UpdateUI();
    }


    private int AssemblyMajorVersion { get; set; }

    
    private int AssemblyMinorVersion { get; set; }

    
    private string CurrentMachineName { get; set; }

    
    private string CurrentUserName { get; set; }


    
    private void Window_KeyDown(object sender, KeyEventArgs e) {
      // F5 rebuilds the license list from the registry, which picks up keys stored by other means.
      if (e.Key == Key.F5) UpdateUI();
    }


    private void NorthwoodsSoftware_Click(object sender, RoutedEventArgs e) {
      System.Diagnostics.Process.Start("http://www.diagramvendor.example");
    }


    private void Download_Click(object sender, RoutedEventArgs e) {
      System.Diagnostics.Process.Start(@"https://www.diagramvendor.example/products/downloads.html");
    }


    private void OrderInfo_Click(object sender, RoutedEventArgs e) {
      System.Diagnostics.Process.Start(@"https://www.diagramvendor.example/app/activatehelp.aspx");
    }


    private void RequestLicense_Click(object sender, RoutedEventArgs e) {
      // The names are escaped because they may contain spaces or '&', which would otherwise break
      // up the query.
      System.Diagnostics.Process.Start(@"https://www.diagramvendor.example/app/activate.aspx?" +
                                       "sku=go" +
                                       "&name=" + System.Uri.EscapeDataString(this.CurrentUserName) +
                                       "&pc=" + System.Uri.EscapeDataString(this.CurrentMachineName) +
                                       "&serial=D" +
                                       "&siteid=None" +
                                       "&sourceid=None");
    }


    // this section: beginning to install a license key

    private void InstallLicense_Click(object sender, RoutedEventArgs e) {
      // Clearing the box raises TextChanged, which shows the check section with an error for the
      // empty key. Collapsing that section afterwards keeps the newly opened panel free of that
      // message.
      this.LicenseTextBox.Text = "";
      this.InstallSection.Visibility = Visibility.Visible;
      this.LicenseCheckSection.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// This runs on every edit, so partial keys are normal. Any decode failure, including the
    /// ArgumentException from DecodeLicense, shows the same message and hides Install.
    /// </summary>
    private void LicenseTextBox_TextChanged(object sender, TextChangedEventArgs e) {
      String licensekey = this.LicenseTextBox.Text;
      this.LicenseCheckSection.Visibility = Visibility.Visible;
      try {
        LicenseInfo info = Codec.DecodeLicense(licensekey, LicenseType.DevelopmentForMachine);
        if (info != null) {
          // enable Install button if okay
          String desc = ValidityDescription(info, LicenseType.DevelopmentForMachine, info.Component);
          if (desc.Length > 0) {
            this.LicenseCheckText.Text = "Invalid license:  " + desc;
            this.InstallButton.Visibility = Visibility.Collapsed;
          } else {
            // Versions compare as (major, minor) pairs. With assembly 5.2, a 5.1 or 4.9 key is
            // old, while 5.2 or 6.0 is current. Old keys can still be installed.
            if (info.MajorVersion < this.AssemblyMajorVersion ||
               (info.MajorVersion == this.AssemblyMajorVersion && info.MinorVersion < this.AssemblyMinorVersion))
              this.LicenseCheckText.Text = "Valid but old license for " + ComponentDescription(info, "") + "You should upgrade to the latest version by purchasing and then clicking 'Request a License'.";
            else
              this.LicenseCheckText.Text = "Valid license for " + ComponentDescription(info, "");
            this.InstallButton.Visibility = Visibility.Visible;
            // This is set only on the valid path, which is the only path that leaves Install
            // visible.
            LicenseToInstall = info;  // so that Install click knows what to install
          }
        } else {
          this.LicenseCheckText.Text = "Not a valid license key";
          this.InstallButton.Visibility = Visibility.Collapsed;
        }
      }
      catch (Exception) {
        this.LicenseCheckText.Text = "Not a valid license key";
        this.InstallButton.Visibility = Visibility.Collapsed;
      }
    }


    // for LicenseTextBox_TextChanged:
    
    private LicenseInfo LicenseToInstall { get; set; }

    private void InstallButton_Click(object sender, RoutedEventArgs e) {
      if (this.LicenseToInstall != null) {
        SaveLicenseInfo(this.LicenseToInstall);
      }
      this.InstallSection.Visibility = Visibility.Collapsed;
      // UpdateUI rebuilds the list so the saved key appears, and it also collapses the install and
      // deploy sections.
      UpdateUI();
    }


    // this section: making modified copies of licenses so that they can be used in applications

    private void DeployLicense_Click(object sender, RoutedEventArgs e) {
      // With no valid license there is nothing to derive a runtime key from.
      if (this.ValidLicenses.Count == 0) return;
      this.AppNameTextBox.Text = "";
      this.DeploySection.Visibility = Visibility.Visible;
      this.DeployResults.Visibility = Visibility.Collapsed;
    }

    private void LicenseSelectionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      UpdateDeploymentInfo();
    }

    private void AppNameTextBox_TextChanged(object sender, TextChangedEventArgs e) {
      UpdateDeploymentInfo();
    }

    /// <summary>
    /// With one valid license it is used directly. With several, nothing is shown until one is
    /// selected in the list.
    /// </summary>
    private void UpdateDeploymentInfo() {
      LicenseInfo info = null;
      if (this.ValidLicenses.Count == 1)
        info = this.ValidLicenses[0];
      if (this.ValidLicenses.Count > 1)
        info = this.LicenseSelectionListBox.SelectedItem as LicenseInfo;
      this.AppNameEntry.Visibility = (info != null ? Visibility.Visible : Visibility.Collapsed);

      String appname = this.AppNameTextBox.Text;
      appname = appname.Trim();
      // Only one extension is removed, ignoring case: "Tool.Exe" gives "Tool", and "Tool.dll.exe"
      // gives "Tool.dll".
      if (appname.EndsWith(".EXE", true, CultureInfo.InvariantCulture))
        appname = appname.Substring(0, appname.Length - ".EXE".Length);
      else if (appname.EndsWith(".DLL", true, CultureInfo.InvariantCulture))
        appname = appname.Substring(0, appname.Length - ".DLL".Length);
      else if (appname.EndsWith(".XBAP", true, CultureInfo.InvariantCulture))
        appname = appname.Substring(0, appname.Length - ".XBAP".Length);
      else if (appname.EndsWith(".XAP", true, CultureInfo.InvariantCulture))
        appname = appname.Substring(0, appname.Length - ".XAP".Length);
      if (info == null || appname.Length == 0 || this.ValidLicenses.Count == 0) {
        this.DeployResults.Visibility = Visibility.Collapsed;
      } else {
        this.DeployResults.Visibility = Visibility.Visible;
        // Machine and user names are not copied, so the runtime key carries the application name
        // plus the shared fields.
        LicenseInfo info2 = new LicenseInfo();
        info2.Component = info.Component;
        info2.MajorVersion = info.MajorVersion;
        info2.MinorVersion = info.MinorVersion;
        info2.ApplicationName = appname;
        info2.BuyerEmail = info.BuyerEmail;
        info2.UserEmail = info.UserEmail;
        // This fails, for example, when the trimmed name contains '|', which would break the key's
        // field layout.
        String problem = info2.FindProblem(LicenseType.Runtime);
        if (problem == null) {
          String str = Codec.GenerateLicenseText(info2, LicenseType.Runtime);
          // Clipboard.SetText can sometimes throw a COM exception "Current thread must be set to single thread apartment (STA) mode before OLE calls can be made."
          // Keep trying while pausing 100 milliseconds to see if it will work after a few tries. 
          for (int i = 0; i < 10; i++) {
            try {
              // There are up to 10 tries, with a 100 ms pause after each failure, so about one
              // second at most. If every try fails, the error is swallowed and the text is still
              // shown.
              Clipboard.SetData(DataFormats.Text, str);
            } catch { System.Threading.Thread.Sleep(100); continue; }
            break;
          }
          this.DeployResultText1.Text = "The following statement has been copied to the clipboard." +
                                      "  You should insert it into the constructor of your class inheriting from System.Windows.Application.";
          this.DeployResultText2.Text = str;
        } else {
          this.DeployResultText1.Text = "There was a problem with the Application name.";
          this.DeployResultText2.Text = problem;
        }
      }
    }

    private void RemoveAllLicenses_Click(object sender, RoutedEventArgs e) {
      if (MessageBox.Show(this, "Remove all development licenses from this machine?\n\n" +
                                "If you click Yes, this will remove all development licenses for all components." + "\n\n" +
                                "    After you have removed the licenses by entering your order number" + "\n" +
                                "    and buyer e-mail address on our website," + "\n" +
                                "    you can request development licenses for a different machine," + "\n" +
                                "    or for this same machine after the machine has been renamed." + "\n\n" +
                                "If you click No, no licenses are removed from this machine.",
                                "Removing GoDiagram licenses",
                                MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
        try {
          // Each hive is deleted separately and failures are ignored. A missing key or lacking
          // rights on the machine hive therefore does not stop the user hive from being cleared.
          Registry.LocalMachine.DeleteSubKeyTree(this.RegistryPath);
        } catch (Exception) { }
        try {
          Registry.CurrentUser.DeleteSubKeyTree(this.RegistryPath);
        } catch (Exception) { }
        // now go to web page describing new license key request
        String timenum = TN(DateTime.Today);
        String machine = this.CurrentMachineName;
        String sku = "*";  // denotes "all components" deactivation
        String major = "0";
        String minor = "0";
        // The sku "*" and version 0.0 used here match the query values below, so the code is
        // derived from exactly what is sent with it.
        String deactivationCode = ComputeDeactivationCode(timenum, machine, sku, major, minor);
        System.Diagnostics.Process.Start(@"https://www.diagramvendor.example/app/deactivate.aspx?" +
                                          "sku=" + sku +
                                          "&name=" + System.Uri.EscapeDataString(this.CurrentUserName) +
                                          "&pc=" + System.Uri.EscapeDataString(this.CurrentMachineName) +
                                          "&version=0.0" +
                                          "&dnum=" + timenum +
                                          "&code=" + deactivationCode);
        // The list is reread, so it shows "(none)" once both hives are empty.
        UpdateUI();
      }
    }

    /// <summary>
    /// For each of the first ten upper-cased characters, the running value is doubled and then the
    /// alphabet position plus one is added. A character not in the alphabet adds -1. "0" gives 1 ×
    /// 371 = 371, and "12" gives (2×2+3) × 371 = 2597. Even ten characters at the last position
    /// give 63 × 1023 × 371 = 23,910,579, which is within int.
    /// </summary>
    private int StringToLargeNumber(String item) {
      const String alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ abcdefghijklmnopqrstuvwxyz";
      String aitem = item.ToUpper();
      long nitem = 0;
      int count = Math.Min(aitem.Length, 10);
      for (int i = 0; i < count; i++) {
        int ch = alphabet.IndexOf(aitem[i]);
        if (ch != -1) ch++;
        nitem = nitem * 2 + ch;
      }
      return 371 * (int)nitem;
    }

    private String ComputeDeactivationCode(String datenum, String machine, String sku, String major, String minor) {
      // The number is round-tripped through NT and TN. NT throws if any field is out of range,
      // such as month 13.
      DateTime dt = NT(datenum);
      dt = dt.Date;
      long nt = Convert.ToInt64(TN(dt));
      long workitem = nt + StringToLargeNumber(machine) + StringToLargeNumber(sku) + StringToLargeNumber(major) + StringToLargeNumber(minor);
      // E2 returns one digit per character of the decimal text of workitem.
      return E2(workitem.ToString(), "DEACTIVATIONKEYPLACEHOLDER");
    }

    /// <summary>
    /// Each output character is a digit computed from the text character, the key character at the
    /// same position, and the previous output digit. The key repeats when it is shorter than the
    /// text, and it must not be empty.
    /// </summary>
    private String E2(String t, String k) {
      const String alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ abcdefghijklmnopqrstuvwxyz";
      int b = 0;
      String answer = "";
      for (int offa = 1; offa <= t.Length; offa++) {
        int a = alphabet.IndexOf(t[offa-1]) + 1;
        int offk = ((offa - 1) % k.Length) + 1;
        int z = alphabet.IndexOf(k[offk-1]) + 1;
        int y = ((a - 1 + z * 1023 + b) % 10) + 1;
        b = y;
        answer += alphabet[y-1].ToString();
      }
      return answer;
    }



    // Encode a date as a number:
    //    number = (((((year-1999)*100+month)*100+day)*100+hour)*100+minute)

    static String TN(DateTime time) {
      // The 100L forces long arithmetic, because the year term alone is (year-1999) × 10^8, which
      // passes int.MaxValue from an offset of 22 onward. Each later field takes exactly two
      // decimal digits.
      return ((((((time.Year - 1999) * 100L + time.Month) * 100 + time.Day) * 100 + time.Hour) * 100 + time.Minute)).ToString();
    }

    // NT(x) where x is the result of TN(date) just returns the corresponding DateTime

    static DateTime NT(String number) {
      // Two digits per field are peeled off from the right. A number not produced by TN can yield
      // an out-of-range field, and then the DateTime constructor throws.
      long n0 = Convert.ToInt64(number);
      int minute = (int)(n0 % 100);
      int n1 = (int)(n0 / 100);
      int hour = n1 % 100;
      int n2 = n1 / 100;
      int day = n2 % 100;
      int n3 = n2 / 100;
      int month = n3 % 100;
      int n4 = n3 / 100;
      return new DateTime(n4 + 1999, month, day, hour, minute, 0, 0);
    }




    // common registry location for our license keys
    private String RegistryPath {
      // The same subkey is used under both hives for reading, storing and removal.
      get { return "SOFTWARE\\Northwoods Software\\GoDiagram"; }
    }


    private void UpdateUI() {
      // The list is rebuilt from scratch each time, so removed or replaced keys drop out.
      this.ValidLicenses = new List<LicenseInfo>();
      String found = "";
      found += Consider("Northwoods.GoWin", "GoDiagram for WinForms");
      if (found.Length == 0) found = "(none)";
      this.LicensesTextBox.Text = found;
      this.DeployButton.IsEnabled = this.ValidLicenses.Count > 0;
      // The selection list appears only with more than one license, and the app-name entry only
      // with exactly one, matching UpdateDeploymentInfo.
      this.LicenseSelection.Visibility = (this.ValidLicenses.Count > 1 ? Visibility.Visible : Visibility.Collapsed);
      this.LicenseSelectionListBox.ItemsSource = this.ValidLicenses;
      this.AppNameEntry.Visibility = (this.ValidLicenses.Count == 1 ? Visibility.Visible : Visibility.Collapsed);
      InstallSection.Visibility = Visibility.Collapsed;
      DeploySection.Visibility = Visibility.Collapsed;  // hide these parts of the window
    }


    // for UpdateUI:
    private List<LicenseInfo> ValidLicenses { get; set; }


    // Consider whether there is a license for the component, adding to the ValidLicense list if it is valid.
    // Also, compose a message to show to the user about all components.
    private String Consider(String compname, String descr) {
      String found = "";
      LicenseInfo info = GetLicenseInfo(compname);
      if (info != null) {
        found += ComponentDescription(info, descr);
        // Invalid keys are still listed, followed by the reason, but never become deployable.
        String desc = ValidityDescription(info, LicenseType.DevelopmentForMachine, compname);
        if (desc.Length > 0) {
          found += desc;
        } else {
          this.ValidLicenses.Add(info);
        }
      }
      return found;
    }


    // return a string to show to the user about this license component, with an additional String on the beginning
    private String ComponentDescription(LicenseInfo info, String descr) {
      String found = descr;
      // With an empty prefix no leading ", " is added. The result always ends with a line break.
      if (descr.Length > 0) found += ", ";
      return found + info.Component + ", version " + info.MajorVersion.ToString(CultureInfo.InvariantCulture) + "." + info.MinorVersion.ToString(CultureInfo.InvariantCulture) + "\r\n";
    }


    // return a string explaining why the license is invalid, or an empty string otherwise
    private String ValidityDescription(LicenseInfo info, LicenseType lictype, String compname) {
      String found = "";
      // Component, machine and user comparisons all ignore case.
      if (!info.Component.Equals(compname, StringComparison.InvariantCultureIgnoreCase))
        found += "  Incorrect component: expecting '" + compname + "'  but license key is for '" + info.Component + "'\r\n";
      switch (lictype) {
        case LicenseType.Runtime:
          break;
        case LicenseType.DevelopmentForMachine:
          if (!info.MachineName.Equals(this.CurrentMachineName, StringComparison.InvariantCultureIgnoreCase))
            found += "  Incorrect machine: this machine is '" + this.CurrentMachineName + "'  but license key is for '" + info.MachineName + "'\r\n";
          break;
        case LicenseType.DevelopmentForUser:
          if (!info.UserName.Equals(this.CurrentUserName, StringComparison.InvariantCultureIgnoreCase))
            found += "  Incorrect user: this user is '" + this.CurrentUserName + "'  but license key is for '" + info.UserName + "'\r\n";
          break;
      }
      return found;
    }


    /// <summary>
    /// Get the license info for the component.
    /// </summary>
    /// <remarks>
    /// Returns a decoded, valid license info or else null.
    /// </remarks>
    private LicenseInfo GetLicenseInfo(String compname) {
      try {
        // A key under the current user takes precedence over one under the local machine, even
        // though saving tries the machine first.
        String licensekey = FindSavedLicenseKey(Where.User, compname);
        if (licensekey == null || licensekey == "")
          licensekey = FindSavedLicenseKey(Where.Machine, compname);
        if (licensekey != null && licensekey != "")
          return Codec.DecodeLicense(licensekey, LicenseType.DevelopmentForMachine);
      } catch (Exception) {
        // DecodeLicense throws for keys that fail FindProblem, and those count as absent.
        return null;
      }
      return null;
    }


    private enum Where { File, User, Machine }


    /// <summary>
    /// Get the saved license key for the component, if any.
    /// </summary>
    /// <remarks>
    /// Returns the encoded license key text or else an empty string.
    /// Won't throw an exception.
    /// </remarks>
    private String FindSavedLicenseKey(Where where, String compname) {
      String licensekey = null;
      try {
        RegistryKey rk = null;
        switch (where) {
          case Where.Machine:
            rk = Registry.LocalMachine.OpenSubKey(this.RegistryPath);
            if (rk != null)
              licensekey = rk.GetValue(compname) as String;
            break;
          case Where.User:
            rk = Registry.CurrentUser.OpenSubKey(this.RegistryPath);
            if (rk != null)
              licensekey = rk.GetValue(compname) as String;
            break;
          case Where.File:
            // The file is read relative to the current directory, and only its first line counts.
            using (TextReader reader = new StreamReader(compname + ".lic")) {
              licensekey = reader.ReadLine();
            }
            break;
        }
      } catch (Exception) { }
      // Surrounding whitespace, such as from a pasted key, is dropped before decoding.
      if (licensekey != null) return licensekey.Trim();
      return "";
    }


    /// <summary>
    /// Encode and save (in the Registry) the given LicenseInfo.
    /// </summary>
    private void SaveLicenseInfo(LicenseInfo info) {
      try {
        String key = Codec.EncodeLicense(info, LicenseType.DevelopmentForMachine);
        if (key != null && key.Length > 0) {
          // Writing under the local machine can fail for lack of rights. In that case the key goes
          // under the current user instead.
          if (!this.StoreLicenseKey(Where.Machine, info.Component, key))
            this.StoreLicenseKey(Where.User, info.Component, key);
        }
      } catch (Exception) { }
    }


    /// <summary>
    /// Attempt to save the license key string for the given component in the given place, returning whether or not it is successful.
    /// </summary>
    private bool StoreLicenseKey(Where where, String compname, String key) {
      RegistryKey rk = null;
      try {
        if (where == Where.Machine) {
          try {
            // The key is opened writable. If it is missing or cannot be opened that way,
            // CreateSubKey both creates and opens it.
            rk = Registry.LocalMachine.OpenSubKey(this.RegistryPath, true);
          } catch (Exception) { rk = null; }
          if (rk == null) {
            try {
              rk = Registry.LocalMachine.CreateSubKey(this.RegistryPath);
            } catch (Exception) { rk = null; }
          }
        } else if (where == Where.User) {
          try {
            rk = Registry.CurrentUser.OpenSubKey(this.RegistryPath, true);
          } catch (Exception) { rk = null; }
          if (rk == null) {
            try {
              rk = Registry.CurrentUser.CreateSubKey(this.RegistryPath);
            } catch (Exception) { rk = null; }
          }
        }
        if (rk != null) {
          try {
            rk.SetValue(compname, key, RegistryValueKind.String);
            return true;  // success
          } catch (Exception) { }
        }
      } catch (Exception) { }
      return false;  // failure
    }


  } // Window1

} // LicenseManager

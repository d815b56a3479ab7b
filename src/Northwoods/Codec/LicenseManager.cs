namespace Northwoods.Codec {
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;

public static class Codec {

  /// <summary>
  /// Encode a given string.
  /// </summary>
  /// <remarks>
  /// The encodings used here are Encode() and Decode().
  /// </remarks>
  public static String Encode(String s) {
    // Empty or null input encodes to an empty string, which Decode maps back to empty.
    if (s == null || s.Length == 0) return "";

    byte[] key = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER-KEY!");
 
    ICryptoTransform enc = new AesCryptoServiceProvider().CreateEncryptor(key, key);

    using (var ms1 = new MemoryStream()) {
      using (var cs = new CryptoStream(ms1, enc, System.Security.Cryptography.CryptoStreamMode.Write)) {
        byte[] array = System.Text.Encoding.UTF8.GetBytes(s);
        cs.Write(array, 0, array.Length);
      }
      // Base64 lets the key be typed, pasted and stored as a registry string.
      return Convert.ToBase64String(ms1.ToArray());
    }
  }


  /// <summary>
  /// Encode a LicenseInfo into an encoded license key string.
  /// </summary>
  /// <remarks>
  /// The encodings used here are EncodeLicense() and DecodeLicense(), and also Encode() and Decode().
  /// </remarks>
  public static String EncodeLicense(LicenseInfo info, LicenseType lictype) {
    String problem = info.FindProblem(lictype);
    // Keys are produced only for infos that pass the same check DecodeLicense applies for that
    // license type.
    if (problem != null) throw new ArgumentException(problem);
    return Encode(info.ToString());
  }


  /// <summary>
  /// Decode the given encoded string.
  /// </summary>
  /// <remarks>
  /// The encodings used here are Encode() and Decode().
  /// </remarks>
  public static String Decode(String key) {
    if (key == null || key.Length == 0) return "";
    String answer = "";

    byte[] keybytes = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER-KEY!");
    ICryptoTransform dec = new AesCryptoServiceProvider().CreateDecryptor(keybytes, keybytes);

    using (var ms1 = new MemoryStream(Convert.FromBase64String(key))) {
      // The buffer is one byte longer than the base64 text, which is always longer than the
      // decrypted bytes. Unfilled bytes stay zero and so mark the end.
      byte[] data = new byte[key.Length+1];
      using (var cs = new CryptoStream(ms1, dec, System.Security.Cryptography.CryptoStreamMode.Read)) {
        cs.Read(data, 0, data.Length);
        // the decoded text ends at the first zero byte
        int len = 0;
        while (len < data.Length && data[len] != 0) len++;
        answer = System.Text.Encoding.UTF8.GetString(data, 0, len);
      }
    }
    return answer;
  }


  /**
   * Decode the given encoded license key.
   * @throws ArgumentException for an invalid key string.
   */
  public static LicenseInfo DecodeLicense(String licensekey, LicenseType lictype) {
    // An empty key decodes to an empty string, which parses to defaults. The empty component then
    // fails FindProblem, and ArgumentException is thrown.
    LicenseInfo info = LicenseInfo.Parse(Decode(licensekey));
    String problem = info.FindProblem(lictype);
    if (problem != null) throw new ArgumentException(problem);
    return info;
  }


  // some data structures and functions for use by the license generation programs

  /**
   * Create the license text based on a LicenseInfo.
   * @throws ArgumentException for an invalid license info.
   */
  public static String GenerateLicenseText(LicenseInfo info, LicenseType lictype) {
    String key = EncodeLicense(info, lictype);
    // Runtime text is a ready-to-paste C# statement. The other types return the bare key on the
    // first line, followed by prose.
    if (lictype == LicenseType.Runtime)
      return "// This is a runtime license key for " + info.Component + " version " + info.MajorVersion + "." + info.MinorVersion + " (or earlier)\r\n" +
             "// Put the following statement in your " + info.ApplicationName + " application constructor:\r\n" +
             "Northwoods.Go.GoView.LicenseKey = \"" + key + "\";\r\n";
    else return key + "\r\n" +
                "This a development license key for " + info.Component + " version " + info.MajorVersion + "." + info.MinorVersion + " (or earlier)" +
                (info.MachineName.Length > 0 ? " on development machine " + info.MachineName : "") +
                (info.UserName.Length > 0 ? " for developer " + info.UserName : "") + "\r\n" +
                "Enter this key in the GoDiagram License Manager.\r\n";
  } // GenerateLicenseText


} // Codec


/// <summary>
/// A LicenseInfo has license information.
/// </summary>
public class LicenseInfo {
  /// <summary>
  /// Versions start at -1, so an info missing those fields fails FindProblem. Strings start empty,
  /// so ToString never meets null from the defaults.
  /// </summary>
  public LicenseInfo() {
    this.ApplicationName = "";
    this.BuyerEmail = "";
    this.UserEmail = "";
    this.Component = "";
    this.MajorVersion = -1;
    this.MinorVersion = -1;
    this.MachineName = "";
    this.UserName = "";
  }


  /*
   * Data fields of a license key.
   */
  public String ApplicationName { get; set; }  // the name of the application  (no extension; not necessarily the assembly name)
  public String BuyerEmail { get; set; }       // the e-mail address identified during purchase; sometimes null
  public String UserEmail { get; set; }        // the e-mail address for the person running the application; sometimes null
  public String Component { get; set; }        // the library name, like Northwoods.GoXam
  public int MajorVersion { get; set; }
  public int MinorVersion { get; set; }
  public String MachineName { get; set; }      // for DevelopmentForMachine license keys
  public String UserName { get; set; }         // for DevelopmentForUser license keys


  /// <summary>
  /// Create a string representation of this LicenseInfo.
  /// </summary>
  /// <remarks>
  /// Pass this String representation to Codec.Encode to get an encoded license string.
  /// To get an instance of this class, use Codec.DecodeLicense or Parse.
  /// </remarks>
  public override String ToString() {
    // There are eight fields in fixed order, separated by '|'. Bars inside values are removed so
    // Parse splits them back into the same positions.
    return RemoveBars(this.ApplicationName) + "|" +
           RemoveBars(this.BuyerEmail) + "|" +
           RemoveBars(this.UserEmail) + "|" +
           RemoveBars(this.Component) + "|" +
           RemoveBars(this.MajorVersion.ToString(CultureInfo.InvariantCulture)) + "|" +
           RemoveBars(this.MinorVersion.ToString(CultureInfo.InvariantCulture)) + "|" +
           RemoveBars(this.MachineName) + "|" +
           RemoveBars(this.UserName);
  }

  private String RemoveBars(String s) {
    if (s.IndexOf('|') < 0) return s;
    return s.Replace("|", "");
  }


  /// <summary>
  /// Given a decoded string key, turn a String that is output of LicenseInfo.ToString() into a LicenseInfo.
  /// </summary>
  /// <remarks>
  /// To get an encoded license string, use ToString followed by the Codec.Encode static method.
  /// </remarks>
  public static LicenseInfo Parse(String s) {
    LicenseInfo info = new LicenseInfo();
    // Missing trailing fields keep the constructor defaults, and extra fields are ignored. A
    // non-numeric version becomes 0, which FindProblem accepts.
    String[] arr = s.Split(new char[] { '|' });
    int len = arr.Length;
    if (len > 0)
      info.ApplicationName = arr[0];
    if (len > 1)
      info.BuyerEmail = arr[1];
    if (len > 2)
      info.UserEmail = arr[2];
    if (len > 3)
      info.Component = arr[3];
    if (len > 4)
      info.MajorVersion = LicenseInfo.ParseInt(arr[4], 0);
    if (len > 5)
      info.MinorVersion = LicenseInfo.ParseInt(arr[5], 0);
    if (len > 6)
      info.MachineName = arr[6];
    if (len > 7)
      info.UserName = arr[7];
    return info;
  }


  /**
   * Parse an integer
   * @param def is the default result if the string is not a number
   * @return the integer parsed from the string
   */
  public static int ParseInt(String s, int def) {
    try {
      return int.Parse(s, NumberFormatInfo.InvariantInfo);
    } catch (Exception) {
      return def;
    }
  }


  /// <summary>
  /// Examine this instance to see if it is all valid and appropriate for the given LicenseType.
  /// </summary>
  /// <returns>
  /// A string explaining the problem, or null if everything is okay.
  /// </returns>
  public String FindProblem(LicenseType lictype) {
    // The length test requires at least one character after the 11-character prefix.
    if (Component == null || Component.Length < "Northwoods.*".Length || !Component.StartsWith("Northwoods.") || !IsStringValid(Component))
      return "Component must start with 'Northwoods.'";
    if (this.MajorVersion < 0) return "MajorVersion must be non-negative";
    if (this.MinorVersion < 0) return "MinorVersion must be non-negative";
    // One plausible address among the two is enough.
    if (!IsEmailValid(this.BuyerEmail) && !IsEmailValid(this.UserEmail))
      return "Invalid BuyerEmail or UserEmail";

    // Only the field matching the license type is required. None checks nothing beyond the shared
    // fields.
    if (lictype == LicenseType.Runtime) {
      if (this.ApplicationName == null || this.ApplicationName.Length < 1 || !IsStringValid(this.ApplicationName))
        return "ApplicationName is invalid";
    }
    if (lictype == LicenseType.DevelopmentForMachine) {
      if (this.MachineName == null || this.MachineName.Length < 1 || !IsStringValid(this.MachineName))
        return "MachineName is invalid";
    }
    if (lictype == LicenseType.DevelopmentForUser) {
      if (this.UserName == null || this.UserName.Length < 1 || !IsStringValid(this.UserName))
        return "UserName is invalid";
    }

    return null;
  }  // FindProblem

  // Is it okay to include the given string in the LicenseInfo.ToString() output?
  private bool IsStringValid(String s) {
    return s.IndexOf('|') < 0;  // no internal vertical bars allowed
  }

  // Does the string look like an e-mail address?
  private bool IsEmailValid(String s) {
    // This is a shape test only: at least 6 characters containing '@' and '.', in any order.
    return s != null && s.Length >= "a@b.co".Length && s.Contains("@") && s.Contains(".");
  }


} // LicenseInfo

public enum LicenseType {
  /// <summary>
  /// Do not use; this value just nails down the base value of the enumeration
  /// </summary>
  None,


  /// <summary>
  /// A runtime license is used by applications distributed to end users.
  /// The license key string includes the ApplicationName.
  /// </summary>
  Runtime,


  /// <summary>
  /// A development license for a machine.
  /// The license key string includes the MachineName.
  /// </summary>
  DevelopmentForMachine,


  /// <summary>
  /// A development license for a user.
  /// The license key string includes the UserName.
  /// </summary>
  DevelopmentForUser,

} // LicenseType

} // Northwoods.Codec

namespace LicenseManager.Tests {
  using System;
  using Northwoods.Codec;
  using Xunit;

  public class CodecTests {

    // a licence as a key-generation program fills it; its joined text is 69 bytes, not a multiple of 16
    private static LicenseInfo Valid() {
      LicenseInfo info = new LicenseInfo();
      info.BuyerEmail = "buyer@example.com";
      info.UserEmail = "dev@example.org";
      info.Component = "Northwoods.GoWin";
      info.MajorVersion = 5;
      info.MinorVersion = 12;
      info.MachineName = "BUILD-PC";
      info.UserName = "ann";
      return info;
    }

    [Fact]
    public void InstallLicense_DevelopmentKeyDecodesToEveryField() {
      LicenseInfo info = Valid();
      String text = Codec.GenerateLicenseText(info, LicenseType.DevelopmentForMachine);
      String key = text.Substring(0, text.IndexOf("\r\n"));
      Assert.Contains("on development machine BUILD-PC", text);

      LicenseInfo back = Codec.DecodeLicense(key, LicenseType.DevelopmentForMachine);
      Assert.Equal("", back.ApplicationName);
      Assert.Equal("buyer@example.com", back.BuyerEmail);
      Assert.Equal("dev@example.org", back.UserEmail);
      Assert.Equal("Northwoods.GoWin", back.Component);
      Assert.Equal(5, back.MajorVersion);
      Assert.Equal(12, back.MinorVersion);
      Assert.Equal("BUILD-PC", back.MachineName);
      Assert.Equal("ann", back.UserName);
    }

    [Fact]
    public void DeployApplication_RuntimeStatementNamesAppAndDecodes() {
      LicenseInfo info = Valid();
      info.MachineName = "";
      info.UserName = "";
      info.ApplicationName = "OrderDesk";
      String text = Codec.GenerateLicenseText(info, LicenseType.Runtime);
      Assert.Contains("Put the following statement in your OrderDesk application constructor", text);

      int start = text.IndexOf("LicenseKey = \"") + "LicenseKey = \"".Length;
      String key = text.Substring(start, text.IndexOf('"', start) - start);
      LicenseInfo back = Codec.DecodeLicense(key, LicenseType.Runtime);
      Assert.Equal("OrderDesk", back.ApplicationName);
      Assert.Equal("Northwoods.GoWin", back.Component);
      Assert.Equal(5, back.MajorVersion);
      Assert.Equal(12, back.MinorVersion);
    }

    [Fact]
    public void FindProblem_RulesOfEveryField() {
      Assert.Null(Valid().FindProblem(LicenseType.DevelopmentForMachine));

      LicenseInfo info = Valid();
      info.Component = "Acme.Diagrams.GoWin";
      Assert.Equal("Component must start with 'Northwoods.'", info.FindProblem(LicenseType.DevelopmentForMachine));
      info = Valid();
      info.MajorVersion = -1;
      Assert.Equal("MajorVersion must be non-negative", info.FindProblem(LicenseType.DevelopmentForMachine));
      info = Valid();
      info.MinorVersion = -1;
      Assert.Equal("MinorVersion must be non-negative", info.FindProblem(LicenseType.DevelopmentForMachine));

      info = Valid();
      info.BuyerEmail = "buyer";
      Assert.Null(info.FindProblem(LicenseType.DevelopmentForMachine));  // one valid e-mail is enough
      info.UserEmail = null;
      Assert.Equal("Invalid BuyerEmail or UserEmail", info.FindProblem(LicenseType.DevelopmentForMachine));
    }

    [Fact]
    public void FindProblem_EachTypeNeedsItsName() {
      LicenseInfo info = Valid();
      Assert.Equal("ApplicationName is invalid", info.FindProblem(LicenseType.Runtime));
      info.MachineName = "";
      Assert.Equal("MachineName is invalid", info.FindProblem(LicenseType.DevelopmentForMachine));
      Assert.Null(info.FindProblem(LicenseType.DevelopmentForUser));
      info.UserName = "";
      Assert.Equal("UserName is invalid", info.FindProblem(LicenseType.DevelopmentForUser));
    }

    [Fact]
    public void EncodeAndDecode_RejectBadInput() {
      LicenseInfo info = Valid();
      info.MachineName = "";
      Assert.Throws<ArgumentException>(() => Codec.EncodeLicense(info, LicenseType.DevelopmentForMachine));
      Assert.Throws<ArgumentException>(() => Codec.DecodeLicense("", LicenseType.DevelopmentForMachine));
      Assert.ThrowsAny<Exception>(() => Codec.DecodeLicense("not a licence key", LicenseType.DevelopmentForMachine));
    }

  }
}

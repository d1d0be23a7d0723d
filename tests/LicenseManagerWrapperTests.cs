/*
 * These xUnit tests drive the wrapper through generate, parse, check and registry calls, and xUnit
 * builds a new instance for each test, so each test gets its own manager. ErrorCode asserts that a
 * call throws the wrapper's exception and returns its code for comparison.
 */
using System;
using Xceed.Licenser;
using Xunit;

public class LicenseManagerWrapperTests
{
  private readonly LicenseManagerWrapper manager = new LicenseManagerWrapper();

  private static int ErrorCode(Action call)
  {
    return Assert.Throws<LicenseManagerWrapperException>(call).ErrorCode;
  }

  [Fact]
  public void DisposedManagerRefusesCalls()
  {
    this.manager.Dispose();
    // A second Dispose must not throw, and later calls must fail with a nonzero code.
    this.manager.Dispose();
    Assert.NotEqual(0, ErrorCode(() => this.manager.GenerateLicense(1, 1, 0, 1, 0, false, 0, 1, true)));
  }

  [Theory]
  [InlineData(true)]
  [InlineData(false)]
  public void ParseGivesBackTheGeneratedFields(bool dashes)
  {
    // The values sit near their type limits, with a negative product and 65000 licenses, and the
    // 30-day trial is expected to expire at today's UTC date plus 30.
    string key = this.manager.GenerateLicense(-70000, 3, 14, 123456789, 7, true, 30, 65000, dashes);
    this.manager.ParseLicense(key, out int product, out byte major, out byte minor, out int serial, out byte type, out bool trial, out DateTime expiration, out ushort count);
    Assert.Equal(new object[] { -70000, (byte)3, (byte)14, 123456789, (byte)7, true, DateTime.UtcNow.Date.AddDays(30), (ushort)65000 },
      new object[] { product, major, minor, serial, type, trial, expiration, count });
    Assert.Equal(3, ErrorCode(() => this.manager.ParseLicense(key.Substring(1), out _, out _, out _, out _, out _, out _, out _, out _)));
  }

  [Fact]
  public void CheckRefusesAlteredAndExpiredKeys()
  {
    string key = this.manager.GenerateLicense(5, 1, 0, 42, 1, false, 0, 1, true);
    Assert.True(this.manager.CheckLicense(key));
    Assert.False(this.manager.CheckLicense("1" + key.Substring(1)));
    // A trial of 0 days is already expired, so the check fails.
    Assert.False(this.manager.CheckLicense(this.manager.GenerateLicense(5, 1, 0, 42, 1, true, 0, 1, true)));
  }

  [Fact]
  public void RegistryGivesBackTheKeyUntilRemoved()
  {
    string key = this.manager.GenerateLicense(9101, 2, 5, 77, 0, false, 0, 10, true);
    this.manager.WriteLicenseToRegistry(key);
    Assert.Equal(key, this.manager.ReadLicenseFromRegistry(9101, 2, 5, true));
    // The read without the dashes argument returns the same key with its dashes removed.
    Assert.Equal(key.Replace("-", ""), this.manager.ReadLicenseFromRegistry(9101, 2, 5));
    this.manager.RemoveLicenseFromRegistry(9101, 2, 5);
    Assert.NotEqual(0, ErrorCode(() => this.manager.ReadLicenseFromRegistry(9101, 2, 5)));
  }

  [Fact]
  public void RegistryChecksAnExpiredTrialOnlyWhenAsked()
  {
    string key = this.manager.GenerateLicense(9102, 1, 0, 78, 0, true, 0, 1, false);
    this.manager.WriteLicenseToRegistry(key);
    Assert.Equal(key, this.manager.ReadLicenseFromRegistry(9102, 1, 0, false, false));
    // The expired trial fails only when check is set, and it fails with code 5.
    Assert.Equal(5, ErrorCode(() => this.manager.ReadLicenseFromRegistry(9102, 1, 0, false, true)));
    this.manager.RemoveLicenseFromRegistry(9102, 1, 0);
  }
}

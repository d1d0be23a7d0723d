/*
 * Wraps a native license manager whose pointer is kept in m_pxLicenseManager. Each public method
 * stages a key in a stack buffer of KeySize characters, passes it with that pointer to a native
 * routine, and turns any nonzero result into a LicenseManagerWrapperException that carries the
 * code. Incoming keys reach the buffer through CopyIn, and outgoing keys are read back from it as
 * strings. The finalizer releases the native object through __dtor.
 */
using System;
using System.Runtime.InteropServices;

// *** Native types, known by their size ***

[StructLayout(LayoutKind.Sequential, Size = 72)]
internal struct CDralatraLicenseManager
{
}

[StructLayout(LayoutKind.Sequential, Size = 148)]
internal struct _OSVERSIONINFOA
{
}

namespace Xceed.Licenser
{
  public partial class LicenseManagerWrapper
  {
    // A key's buffer in characters, its terminator included.
    private const int KeySize = 64;

    ~LicenseManagerWrapper()
    {
      this.__dtor();
    }

    private unsafe void __dtor()
    {
      CDralatraLicenseManager *manager;
      // Swapping the field to null before deleting means a repeated or concurrent call finds null
      // and skips the delete, so the object is deleted at most once.
      fixed (CDralatraLicenseManager **field = &this.m_pxLicenseManager)
        manager = (CDralatraLicenseManager *)Module.InterlockedExchangePointer((void **)field, null);
      if (manager != null)
        Module.DeletingDestructor(manager, Module.GetDefaultFlags());
    }

    /// <summary>
    /// The native routine is given KeySize as the buffer's limit and writes the key with its
    /// terminator, and the string is read up to that terminator.
    /// </summary>
    public unsafe string GenerateLicense(int product, byte verMajor, byte verMinor, int serialNumber, byte licenseType, [MarshalAs(UnmanagedType.U1)] bool trial, byte trialDays, ushort licenseCount, [MarshalAs(UnmanagedType.U1)] bool dashes)
    {
      sbyte *key = stackalloc sbyte[KeySize];
      Throw(Module.NativeGenerateLicense(this.m_pxLicenseManager, product, verMajor, verMinor, serialNumber, licenseType, trial, trialDays, licenseCount, key, KeySize, dashes));
      return new string(key);
    }

    public unsafe void ParseLicense(string license, out int product, out byte verMajor, out byte verMinor, out int serialNumber, out byte licenseType, [MarshalAs(UnmanagedType.U1)] out bool trial, out DateTime expiration, out ushort licenseCount)
    {
      sbyte *key = stackalloc sbyte[KeySize];
      CopyIn(license, key);
      double date;
      // Pinning the out parameters lets the native routine write each field straight into them,
      // and the expiration comes back as an OLE Automation date that is converted after the call.
      fixed (int *pProduct = &product, pSerial = &serialNumber)
      fixed (byte *pMajor = &verMajor, pMinor = &verMinor, pType = &licenseType)
      fixed (bool *pTrial = &trial)
      fixed (ushort *pCount = &licenseCount)
        Throw(Module.NativeParseLicense(this.m_pxLicenseManager, key, pProduct, pMajor, pMinor, pSerial, pType, pTrial, &date, pCount));
      expiration = DateTime.FromOADate(date);
    }

    public unsafe bool CheckLicense(string license)
    {
      sbyte *key = stackalloc sbyte[KeySize];
      CopyIn(license, key);
      // Any nonzero code yields false rather than an exception, but CopyIn still throws if the key
      // cannot be copied.
      return Module.NativeCheckLicense(this.m_pxLicenseManager, key) == 0;
    }

    public unsafe void WriteLicenseToRegistry(string license)
    {
      sbyte *key = stackalloc sbyte[KeySize];
      CopyIn(license, key);
      Throw(Module.NativeWriteLicenseToRegistry(this.m_pxLicenseManager, key));
    }

    /// <summary>
    /// When check is set, the stored key is also validated, and the tests get code 5 for an expired
    /// trial only then.
    /// </summary>
    public unsafe string ReadLicenseFromRegistry(int product, byte verMajor, byte verMinor, [MarshalAs(UnmanagedType.U1)] bool dashes, [MarshalAs(UnmanagedType.U1)] bool check)
    {
      sbyte *key = stackalloc sbyte[KeySize];
      Throw(Module.NativeReadLicenseFromRegistry(this.m_pxLicenseManager, product, verMajor, verMinor, key, KeySize, dashes, check));
      return new string(key);
    }

    public unsafe void RemoveLicenseFromRegistry(int product, byte verMajor, byte verMinor)
    {
      Throw(Module.NativeRemoveLicenseFromRegistry(this.m_pxLicenseManager, product, verMajor, verMinor));
    }

    // Copies the key, in ANSI, into the native buffer.
    private static unsafe void CopyIn(string license, sbyte *key)
    {
      IntPtr ansi = Marshal.StringToHGlobalAnsi(license);
      int errorCode = Module.NativeBufferHelper(key, KeySize, (void *)ansi);
      // The ANSI copy is freed before Throw runs, so a failed copy does not leave it allocated.
      Marshal.FreeHGlobal(ansi);
      Throw(errorCode);
    }

    private static void Throw(int errorCode)
    {
      if (errorCode != 0)
        throw new LicenseManagerWrapperException(errorCode);
    }
  }
}

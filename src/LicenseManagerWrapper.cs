/*
 * Wraps one native license-manager object in a managed class. Module declares the native entry
 * points and a few helpers. LicenseManagerWrapper holds a pointer to a single native instance: its
 * constructor gets raw memory from the native allocator and builds the instance in place, and the
 * instance-level native calls take that pointer as their first argument. Teardown goes through
 * Dispose, which runs __dtor and then suppresses finalization. LicenseManagerWrapperException
 * carries an integer error code as a managed exception.
 */
using System;
using System.Runtime.InteropServices;

// *** Module Class ***

internal class Module
{
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int InterlockedExchange(int *p0, int p1);
  
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static extern uint GetACP();
  
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int GetLocaleInfoA(uint p0, uint p1, sbyte *p2, int p3);
  
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static extern uint GetThreadLocale();
  
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int GetVersionExA(_OSVERSIONINFOA *p0);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.SpecialName]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern CDralatraLicenseManager *ConstructLicenseManager(CDralatraLicenseManager *p0);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern void *@new(uint p0);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern void delete(void *p0);
  
  /// <summary>
  /// Tears down the instance's state but does not free its memory; a separate call to delete does
  /// that.
  /// </summary>
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern void DestructLicenseManager(CDralatraLicenseManager *p0);
  
  /// <summary>
  /// Each Native* call that takes the manager pointer first needs a live instance made by
  /// ConstructLicenseManager and not yet destructed.
  /// </summary>
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int NativeParseLicense(CDralatraLicenseManager *p0, sbyte *p1, int *p2, byte *p3, byte *p4, int *p5, byte *p6, bool *p7, double *p8, ushort *p9);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int NativeGenerateLicense(CDralatraLicenseManager *p0, int p1, byte p2, byte p3, int p4, byte p5, bool p6, byte p7, ushort p8, sbyte *p9, uint p10, bool p11);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int NativeReadLicenseFromRegistry(CDralatraLicenseManager *p0, int p1, byte p2, byte p3, sbyte *p4, uint p5, bool p6, bool p7);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int NativeRemoveLicenseFromRegistry(CDralatraLicenseManager *p0, int p1, byte p2, byte p3);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int NativeWriteLicenseToRegistry(CDralatraLicenseManager *p0, sbyte *p1);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int NativeCheckLicense(CDralatraLicenseManager *p0, sbyte *p1);
  
  [DllImport("LicenseManager")]
  [System.Security.SuppressUnmanagedCodeSecurity]
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
  public static unsafe extern int NativeBufferHelper(void *p0, uint p1, void *p2);
  
  public static unsafe void *InterlockedExchangePointer(void **pp, void *pNew)
  {
    // The exchange is as wide as a pointer, so it carries a pointer in full on 32 and 64 bits.
    return (void *)System.Threading.Interlocked.Exchange(ref *(IntPtr *)pp, (IntPtr)pNew);
  }
  
  /// <summary>
  /// The value 3 has bit 1 set, so passing it to DeletingDestructor both destructs the instance and
  /// frees its memory.
  /// </summary>
  public static uint GetDefaultFlags()
  {
    return 3;
  }
  
  /// <summary>
  /// Runs the native teardown and then tests bit 1 of flags to decide whether to free the memory
  /// too. With flags 3, 3 &amp; 1 = 1, so delete runs. With flags 2, 2 &amp; 1 = 0, so the memory
  /// is kept. The returned pointer is the argument as given. When bit 1 was set it points at freed
  /// memory and must not be dereferenced.
  /// </summary>
  public static unsafe void *DeletingDestructor(CDralatraLicenseManager *manager, uint flags)
  {
    Module.DestructLicenseManager(manager);
    if ((flags & 1) != 0)
      Module.delete(manager);
    return manager;
  }
}

namespace Xceed.Licenser
{
  // *** LicenseManagerWrapper Class ***
  
  public partial class LicenseManagerWrapper
  {
    /// <summary>
    /// Owned by this wrapper. It stays null when the native allocator returns null, so every use
    /// has to allow for a missing instance.
    /// </summary>
    private unsafe CDralatraLicenseManager *m_pxLicenseManager;
    
    /// <summary>
    /// Allocation and construction are separate steps, so that a failed construction can still
    /// release the raw block.
    /// </summary>
    public unsafe LicenseManagerWrapper()
    {
      CDralatraLicenseManager *block = (CDralatraLicenseManager *)Module.@new(72);
      bool succeeded = false;
      CDralatraLicenseManager *manager;
      try
      {
        // A null allocation is not treated as an error here. The wrapper is simply left with no
        // native instance.
        if (block != null)
        {
          manager = Module.ConstructLicenseManager(block);
          succeeded = true;
        }
        else
        {
          manager = null;
          succeeded = true;
        }
      }
      finally
      {
        // succeeded stays false only if ConstructLicenseManager throws; the raw block is then freed
        // here so a failed construction does not leak it. On success or a null allocation the
        // block is kept or there is nothing to free.
        if (!succeeded)
          Module.delete(block);
      }
      // Reached only when the try block finished without an exception, so the field never holds a
      // block whose construction failed.
      this.m_pxLicenseManager = manager;
    }
    
    /// <summary>
    /// Suppressing finalization after __dtor keeps the runtime from finalizing an object whose
    /// teardown has already run.
    /// </summary>
    public void Dispose()
    {
      this.__dtor();
      System.GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Uses the defaults: no dashes, and true for the final flag of the five-argument overload.
    /// </summary>
    public unsafe string ReadLicenseFromRegistry(int product, byte verMajor, byte verMinor)
    {
      return this.ReadLicenseFromRegistry(product, verMajor, verMinor, false, true);
    }
    
    /// <summary>
    /// Same as the three-argument form except that the caller chooses dashes; the final flag is
    /// still true. U1 marshals the bool as a single byte.
    /// </summary>
    public string ReadLicenseFromRegistry(int product, byte verMajor, byte verMinor, [MarshalAs(UnmanagedType.U1)] bool dashes)
    {
      return this.ReadLicenseFromRegistry(product, verMajor, verMinor, dashes, true);
    }
  }
  
  // *** LicenseManagerWrapperException Class ***
  
  public class LicenseManagerWrapperException : ApplicationException
  {
    private int m_errorCode;
    
    /// <summary>
    /// Keeps the code as given, without checking it. The base exception message is left at its
    /// default.
    /// </summary>
    public LicenseManagerWrapperException(int errorCode)
    {
      this.m_errorCode = errorCode;
    }
    
    /// <summary>
    /// Read-only numeric code describing the native failure: the non-zero code the native function
    /// returned.
    /// </summary>
    public int ErrorCode
    {
      get
      {
        return this.m_errorCode;
      }
    }
  }
}

/*
 * Walks one key through the wrapper's whole cycle: it generates the key with dashes, checks it,
 * stores it in the registry, reads it back twice, parses its fields and removes the stored entry
 * before disposing the manager.
 */
using System;
using Xceed.Licenser;

internal class Program
{
  private static void Main()
  {
    LicenseManagerWrapper manager = new LicenseManagerWrapper();
    string key = manager.GenerateLicense(42, 1, 0, 1001, 2, true, 30, 5, true);
    Console.WriteLine(key + " valid: " + manager.CheckLicense(key));
    manager.WriteLicenseToRegistry(key);
    Console.WriteLine("Read: " + manager.ReadLicenseFromRegistry(42, 1, 0, true) + ", " + manager.ReadLicenseFromRegistry(42, 1, 0));
    manager.ParseLicense(key, out int product, out byte major, out byte minor, out int serial, out byte type, out bool trial, out DateTime expiration, out ushort count);
    Console.WriteLine($"Product {product} {major}.{minor}, serial {serial}, type {type}, trial {trial} to {expiration:d}, count {count}");
    manager.RemoveLicenseFromRegistry(42, 1, 0);
    manager.Dispose();
  }
}

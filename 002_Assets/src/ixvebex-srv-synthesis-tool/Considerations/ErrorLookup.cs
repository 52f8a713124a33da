/*
 * Answers error-code lookups from the shared Quarira device error catalog, returning "Unknown
 * error code." for codes it lacks. Both getters call EnsureLoaded first, so the catalog is
 * validated before the first lookup even if LoadErrorCSV was never called.
 */
using UnityEngine;

public static class ErrorLookup
{
  private static bool isLoaded = false;

  // Mark the error table as loaded and validate the shared error catalog
  public static void LoadErrorCSV(string fileName)
  {
    // The flag is set before validating, so a failed check is logged once and lookups still go
    // ahead.
    isLoaded = true;

    if (!QuariraDeviceErrorCatalog.Validate(out string error))
    {
      Debug.LogError("ErrorLookup: Shared Quarira device error catalog is invalid. " + error);
    }
  }

  // Get description for a specific error code
  public static string GetErrorDescription(int errorCode)
  {
    EnsureLoaded();
    return QuariraDeviceErrorCatalog.TryGet(errorCode, out QuariraDeviceErrorDefinition definition)
        ? definition.EngineeringDescription
        : "Unknown error code.";
  }

  public static string GetLedState(int errorCode)
  {
    EnsureLoaded();
    return QuariraDeviceErrorCatalog.TryGet(errorCode, out QuariraDeviceErrorDefinition definition)
        ? definition.LedState
        : "Unknown error code.";
  }

  private static void EnsureLoaded()
  {
    if (!isLoaded)
    {
      LoadErrorCSV(string.Empty);
    }
  }
}

namespace OdinsEye {
  /// <summary>The mod's version.</summary>
  internal static class ModInfo {
    /// <summary>
    /// As a const, this value is compiled into any code that reads it.
    /// </summary>
    public const string Version = "0.3.0";
  }
}

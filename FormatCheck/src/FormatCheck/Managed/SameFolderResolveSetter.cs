namespace FormatCheck.Managed
{
  /// <summary>
  /// Native class with no data: constructing it (Module1.ConstructSameFolderResolveSetter) makes the runtime
  /// look for unresolved assemblies in this assembly's own folder.
  /// </summary>
  public struct SameFolderResolveSetter
  {
  }
}

namespace Bralavia.SourceVersionControl.Dtos
{
  //Section version control types
  public enum VersionControlType
  {
    /// <summary>
    /// Selects the Git implementation.
    /// </summary>
    GIT,
    /// <summary>
    /// Selects the Team Foundation implementation.
    /// </summary>
    TFS
  }
}

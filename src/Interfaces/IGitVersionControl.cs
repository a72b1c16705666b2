/*
 * Adds a last-commit lookup to the general version control contract.
 */
namespace Bralavia.SourceVersionControl.Interfaces
{
  public interface IGitVersionControl : IVersionControl
  {
    //Methog GetLastCommit
    string GetLastCommit();
  }
}

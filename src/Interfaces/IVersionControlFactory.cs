/*
 * Builds an IVersionControl instance from a version control context DTO.
 */
using Bralavia.SourceVersionControl.Dtos;

namespace Bralavia.SourceVersionControl.Interfaces
{
  public interface IVersionControlFactory
  {
    IVersionControl Create(VersionControlContextDto versionControlContextDto);
  }
}

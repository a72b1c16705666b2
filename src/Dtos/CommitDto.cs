/*
 * Holds one commit's message, author and SHA as settable strings.
 */
namespace Bralavia.SourceVersionControl.Dtos
{
  public class CommitDto
  {
    public string Message { get; set; }
    public string Author { get; set; }
    public string Sha { get; set; }
  }
}

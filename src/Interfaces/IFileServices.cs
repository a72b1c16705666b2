namespace Bralavia.SourceVersionControl.Interfaces
{
  /// <summary>
  /// File system access kept behind an interface so it can be replaced in tests.
  /// </summary>
  public interface IFileServices
  {
    //Method CreateDirectory
    void CreateDirectory(string path);

    //Method Exists
    bool Exists(string path);

    //Method PathCombine
    string PathCombine(params string[] paths);

    //Method GetFullPath
    string GetFullPath(string path);

    //Method DeletePath
    void DeletePath(string path);
  }
}

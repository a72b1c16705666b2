namespace Bralavia.SourceVersionControl.Interfaces
{
  /// <summary>
  /// Operations common to Git and Team Foundation; the bool results report success.
  /// </summary>
  public interface IVersionControl
  {
    //Method CheckCredentials
    bool CheckCredentials();

    //Method GetCode
    bool GetCode();

    //Method UploadCode
    bool UploadCode(string message);

    //Method CreateTag with name and message
    bool CreateTag(string nameTag, string messageTag = "");

    //Method IsTag
    bool IsTag();

    //with Get And Set
    string Workspace{ get; set; }

    //Method Clear
    bool Clear();
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Bralavia.SourceVersionControl;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;
using Bralavia.SourceVersionControl.Services;
using Bralavia.SourceVersionControl.Services.Git;

// Usage: Name=value ... Job [arguments] [Job [arguments] ...], for example
//   Type=GIT SourceUrl=/tmp/remote.git SourcePath=/tmp/work Target=main GetCode
// The jobs run in order on one IVersionControl, as one caller would run them.
var settings = args.TakeWhile(arg => arg.Contains('=')).Select(arg => arg.Split('=', 2))
    .ToDictionary(pair => pair[0], pair => pair[1], StringComparer.OrdinalIgnoreCase);
string[] jobNames = { "CheckCredentials", "GetCode", "UploadCode", "CreateTag", "IsTag", "Clear", "GetLastCommit" };
var rest = new Queue<string>(args.Skip(settings.Count));
string Argument() => rest.Count > 0 && !jobNames.Contains(rest.Peek()) ? rest.Dequeue() : "";
string Setting(string name) => settings.TryGetValue(name, out string value) ? value : null;

var context = new VersionControlContextDto
{
    Type = Enum.Parse<VersionControlType>(Setting("Type") ?? "GIT", true),
    LogAction = Console.WriteLine,
    SourceUrl = Setting("SourceUrl"),
    SourcePath = Setting("SourcePath"),
    Target = Setting("Target"),
    ServerPath = Setting("ServerPath"),
    Workspace = Setting("Workspace"),
    Credentials = new NetworkCredential(Setting("user"), Setting("password"), Setting("domain")),
    SignatureUser = Setting("SignatureUser"),
    SignatureEmail = Setting("SignatureEmail"),
    WithGitCLI = bool.Parse(Setting("WithGitCLI") ?? "false"),
    PrefixTag = Setting("PrefixTag"),
    IncludeAddItems = bool.Parse(Setting("IncludeAddItems") ?? "false")
};

var bytesFormatService = new BytesFormatService();
var factory = new VersionControlFactory(new CommandInvoker(), new FileServices(), bytesFormatService,
    new GitHandlers(Console.WriteLine, bytesFormatService), new TaskServices());
IVersionControl versionControl = factory.Create(context);

do
{
    string job = rest.Count > 0 ? rest.Dequeue() : null;
    object result = job switch
    {
        "CheckCredentials" => versionControl.CheckCredentials(),
        "GetCode" => versionControl.GetCode(),
        "UploadCode" => versionControl.UploadCode(Argument()),
        "CreateTag" => versionControl.CreateTag(Argument(), Argument()),
        "IsTag" => versionControl.IsTag(),
        "Clear" => versionControl.Clear(),
        "GetLastCommit" => ((IGitVersionControl)versionControl).GetLastCommit(),
        _ => throw new ArgumentException("Job: CheckCredentials, GetCode, UploadCode <message>, CreateTag <name> [message], IsTag, Clear or GetLastCommit.")
    };
    Console.WriteLine(job + " result: " + result);
}
while (rest.Count > 0);

/*
 * Holds the settings and shared state that VersionControlGit reads from the invoker's context and
 * hands to each Git command; GitCommandTag writes its result back through LastChangeSet.
 */
using System;
using System.Net;

namespace Bralavia.SourceVersionControl.Dtos
{
    public class VersionControlContextDto
    {
        // Define which type of version control we want to interact with
        public VersionControlType Type { get; set; }
        public Action<string> LogAction { get; set; }
        public NetworkCredential Credentials { get; set; }
        public string SourceUrl { get; set; }
        public string SourcePath { get; set; }
        public string Target { get; set; }
        public string RepoPath { get; set; }
        public string SignatureUser { get; set; }
        public string SignatureEmail { get; set; }
        public string Workspace { get; set; }
        public string ServerPath { get; set; }
        public bool IncludeAddItems { get; set; }
        public CommitDto LastChangeSet { get; set; }
        public int TimeoutSeconds { get; set; }
        public bool WithGitCLI { get; set; }
        public string PrefixTag { get; set; }

        public VersionControlContextDto()
        {
            // Defaults to 600 seconds, so callers that set nothing get ten minutes rather than the
            // int default of 0.
            TimeoutSeconds = 600;
        }
    }
}

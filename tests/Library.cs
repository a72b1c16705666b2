using System;
using System.Collections.Generic;
using System.IO;
using Bralavia.SourceVersionControl;
using Bralavia.SourceVersionControl.Dtos;
using Bralavia.SourceVersionControl.Interfaces;
using Bralavia.SourceVersionControl.Services;
using Bralavia.SourceVersionControl.Services.Git;

namespace Bralavia.SourceVersionControl.Tests
{
    /// <summary>
    /// Builds the factory with the library's own services, as a caller does, and gives each test
    /// class instance a temporary folder.
    /// </summary>
    public abstract class Library : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("svc-test-").FullName;
        protected readonly List<string> Log = new List<string>();

        /// <summary>
        /// The context's SourcePath.
        /// </summary>
        protected string Work => Path.Combine(Root, "work");

        protected static IVersionControl Create(VersionControlContextDto context)
        {
            var bytesFormatService = new BytesFormatService();
            return new VersionControlFactory(new CommandInvoker(), new FileServices(), bytesFormatService,
                new GitHandlers(context.LogAction, bytesFormatService), new TaskServices()).Create(context);
        }

        public void Dispose()
        {
            new FileServices().DeletePath(Root);
        }
    }
}

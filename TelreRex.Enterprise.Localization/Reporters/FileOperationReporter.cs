/*
 * Reports file failures through the inherited AddError. A missing file gives a 404 with its name
 * in the text, and any other IOException gives a 500 with the exception attached.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using System.IO;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Errors of reading and writing files.
/// </summary>
internal class FileOperationReporter
        : CommonReporter,
          IFileOperationReporter
{
    public FileOperationReporter(ILogger logger,
                                 IErrorsCollector? errors = null,
                                 LogLevel logLevel = LogLevel.Error,
                                 IDisposable? logScope = null)
                              : base(logger,
                                     errors,
                                     logLevel,
                                     logScope)
    {
    }

    public void FileNotFound(string fileName)
    {
        // fileName fills argument 0 of the template, and a null name is formatted as an empty
        // string by string.Format.
        AddError(string.Format(Resource.FileNotFoundTemplate, fileName),
                 StatusCodes.Status404NotFound);
    }

    public void UnknownIOError(IOException exception)
    {
        // Unlike FileNotFound, this call also hands the exception to AddError. The text is the
        // localized prefix, ": " and the exception's Message.
        AddError(exception,
                 Resource.UnknownIOError + ": " + exception.Message,
                 StatusCodes.Status500InternalServerError);
    }
}

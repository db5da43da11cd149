using System;
using System.IO;

namespace JurassicWar.Core.Maps;

/// <summary>Describes byte progress of a content export.</summary>
public sealed record ContentExportProgress(long CompletedBytes, long TotalBytes, string FileName);

/// <summary>Thrown when a different map or campaign already uses the install destination.</summary>
public sealed class InstallConflictException : IOException
{
    /// <summary>Gets the conflicting installed path.</summary>
    public string Target { get; }

    /// <summary>Creates an exception for a conflicting install target.</summary>
    /// <param name="target">The conflicting path.</param>
    public InstallConflictException(string target) : base(target.EndsWith(".jwcampaign", StringComparison.OrdinalIgnoreCase)
        ? "The game already has a different campaign named '" + Path.GetFileName(target) + "'. Choose whether to replace it or keep both."
        : "The game already has a different map named '" + Path.GetFileName(target) + "'. Choose whether to replace it or keep both.") => Target = target;
}

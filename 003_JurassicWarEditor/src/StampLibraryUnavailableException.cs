/*
 * IOException raised when the stamp library cannot be read; its message names the path, quotes the
 * inner error and says the stamps were left unchanged.
 */
namespace JurassicWar.Editor;
using System;
using System.IO;

sealed class StampLibraryUnavailableException : IOException
{
    public StampLibraryUnavailableException(string path, Exception inner)
        : base($"The Stamp library \"{path}\" is in use by another program or cannot be read ({inner.Message}). Your stamps were not changed. Close the other program (for example a backup or sync tool) and try again.", inner)
    {
    }
}

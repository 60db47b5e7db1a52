/*
 * Describes a downloadable setup file: name, size, source URI, validation.
 */
using System;

namespace Daybreak.Bootstrap
{
    public interface ISetupFile
    {
        string FileName { get; }

        long FileSize { get; }

        Uri Uri { get; }

        bool Validate(string filename);
    }
}

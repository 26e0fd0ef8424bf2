/*
 * Reads a package manifest from a file or a string and picks one application from it. It returns
 * that application's Id and the package Identity version. The XML is loaded with DTDs prohibited
 * and no resolver, and any load or read exception becomes false. Selection tries the preferred
 * application id, then the preferred executable file name, then the only application when there is
 * exactly one.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace RenroRix.ControlCenter.Services;

internal readonly record struct PackagedAppManifestInfo(
    string ApplicationId,
    Version Version);

internal static class PackagedAppManifest
{
    internal static bool TryRead(
        string manifestPath,
        string? preferredApplicationId,
        string? preferredExecutable,
        out PackagedAppManifestInfo info)
    {
        info = default;
        // A missing file returns false without opening anything.
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
        {
            return false;
        }

        try
        {
            using FileStream stream = File.OpenRead(manifestPath);
            using XmlReader reader = XmlReader.Create(stream, CreateReaderSettings());
            return TryResolve(XDocument.Load(reader, LoadOptions.None), preferredApplicationId, preferredExecutable, out info);
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryParse(
        string manifestXml,
        string? preferredApplicationId,
        string? preferredExecutable,
        out PackagedAppManifestInfo info)
    {
        info = default;
        if (string.IsNullOrWhiteSpace(manifestXml))
        {
            return false;
        }

        try
        {
            using StringReader textReader = new(manifestXml);
            using XmlReader reader = XmlReader.Create(textReader, CreateReaderSettings());
            return TryResolve(XDocument.Load(reader, LoadOptions.None), preferredApplicationId, preferredExecutable, out info);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryResolve(
        XDocument document,
        string? preferredApplicationId,
        string? preferredExecutable,
        out PackagedAppManifestInfo info)
    {
        info = default;
        // Elements are matched by local name only, so any namespace qualifies. Ids are trimmed,
        // and entries with a blank Id are discarded.
        ApplicationEntry[] applications = document
            .Descendants()
            .Where(element => element.Name.LocalName == "Application")
            .Select(element => new ApplicationEntry(
                element.Attribute("Id")?.Value?.Trim() ?? string.Empty,
                element.Attribute("Executable")?.Value?.Trim()))
            .Where(application => !string.IsNullOrWhiteSpace(application.Id))
            .ToArray();
        if (applications.Length == 0)
        {
            return false;
        }

        ApplicationEntry? selected = null;
        if (!string.IsNullOrWhiteSpace(preferredApplicationId))
        {
            // Id match ignores case. Only the first matching entry is used.
            selected = applications.FirstOrDefault(application =>
                string.Equals(application.Id, preferredApplicationId, StringComparison.OrdinalIgnoreCase));
        }

        if (selected is null && !string.IsNullOrWhiteSpace(preferredExecutable))
        {
            // Only the file-name part of Executable is compared, ignoring case, so "bin\App.exe"
            // matches "app.exe". A missing Executable never matches.
            selected = applications.FirstOrDefault(application =>
                string.Equals(
                    Path.GetFileName(application.Executable),
                    preferredExecutable,
                    StringComparison.OrdinalIgnoreCase));
        }

        // Several applications with no preference match give false rather than a guess.
        if (selected is null && applications.Length == 1)
        {
            selected = applications[0];
        }

        if (selected is null)
        {
            return false;
        }

        // Takes the first Identity element anywhere in the document, whatever its namespace.
        XElement? identity = document
            .Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "Identity");
        Version version = Version.TryParse(identity?.Attribute("Version")?.Value, out Version? parsed)
            ? parsed
            : new Version(0, 0, 0, 0);
        info = new PackagedAppManifestInfo(selected.Id, version);
        return true;
    }

    /// <summary>
    /// A document containing a DTD throws during load, which the callers turn into false.
    /// </summary>
    private static XmlReaderSettings CreateReaderSettings()
    {
        return new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };
    }

    /// <summary>
    /// Id is trimmed and non-blank; Executable may be null.
    /// </summary>
    private sealed record ApplicationEntry(string Id, string? Executable);
}

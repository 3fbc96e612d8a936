/*
 * Loads and saves a workspace manifest as indented JSON. Load never throws: a blank path, a
 * missing or unreadable file, or invalid JSON each yield a new empty manifest. SaveAtomic writes a
 * sibling ".tmp" file first and then swaps it into place, so the manifest path holds either the
 * old file or the complete new one rather than a partial write.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Core.Infrastructure.Workspace
{
    public sealed class WorkspaceManifestStore
    {
        public WorkspaceManifest Load(string manifestPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
                {
                    return new WorkspaceManifest();
                }

                return JsonConvert.DeserializeObject<WorkspaceManifest>(File.ReadAllText(manifestPath)) ?? new WorkspaceManifest();
            }
            catch
            {
                return new WorkspaceManifest();
            }
        }

        public void SaveAtomic(string manifestPath, WorkspaceManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(manifestPath))
            {
                throw new ArgumentException("Manifest path is empty.", "manifestPath");
            }

            var directory = Path.GetDirectoryName(manifestPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Any .tmp file left by an interrupted save is overwritten here. File.Replace needs an
            // existing destination, so the first save uses Move instead, and the null argument
            // skips keeping a backup copy.
            var tmpPath = manifestPath + ".tmp";
            var json = JsonConvert.SerializeObject(manifest ?? new WorkspaceManifest(), Formatting.Indented);
            File.WriteAllText(tmpPath, json);
            if (File.Exists(manifestPath))
            {
                File.Replace(tmpPath, manifestPath, null);
            }
            else
            {
                File.Move(tmpPath, manifestPath);
            }
        }
    }
}

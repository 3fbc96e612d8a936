/*
 * Keeps a per-workspace SQLite index at .evdatra/workspace.db under the normalized workspace root.
 * One table maps downloaded server files to local paths, sizes and checksums, and another caches
 * generated previews keyed by product, variant and source checksum. Each public read or write
 * recomputes the database path, runs EnsureSchema to create the folder and both tables if absent,
 * then opens its own connection and disposes it when done. Reads return an empty list or null when
 * the database file does not exist, while writes create it. Both upserts stamp each row with a UTC
 * timestamp and the settings' project code.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Core.Infrastructure.Workspace
{
    public sealed class WorkspaceIndexStore
    {
        /// <summary>
        /// Because NormalizeRoot expands environment variables and ends the root with exactly one
        /// separator, a root such as "%USERPROFILE%\Work" becomes that expanded folder plus
        /// ".evdatra\workspace.db"; a blank root uses a fixed folder under the user profile.
        /// </summary>
        public string GetDatabasePath(string workspaceRoot)
        {
            return Path.Combine(NormalizeRoot(workspaceRoot), ".evdatra", "workspace.db");
        }

        public List<CadWorkspaceLocalFile> LoadLocalFiles(string workspaceRoot)
        {
            var databasePath = GetDatabasePath(workspaceRoot);
            var result = new List<CadWorkspaceLocalFile>();
            // The existence check comes before EnsureSchema so that a plain read never creates an
            // empty database in a workspace that has none.
            if (!File.Exists(databasePath))
            {
                return result;
            }

            // Running EnsureSchema on an existing file means the select below finds its table even
            // if the file was created without it, and then simply returns no rows.
            EnsureSchema(databasePath);
            using (var connection = Open(databasePath))
            using (var command = connection.CreateCommand())
            {
                // Every mapping row is returned, with no filter by project code; a null checksum
                // becomes an empty string and a null size becomes 0.
                command.CommandText = "select file_id, checksum_sha256, byte_size from cad_file_mapping";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CadWorkspaceLocalFile
                        {
                            FileId = reader.GetInt32(0),
                            ChecksumSha256 = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            ByteSize = reader.IsDBNull(2) ? 0L : reader.GetInt64(2)
                        });
                    }
                }
            }

            return result;
        }

        public void UpsertFileMapping(
            PluginSettings settings,
            CadFileInfo file,
            string localRelativePath,
            string localAbsolutePath)
        {
            // A positive id is required because file_id is the primary key that the upsert
            // resolves conflicts on; anything else is skipped without error.
            if (file == null || file.FileId <= 0)
            {
                return;
            }

            // Null settings give a null root, which NormalizeRoot maps to the default workspace
            // folder.
            var databasePath = GetDatabasePath(settings?.WorkspaceRoot);
            EnsureSchema(databasePath);
            using (var connection = Open(databasePath))
            using (var command = connection.CreateCommand())
            {
                // On a repeated file_id, every other column is overwritten from the new values, so
                // the row always describes the most recent download of that file.
                command.CommandText =
                    "insert into cad_file_mapping " +
                    "(file_id, product_id, variant_id, role, revision, checksum_sha256, byte_size, local_relative_path, local_absolute_path, downloaded_at, project_code) " +
                    "values (@file_id, @product_id, @variant_id, @role, @revision, @checksum_sha256, @byte_size, @local_relative_path, @local_absolute_path, @downloaded_at, @project_code) " +
                    "on conflict(file_id) do update set " +
                    "product_id = excluded.product_id, variant_id = excluded.variant_id, role = excluded.role, revision = excluded.revision, checksum_sha256 = excluded.checksum_sha256, byte_size = excluded.byte_size, local_relative_path = excluded.local_relative_path, local_absolute_path = excluded.local_absolute_path, downloaded_at = excluded.downloaded_at, project_code = excluded.project_code";
                Add(command, "@file_id", file.FileId);
                Add(command, "@product_id", file.ProductId);
                // In this table a missing variant is stored as SQL NULL, not as 0.
                Add(command, "@variant_id", file.VariantId.HasValue ? (object)file.VariantId.Value : DBNull.Value);
                Add(command, "@role", file.Role ?? string.Empty);
                Add(command, "@revision", file.Revision);
                Add(command, "@checksum_sha256", file.ChecksumSha256 ?? string.Empty);
                Add(command, "@byte_size", file.ByteSize);
                Add(command, "@local_relative_path", localRelativePath ?? string.Empty);
                Add(command, "@local_absolute_path", localAbsolutePath ?? string.Empty);
                // The "O" round-trip format produces ISO 8601 text with a trailing Z for UTC
                // values, so comparing the strings orders rows by time.
                Add(command, "@downloaded_at", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                Add(command, "@project_code", settings?.ProjectCode ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        public WorkspacePreviewEntry FindPreview(
            PluginSettings settings,
            int productId,
            int? variantId,
            string sourceChecksumSha256)
        {
            // Without a positive product id and a source checksum there is no usable key, so null
            // is returned before touching the disk.
            if (productId <= 0 || string.IsNullOrWhiteSpace(sourceChecksumSha256))
            {
                return null;
            }

            var databasePath = GetDatabasePath(settings?.WorkspaceRoot);
            // A missing database means no preview has been recorded; returning here avoids
            // creating the file on a lookup.
            if (!File.Exists(databasePath))
            {
                return null;
            }

            EnsureSchema(databasePath);
            using (var connection = Open(databasePath))
            using (var command = connection.CreateCommand())
            {
                // ifnull on both sides lets a stored NULL variant match a null parameter, since
                // NULL = NULL is never true in SQL; as a result, variant 0 and no variant match
                // each other.
                command.CommandText =
                    "select product_id, variant_id, source_checksum_sha256, preview_checksum_sha256, " +
                    "local_relative_path, local_absolute_path, server_file_id, server_revision " +
                    "from cad_preview_generation " +
                    "where product_id = @product_id and ifnull(variant_id, 0) = ifnull(@variant_id, 0) and source_checksum_sha256 = @source_checksum_sha256 " +
                    "limit 1";
                Add(command, "@product_id", productId);
                Add(command, "@variant_id", variantId.HasValue ? (object)variantId.Value : DBNull.Value);
                Add(command, "@source_checksum_sha256", sourceChecksumSha256);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    // The source checksum column is declared not null, so it is read without a
                    // DBNull check; nullable columns become empty strings or 0.
                    return new WorkspacePreviewEntry
                    {
                        ProductId = reader.GetInt32(0),
                        VariantId = reader.IsDBNull(1) ? (int?)null : reader.GetInt32(1),
                        SourceChecksumSha256 = reader.GetString(2),
                        PreviewChecksumSha256 = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        LocalRelativePath = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                        LocalAbsolutePath = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                        ServerFileId = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                        ServerRevision = reader.IsDBNull(7) ? 0 : reader.GetInt32(7)
                    };
                }
            }
        }

        public void UpsertPreview(
            PluginSettings settings,
            int productId,
            int? variantId,
            string sourceChecksumSha256,
            string previewChecksumSha256,
            string localRelativePath,
            string localAbsolutePath,
            int serverFileId,
            int serverRevision)
        {
            // This is the same guard as FindPreview, so rows that could never be looked up are not
            // stored.
            if (productId <= 0 || string.IsNullOrWhiteSpace(sourceChecksumSha256))
            {
                return;
            }

            var databasePath = GetDatabasePath(settings?.WorkspaceRoot);
            EnsureSchema(databasePath);
            using (var connection = Open(databasePath))
            using (var command = connection.CreateCommand())
            {
                // The conflict target is the table's unique key on product, variant key and source
                // checksum. A repeat replaces the preview checksum, paths, server ids, timestamp
                // and project code, but leaves the key columns as they were.
                command.CommandText =
                    "insert into cad_preview_generation " +
                    "(product_id, variant_id, variant_id_key, source_checksum_sha256, preview_checksum_sha256, local_relative_path, local_absolute_path, server_file_id, server_revision, updated_at, project_code) " +
                    "values (@product_id, @variant_id, @variant_id_key, @source_checksum_sha256, @preview_checksum_sha256, @local_relative_path, @local_absolute_path, @server_file_id, @server_revision, @updated_at, @project_code) " +
                    "on conflict(product_id, variant_id_key, source_checksum_sha256) do update set " +
                    "preview_checksum_sha256 = excluded.preview_checksum_sha256, local_relative_path = excluded.local_relative_path, local_absolute_path = excluded.local_absolute_path, server_file_id = excluded.server_file_id, server_revision = excluded.server_revision, updated_at = excluded.updated_at, project_code = excluded.project_code";
                Add(command, "@product_id", productId);
                Add(command, "@variant_id", variantId.HasValue ? (object)variantId.Value : DBNull.Value);
                // SQLite treats NULLs as distinct in unique constraints, so a null variant_id
                // could never trigger the conflict; the key column maps null to 0 instead, e.g.
                // product 5 with no variant gets the key (5, 0, checksum).
                Add(command, "@variant_id_key", variantId ?? 0);
                Add(command, "@source_checksum_sha256", sourceChecksumSha256);
                Add(command, "@preview_checksum_sha256", previewChecksumSha256 ?? string.Empty);
                Add(command, "@local_relative_path", localRelativePath ?? string.Empty);
                Add(command, "@local_absolute_path", localAbsolutePath ?? string.Empty);
                Add(command, "@server_file_id", serverFileId);
                Add(command, "@server_revision", serverRevision);
                Add(command, "@updated_at", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                Add(command, "@project_code", settings?.ProjectCode ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Both statements use "if not exists", so running this before every access is idempotent;
        /// an existing table with other columns is left unchanged.
        /// </summary>
        private static void EnsureSchema(string databasePath)
        {
            // SQLite can create the database file but not missing folders, so the .evdatra
            // directory is created first.
            var directory = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var connection = Open(databasePath))
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "create table if not exists cad_file_mapping (" +
                    "file_id integer primary key, product_id integer not null, variant_id integer null, role text not null, revision integer not null, checksum_sha256 text null, byte_size integer not null, local_relative_path text not null, local_absolute_path text not null, downloaded_at text not null, project_code text null)";
                command.ExecuteNonQuery();
                command.CommandText =
                    "create table if not exists cad_preview_generation (" +
                    "product_id integer not null, variant_id integer null, variant_id_key integer not null, source_checksum_sha256 text not null, preview_checksum_sha256 text not null, local_relative_path text not null, local_absolute_path text not null, server_file_id integer not null default 0, server_revision integer not null default 0, updated_at text not null, project_code text null, unique(product_id, variant_id_key, source_checksum_sha256))";
                command.ExecuteNonQuery();
            }
        }

        private static SQLiteConnection Open(string databasePath)
        {
            // System.Data.SQLite creates the file on Open when it does not exist, which is how the
            // write paths bring a new database into being.
            var connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;");
            connection.Open();
            return connection;
        }

        private static void Add(SQLiteCommand command, string name, object value)
        {
            // A null value is bound as DBNull so that it reaches SQL as NULL; AddWithValue infers
            // the parameter type from the value.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// The root is trimmed, environment variables are expanded, and the result is made
        /// absolute, with relative roots resolved against the current directory. It then ends with
        /// exactly one separator, so "C:\ws" and "C:\ws\\" both become "C:\ws\".
        /// </summary>
        private static string NormalizeRoot(string workspaceRoot)
        {
            var value = string.IsNullOrWhiteSpace(workspaceRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "EVDATRA")
                : Environment.ExpandEnvironmentVariables(workspaceRoot.Trim());
            var fullPath = Path.GetFullPath(value);
            return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>
    /// Holds one cad_preview_generation row as read by FindPreview; nullable columns arrive as
    /// empty strings or 0, while VariantId stays null when none is stored.
    /// </summary>
    public sealed class WorkspacePreviewEntry
    {
        public int ProductId { get; set; }
        public int? VariantId { get; set; }
        public string SourceChecksumSha256 { get; set; } = string.Empty;
        public string PreviewChecksumSha256 { get; set; } = string.Empty;
        public string LocalRelativePath { get; set; } = string.Empty;
        public string LocalAbsolutePath { get; set; } = string.Empty;
        public int ServerFileId { get; set; }
        public int ServerRevision { get; set; }
    }
}

/*
 * Persists DownloadProgress as JSON in a single file and overwrites it on every save. The
 * shorthand Save overloads build a fresh record, so any field they do not set is reset rather than
 * merged. Load returns a default record when the file is missing.
 */
using System.Text.Json;

namespace GameLauncher
{
    public class DownloadProgressStore
    {
        private readonly string _filePath;

        public DownloadProgressStore(string filePath)
        {
            _filePath = filePath;
        }

        public void Save(DownloadProgress progress)
        {
            var json = JsonSerializer.Serialize(progress);
            System.IO.File.WriteAllText(_filePath, json);
        }

        /// <summary>
        /// Chunk form: TotalRead and PendingRemoteEtag stay at their defaults, so GetResumeKind
        /// reports Chunk whenever a commit is given.
        /// </summary>
        public void Save(bool isPaused, string pendingCommit, bool isUpdate = false)
        {
            Save(new DownloadProgress
            {
                IsPaused = isPaused,
                PendingCommit = pendingCommit,
                IsUpdate = isUpdate,
            });
        }

        /// <summary>
        /// Archive form: the ETag is copied into PendingCommit too, which is why GetResumeKind
        /// reads an ETag-bearing record as Zip.
        /// </summary>
        public void Save(long totalRead, bool isPaused, string pendingRemoteEtag = null, bool isUpdate = false)
        {
            Save(new DownloadProgress
            {
                TotalRead = totalRead,
                IsPaused = isPaused,
                PendingRemoteEtag = pendingRemoteEtag,
                PendingCommit = pendingRemoteEtag,
                IsUpdate = isUpdate,
            });
        }

        public DownloadProgress Load()
        {
            if (System.IO.File.Exists(_filePath))
            {
                var json = System.IO.File.ReadAllText(_filePath);
                // JSON that is literally null becomes an empty record, while malformed JSON throws
                // JsonException to the caller.
                return JsonSerializer.Deserialize<DownloadProgress>(json) ?? new DownloadProgress();
            }

            return new DownloadProgress
            {
                TotalRead = 0,
                IsPaused = false,
            };
        }
    }
}

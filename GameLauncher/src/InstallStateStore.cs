/*
 * Persists InstallState as JSON in one file. The ETag is normalized on both save and load, so
 * stored values always appear in a single form.
 */
using System.Text.Json;

namespace GameLauncher
{
    public class InstallStateStore
    {
        private readonly string _filePath;

        public InstallStateStore(string filePath)
        {
            _filePath = filePath;
        }

        public void Save(InstallState state)
        {
            // Save normalizes the caller's object in place before serializing it.
            state.RemoteEtag = EtagNormalizer.Normalize(state.RemoteEtag);
            var json = JsonSerializer.Serialize(state);
            System.IO.File.WriteAllText(_filePath, json);
        }

        public InstallState Load()
        {
            if (System.IO.File.Exists(_filePath))
            {
                var json = System.IO.File.ReadAllText(_filePath);
                var state = JsonSerializer.Deserialize<InstallState>(json) ?? new InstallState();
                state.RemoteEtag = EtagNormalizer.Normalize(state.RemoteEtag);
                return state;
            }

            return new InstallState();
        }
    }
}

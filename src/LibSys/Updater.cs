using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace LibSys
{
    /// <summary>
    /// Asks the update service whether this version may still run. The service answers plain
    /// text, two lines: the newest version, then the oldest version still enabled.
    /// </summary>
    public static class Updater
    {
        public static string ServiceURI { get; set; }

        /// <summary>
        /// Calls disabled when current is below the oldest enabled version, else
        /// enabledButNotUpdated when it is below the newest. When the service cannot be reached
        /// or answers something else, neither is called.
        /// </summary>
        public static async Task CheckForEnable(Version current, Action enabledButNotUpdated, Action disabled)
        {
            string answer;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    answer = await client.GetStringAsync(ServiceURI).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                return;
            }

            string[] lines = answer.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Version newest, oldestEnabled;
            if (lines.Length != 2 || !Version.TryParse(lines[0], out newest) || !Version.TryParse(lines[1], out oldestEnabled))
                return;

            if (current < oldestEnabled)
                disabled();
            else if (current < newest)
                enabledButNotUpdated();
        }
    }
}

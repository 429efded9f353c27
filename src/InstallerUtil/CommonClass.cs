using System.Resources;

namespace Installer.InstallerUtil
{
    public class CommonClass
    {
        private static readonly ResourceManager LogStrings = new ResourceManager(typeof(CommonClass));

        /// <summary>
        /// Retrieves a log message from the resources beside this class.
        /// </summary>
        /// <param name="key">Key of the message.</param>
        /// <param name="args">Values for the message's placeholders.</param>
        /// <returns>The formatted message, or the key if no message has that key.</returns>
        public string GetLogString(string key, params object[] args)
        {
            var message = LogStrings.GetString(key) ?? key;
            return args.Length > 0 ? string.Format(message, args) : message;
        }

        /// <summary>
        /// Removes leading and trailing white space; inner spaces stay.
        /// </summary>
        /// <returns>The trimmed value, or null if the value is null.</returns>
        public static string RemoveWhiteSpace(string value)
        {
            return value?.Trim();
        }
    }
}
